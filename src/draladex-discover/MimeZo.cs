/*
 * Finds devices on the local network by broadcasting one UDP discovery request and collecting
 * replies for a fixed time window. The public discovery method builds the request with
 * createMulticastDiscoveryRequest and sends it from one socket. A second socket, bound to the
 * receive port and joined to a multicast group, passes each datagram to parseDiscoveryResponse.
 * That parser checks a header and walks tag-length-value fields into a DRALADEXDevice, using
 * IPFromSubArray for four-byte address fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace MimeZo
{
    /// <summary>
    /// Filled only by parseDiscoveryResponse; each field stays null when the reply had no matching
    /// tag.
    /// </summary>
    public class DRALADEXDevice
    {
        public IPAddress m_ipa;
        public string m_macstring;
        public IPAddress m_ipaGateway;
        public IPAddress m_ipaNetmask;
        public string m_strApplication;

        /// <summary>
        /// Pads to fixed columns so several devices print as a table. It throws if m_ipa or
        /// m_macstring is null, so the reply must have carried both IP and MAC tags.
        /// </summary>
        public override string ToString()
        {
            return m_ipa.ToString().PadRight(19) +
                m_macstring.PadRight(22) + 
                m_strApplication;
        }
        

    }


    public static class DiscoveryClient
    {
        private const int RECEIVE_PORT = 28250;
        private const int SEND_PORT = 51000;
        private const string MULTICAST_IP = "224.0.5.128";
        private const byte DELAY_MULTIPLIER = 10;
        /// <summary>
        /// Used both as the total listening window and as the starting socket receive timeout.
        /// </summary>
        private const int WAIT_MS = 5000;

        private const string DISCOVERY_REQUEST_HEADER = "DRALADEX Device DiscoveryRTAD\u0002\u0004";
        private const string DISCOVERY_RESPONSE_HEADER = "RTAD";
        private const int IP_FIELD_LENGTH = 4;

        private const byte DRALADEX_DISC_TAG_IP = 0x02;
        private const byte DRALADEX_DISC_TAG_MAC = 0x01;
        private const byte DRALADEX_DISC_TAG_MASK = 0x03;
        private const byte DRALADEX_DISC_TAG_GW = 0x0B;
        private const byte DRALADEX_DISC_TAG_HW = 0x81;
        private const byte DRALADEX_DISC_TAG_APP = 0x0D;
        private const byte DRALADEX_DISC_TAG_VER = 0x08;
        private const byte DRALADEX_DISC_TAG_SEQ = 0x82;
        private const byte DRALADEX_DISC_TAG_CRCS = 0x96;
        private const byte DRALADEX_DISC_TAG_CRC = 0xF0;
        private const byte DRALADEX_DISC_TAG_TICK = 0x83;
        private const byte DRALADEX_DISC_TAG_RND2 = 0x93;
        private const byte DRALADEX_DISC_TAG_RND1 = 0x84;
        private const byte DRALADEX_DISC_TAG_RND = 0x94;
        private const byte DRALADEX_DISC_TAG_PSWD = 0x85;
        private const byte DRALADEX_DISC_TAG_LOC = 0x86;
        private const byte DRALADEX_DISC_TAG_DISC = 0x95;
        private const byte DRALADEX_DISC_TAG_MULT = 0xF2;
        

        /// <summary>
        /// Passing null leaves interface choice to the OS and joins the multicast group on the
        /// default interface.
        /// </summary>
        public static DRALADEXDevice[] discoverDRALADEXDevicesLocalBroadcast()
        {
            return discoverDRALADEXDevicesLocalBroadcast(null);
        }

        /// <summary>
        /// Returns an empty array when nothing valid arrives within WAIT_MS. Otherwise devices
        /// appear in arrival order.
        /// </summary>
        public static DRALADEXDevice[] discoverDRALADEXDevicesLocalBroadcast(IPAddress ipaLocal)
        {
            DRALADEXDevice[] arDevices = new DRALADEXDevice[0];
            
            UdpClient uc, ucdisc;
            byte[] abDiscoveryRequest;
            DateTime dtStart;

            if(null == ipaLocal)
            {
                uc = new UdpClient(RECEIVE_PORT);
                ucdisc = new UdpClient();
                uc.JoinMulticastGroup(IPAddress.Parse(MULTICAST_IP));
            }
            else
            {
                // The receiver listens on every local address, but the sender is bound to ipaLocal
                // with an ephemeral port so the broadcast leaves through that interface.
                uc = new UdpClient(new IPEndPoint(IPAddress.Any, RECEIVE_PORT));
                ucdisc = new UdpClient(new IPEndPoint(ipaLocal, 0));
                uc.JoinMulticastGroup(IPAddress.Parse(MULTICAST_IP), ipaLocal);
            }

            uc.Client.ReceiveTimeout = WAIT_MS;
            ucdisc.EnableBroadcast = true;

            abDiscoveryRequest = createMulticastDiscoveryRequest();

            IPEndPoint ip = new IPEndPoint(IPAddress.Any, 0);
            
            if(null != ipaLocal)
            {
                // Address yields the IPv4 bytes packed as a number, which this socket option takes
                // as the interface selector.
                uc.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, 
                    (int)ipaLocal.Address);
            }

            // The request goes to the limited broadcast address on SEND_PORT, while replies are
            // read on RECEIVE_PORT by the other socket.
            ucdisc.Send(abDiscoveryRequest, abDiscoveryRequest.Length,
                new IPEndPoint(IPAddress.Broadcast, SEND_PORT));

            dtStart = DateTime.Now;
          
            while (DateTime.Now.Subtract(dtStart).TotalMilliseconds < WAIT_MS)
            {
                // The timeout shrinks to the time still left, so one slow Receive cannot stretch
                // the window. For example, 1200 ms elapsed leaves 3800 ms.
                uc.Client.ReceiveTimeout = WAIT_MS -
                    (int)DateTime.Now.Subtract(dtStart).TotalMilliseconds;

                try
                {
                    byte[] abReceive = uc.Receive(ref ip);
                    DRALADEXDevice fndDevice;

                    // Packets that fail parsing are dropped silently. A device that answers twice
                    // is added twice, since there is no duplicate check.
                    if (null != (fndDevice = parseDiscoveryResponse(abReceive)))
                    {
                        //add to list.
                        DRALADEXDevice[] foundTemp = new DRALADEXDevice[arDevices.Length + 1];
                        arDevices.CopyTo(foundTemp, 0);
                        foundTemp[arDevices.Length] = fndDevice;
                        arDevices = foundTemp;
                    }
                }
                catch (SocketException e)
                {
                    // A timeout just lets the loop recheck the clock and end. Any other socket
                    // error leaves the method.
                    if(SocketError.TimedOut != e.SocketErrorCode) //anything but time out
                        throw e;
                }
            }

            

            uc.Close();
            ucdisc.Close();

            return arDevices;
        }

        /// <summary>
        /// Returns null for anything that is not a well-formed reply. One bad field rejects the
        /// whole packet rather than only that field.
        /// </summary>
        private static DRALADEXDevice parseDiscoveryResponse(byte[] abResponse)
        {
            DRALADEXDevice device = new DRALADEXDevice();

            int iBytesPos = 0;
            // Raw bytes are compared against the characters of "RTAD". A packet shorter than four
            // bytes fails here.
            while (iBytesPos < DISCOVERY_RESPONSE_HEADER.Length)
            {
                if (iBytesPos >= abResponse.Length ||
                    abResponse[iBytesPos] != DISCOVERY_RESPONSE_HEADER[iBytesPos])
                    return null; //not a valid response header
                iBytesPos++;
            }

            while(iBytesPos < abResponse.Length)
            {
                // A tag needs both its tag byte and its length byte, so a single stray trailing
                // byte rejects the packet.
                if (iBytesPos + 1 >= abResponse.Length)
                {
                    return null;
                }

                byte bTag = abResponse[iBytesPos];
                int iLength = abResponse[iBytesPos + 1];

                // The value must fit inside the packet. For example, at position 4 with length 6,
                // an 11-byte packet fails because 4+2+6=12>11.
                if(iBytesPos + 2 + iLength > abResponse.Length)
                {
                    return null;
                }

                switch (bTag)
                {
                    case DRALADEX_DISC_TAG_MAC:
                        // Bytes become dash-separated hex, so 00 1A 2B gives "00-1A-2B". The
                        // length is taken as given rather than fixed at six.
                        for (int i = 0; i < iLength; i++)
                        {
                            if (0 == i)
                                device.m_macstring += abResponse[iBytesPos + 2 + i].ToString("X2");
                            else
                                device.m_macstring += "-" + abResponse[iBytesPos + 2 + i].ToString("X2");
                        }
                        break;

                    case DRALADEX_DISC_TAG_IP:
                        // Address fields must be exactly four bytes, so IPv6 or truncated values
                        // reject the reply.
                        if (IP_FIELD_LENGTH != iLength)
                            return null;

                        device.m_ipa = IPFromSubArray(abResponse, iBytesPos + 2);

                        break;

                    case DRALADEX_DISC_TAG_GW:
                        if (IP_FIELD_LENGTH != iLength)
                            return null;

                        device.m_ipaGateway = IPFromSubArray(abResponse, iBytesPos + 2);
                        break;

                    case DRALADEX_DISC_TAG_MASK:
                        if (IP_FIELD_LENGTH != iLength)
                            return null;

                        device.m_ipaNetmask = IPFromSubArray(abResponse, iBytesPos + 2);
                        break;

                    case DRALADEX_DISC_TAG_APP:
                        device.m_strApplication = "";
                        for (int i = 0; i < iLength; i++)
                        {
                            // Each byte maps directly to one char, so only single-byte text
                            // survives unchanged.
                            device.m_strApplication += (char)abResponse[iBytesPos + 2 + i];
                        }
                        break;
                    // CRC and all unknown tags are skipped using their length byte alone.
                    case DRALADEX_DISC_TAG_CRC:
                        break;

                    default:
                        break;
                }

                // Moves past the two-byte tag and length header plus the value.
                iBytesPos += iLength+2;
            }

            // A bare "RTAD" packet returns a device whose fields are all null.
            return device;
        }

        /// <summary>
        /// Copies four bytes in wire order, first byte as first octet. The caller must have checked
        /// the bounds already.
        /// </summary>
        private static IPAddress IPFromSubArray(byte[] abPacket, int iStartPos)
        {
            byte[] abIP = new byte[IP_FIELD_LENGTH];

            for(int i=0; i < IP_FIELD_LENGTH; i++)
            {
                abIP[i] = abPacket[iStartPos + i];
            }

            return new IPAddress(abIP);
        }

        /// <summary>
        /// The layout is the ASCII header, then the four multicast address octets, then one field
        /// with tag MULT, length 1 and value DELAY_MULTIPLIER. That makes header length + 7 bytes
        /// in total.
        /// </summary>
        private static byte[] createMulticastDiscoveryRequest()
        {
            byte[] multicastRequest = new byte[DISCOVERY_REQUEST_HEADER.Length + IP_FIELD_LENGTH + 3];

            int iBytesPos = 0;
            while (iBytesPos < DISCOVERY_REQUEST_HEADER.Length)
            {
                // The byte cast keeps the low eight bits, which holds the ASCII and control
                // characters of the header unchanged.
                multicastRequest[iBytesPos] = (byte)DISCOVERY_REQUEST_HEADER[iBytesPos];
                iBytesPos++;
            }

            for (iBytesPos = DISCOVERY_REQUEST_HEADER.Length;
                iBytesPos < (DISCOVERY_REQUEST_HEADER.Length + IP_FIELD_LENGTH); iBytesPos++)
            {
                // The dotted address is split and each octet parsed in order, giving 224, 0, 5,
                // 128.
                multicastRequest[iBytesPos] = byte.Parse(MULTICAST_IP.Split('.')[iBytesPos -
                    DISCOVERY_REQUEST_HEADER.Length]);
            }

            // After the loop the position equals header length + 4, so the last three slots hold
            // the tag, its length and its value.
            multicastRequest[iBytesPos] = DRALADEX_DISC_TAG_MULT;
            multicastRequest[iBytesPos + 1] = 1; //length
            multicastRequest[iBytesPos + 2] = DELAY_MULTIPLIER; //value

            return multicastRequest;
        }
    }
}
