// Example: lists the DRALADEX devices on the local network.
// Usage: example [LOCAL-INTERFACE-ADDRESS]
using System;
using System.Net;

namespace MimeZo.Example
{
    public static class Program
    {
        public static void Main(string[] astrArgs)
        {
            DRALADEXDevice[] arDevices;

            // With no argument the discovery picks its own interface; a given argument must be an
            // IP address in text form, or IPAddress.Parse throws a FormatException.
            if (0 == astrArgs.Length)
                arDevices = DiscoveryClient.discoverDRALADEXDevicesLocalBroadcast();
            else
                arDevices = DiscoveryClient.discoverDRALADEXDevicesLocalBroadcast(IPAddress.Parse(astrArgs[0]));

            // An empty result prints only this note, and the loop below then runs zero times.
            if (0 == arDevices.Length)
                Console.WriteLine("No DRALADEX device found.");

            foreach (DRALADEXDevice device in arDevices)
            {
                // The tests' expected ToString text holds only IP, MAC and application, so netmask
                // and gateway are appended here.
                Console.WriteLine(device.ToString() + "  netmask " + device.m_ipaNetmask +
                    "  gateway " + device.m_ipaGateway);
            }
        }
    }
}
