// Stand-in for one DRALADEX device: answers the discovery requests that
// MimeZo.DiscoveryClient broadcasts, the way a device on the local network does.
// Usage: draladex-device IP MAC NETMASK GATEWAY APPLICATION
// (MAC as 00-16-BD-01-02-03). It prints one line once it listens.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MimeZo.Stubs
{
    public static class Program
    {
        private const int LISTEN_PORT = 51000;
        private const int ANSWER_PORT = 28250;

        private const string DISCOVERY_REQUEST_HEADER = "DRALADEX Device DiscoveryRTAD";
        private const string DISCOVERY_RESPONSE_HEADER = "RTAD";

        private const byte DRALADEX_DISC_TAG_MAC = 0x01;
        private const byte DRALADEX_DISC_TAG_IP = 0x02;
        private const byte DRALADEX_DISC_TAG_MASK = 0x03;
        private const byte DRALADEX_DISC_TAG_GW = 0x0B;
        private const byte DRALADEX_DISC_TAG_APP = 0x0D;
        private const byte DRALADEX_DISC_TAG_MULT = 0xF2;

        public static void Main(string[] astrArgs)
        {
            IPAddress ipa = IPAddress.Parse(astrArgs[0]);
            string[] astrMac = astrArgs[1].Split('-');
            byte[] abMac = new byte[astrMac.Length];
            List<byte> lbResponse = new List<byte>();

            for (int i = 0; i < astrMac.Length; i++)
            {
                abMac[i] = Convert.ToByte(astrMac[i], 16);
            }

            for (int i = 0; i < DISCOVERY_RESPONSE_HEADER.Length; i++)
            {
                lbResponse.Add((byte)DISCOVERY_RESPONSE_HEADER[i]);
            }

            addField(lbResponse, DRALADEX_DISC_TAG_MAC, abMac);
            addField(lbResponse, DRALADEX_DISC_TAG_IP, ipa.GetAddressBytes());
            addField(lbResponse, DRALADEX_DISC_TAG_MASK, IPAddress.Parse(astrArgs[2]).GetAddressBytes());
            addField(lbResponse, DRALADEX_DISC_TAG_GW, IPAddress.Parse(astrArgs[3]).GetAddressBytes());
            addField(lbResponse, DRALADEX_DISC_TAG_APP, System.Text.Encoding.ASCII.GetBytes(astrArgs[4]));

            byte[] abResponse = lbResponse.ToArray();

            UdpClient uc = new UdpClient();
            uc.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            uc.Client.Bind(new IPEndPoint(IPAddress.Any, LISTEN_PORT));

            Console.WriteLine("DRALADEX device stand-in " + ipa + " listening on UDP port " + LISTEN_PORT);

            IPEndPoint ip = new IPEndPoint(IPAddress.Any, 0);

            while (true)
            {
                byte[] abReceive = uc.Receive(ref ip);
                IPAddress ipaAnswer = null;
                int iMultiplier = 0;

                int iBytesPos = 0;
                while (iBytesPos < DISCOVERY_REQUEST_HEADER.Length)
                {
                    if (iBytesPos >= abReceive.Length ||
                        abReceive[iBytesPos] != DISCOVERY_REQUEST_HEADER[iBytesPos])
                        break; //not a discovery request
                    iBytesPos++;
                }

                if (iBytesPos < DISCOVERY_REQUEST_HEADER.Length)
                    continue;

                while (iBytesPos + 1 < abReceive.Length)
                {
                    byte bTag = abReceive[iBytesPos];
                    int iLength = abReceive[iBytesPos + 1];

                    if (iBytesPos + 2 + iLength > abReceive.Length)
                        break;

                    if (DRALADEX_DISC_TAG_IP == bTag && 4 == iLength)
                        ipaAnswer = new IPAddress(new ReadOnlySpan<byte>(abReceive, iBytesPos + 2, 4));
                    else if (DRALADEX_DISC_TAG_MULT == bTag && 1 == iLength)
                        iMultiplier = abReceive[iBytesPos + 2];

                    iBytesPos += iLength + 2;
                }

                if (null == ipaAnswer)
                    continue;

                //devices answer one after another, by the last byte of their IP
                Thread.Sleep(ipa.GetAddressBytes()[3] * iMultiplier);
                uc.Send(abResponse, abResponse.Length, new IPEndPoint(ipaAnswer, ANSWER_PORT));
            }
        }

        private static void addField(List<byte> lbPacket, byte bTag, byte[] abValue)
        {
            lbPacket.Add(bTag);
            lbPacket.Add((byte)abValue.Length);
            lbPacket.AddRange(abValue);
        }
    }
}
