using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NetworkLayer.Comm
{
    /// <summary>
    /// What the network tells of this machine.
    /// </summary>
    public static class VNWNetworks
    {
        /// <summary>
        /// Whether the host (a name, an address, an IPv6 address in brackets as Uri.Host gives it)
        /// is this machine: localhost, its name, a loopback address or an address of one of its
        /// interfaces. A name is resolved through DNS; one that does not resolve is not this machine.
        /// </summary>
        public static bool IsLocalMachine(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }
            host = host.Trim().Trim('[', ']');
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            IPAddress[] addresses;
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                addresses = new[] { address };
            }
            else
            {
                try
                {
                    addresses = Dns.GetHostAddresses(host);
                }
                catch (SocketException)
                {
                    return false;
                }
            }
            var local = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(i => i.GetIPProperties().UnicastAddresses)
                .Select(u => u.Address)
                .ToList();
            return addresses
                .Select(a => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a)
                .Any(a => IPAddress.IsLoopback(a) || local.Contains(a));
        }
    }
}
