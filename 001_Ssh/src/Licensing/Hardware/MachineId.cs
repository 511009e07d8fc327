using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace xiUCL6CewRXIoiVcLSJ
{
    /// <summary>
    /// The id of this computer that a licence is issued for.
    /// </summary>
    internal static class MachineId
    {
        /// <summary>
        /// MD5 hex of the machine name and the MAC addresses of the Ethernet and wireless adapters
        /// (sorted, so the order the system lists them in does not matter).
        /// </summary>
        public static string Value()
        {
            string macs = String.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(mac => mac.Length > 0)
                .OrderBy(mac => mac, StringComparer.Ordinal));
            return Application.AppInfo.ComputeMd5Hex(Environment.MachineName + "|" + macs);
        }
    }
}
