using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using MimeZo;
using Xunit;

namespace MimeZo.Tests
{
    //starts two stand-in devices of stubs/draladex-device for the test class
    public class StandInDevices : IDisposable
    {
        public Process[] m_arProcesses = new Process[2];

        public StandInDevices()
        {
            m_arProcesses[0] = start("10.0.0.5 00-16-BD-01-02-03 255.255.255.0 10.0.0.1 Sensor");
            m_arProcesses[1] = start("10.0.0.77 00-16-BD-0A-1B-2C 255.255.0.0 10.0.0.254 Gateway");
        }

        private static Process start(string strArguments)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet",
                System.IO.Path.Combine(AppContext.BaseDirectory, "draladex-device.dll") + " " + strArguments);
            psi.RedirectStandardOutput = true;

            Process p = Process.Start(psi);
            p.StandardOutput.ReadLine(); //it listens
            return p;
        }

        public void Dispose()
        {
            foreach (Process p in m_arProcesses)
            {
                // WaitForExit after Kill makes sure the process has ended, and with it its UDP
                // socket, before the fixture returns.
                p.Kill();
                p.WaitForExit();
            }
        }
    }

    public class DiscoveryClientTests : IClassFixture<StandInDevices>
    {
        private static void assertStandIns(DRALADEXDevice[] arDevices)
        {
            Assert.Equal(2, arDevices.Length);
            // Sorting by the last IP byte (5 before 77) fixes which index holds which device,
            // whatever order the answers came in.
            Array.Sort(arDevices, (a, b) => a.m_ipa.GetAddressBytes()[3].CompareTo(b.m_ipa.GetAddressBytes()[3]));
            Assert.Equal("10.0.0.5", arDevices[0].m_ipa.ToString());
            Assert.Equal("10.0.0.77", arDevices[1].m_ipa.ToString());
        }

        [Fact]
        public void discoversEachDeviceWithItsFields()
        {
            DRALADEXDevice[] arDevices = DiscoveryClient.discoverDRALADEXDevicesLocalBroadcast();

            assertStandIns(arDevices);
            Assert.Equal("00-16-BD-0A-1B-2C", arDevices[1].m_macstring);
            Assert.Equal("255.255.0.0", arDevices[1].m_ipaNetmask.ToString());
            Assert.Equal("10.0.0.254", arDevices[1].m_ipaGateway.ToString());
            Assert.Equal("Gateway", arDevices[1].m_strApplication);
            // The expected text shows ToString giving IP, MAC and application in that order,
            // padded with spaces.
            Assert.Equal("10.0.0.5           00-16-BD-01-02-03     Sensor", arDevices[0].ToString());
            Assert.Equal("255.255.255.0", arDevices[0].m_ipaNetmask.ToString());
            Assert.Equal("10.0.0.1", arDevices[0].m_ipaGateway.ToString());
        }

        [Fact]
        public void discoversFromALocalInterface()
        {
            assertStandIns(DiscoveryClient.discoverDRALADEXDevicesLocalBroadcast(IPAddress.Loopback));
        }

        [Fact]
        public async Task leavesOutAnswersThatDoNotParse()
        {
            // Discovery runs on another task so this method can send the bad answers while it is
            // still waiting for replies.
            Task<DRALADEXDevice[]> tDiscovery = Task.Run(() => DiscoveryClient.discoverDRALADEXDevicesLocalBroadcast());
            string[] astrBadAnswers = {
                "XTAD\u0002\u0004\u000A\u0000\u0000\u0009\u000D\u0001X", //another header
                "RTAD\u0002\u0003\u000A\u0000\u0000\u000D\u0001X", //IP field of length 3
                "RTAD\u0002\u0004\u000A\u0000\u0000\u0009\u000D\u0009X" //last field past the end
            };

            // Gives the discovery time to start before the bad answers go out.
            await Task.Delay(1000);
            UdpClient uc = new UdpClient();
            foreach (string strAnswer in astrBadAnswers)
            {
                // Every character is below 0x80, so ASCII encoding turns each into one byte of
                // that same value.
                byte[] abAnswer = Encoding.ASCII.GetBytes(strAnswer);
                uc.Send(abAnswer, abAnswer.Length, new IPEndPoint(IPAddress.Parse("224.0.5.128"), 28250));
            }
            uc.Close();

            assertStandIns(await tDiscovery);
        }
    }
}
