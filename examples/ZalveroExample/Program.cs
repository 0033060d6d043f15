/*
 * Reads each command-line address into a Device, checks it with a Scanner, and fills it with
 * RefreshAll before adding it to a Discovery and printing its fields. An address that fails
 * CheckConnectivity is neither refreshed nor added. The networks Discovery gathered are printed
 * last.
 */
using System;
using System.Collections;
using ZALVERO.Net;
using ZALVERO.Objects;

namespace ZalveroExample {
	/// <summary>
	/// Scans the hosts named on the command line and prints what was found, then the networks.
	/// </summary>
	public class Program {
		public static void Main(string[] args) {
			Discovery discovery = new Discovery();
			foreach(string address in args) {
				Device dev = new Device(new IPAddress(address));
				Scanner scanner = new Scanner(dev);
				if(!scanner.CheckConnectivity()) {
					Console.WriteLine(address + ": no response");
					continue;
				}
				scanner.RefreshAll();
				discovery.AddDevice(dev);

				Console.WriteLine(address + ": " + dev.ActualTypeString() + " (SNMP: " + dev.SupportsSNMP + ", WMI: " + dev.SupportsWMI + ")");
				Console.WriteLine("  " + dev.Name + ": " + dev.Description);
				Console.WriteLine("  Up " + dev.UpTime + " s, contact " + dev.Contact + ", location " + dev.Location);
				foreach(NIC nic in dev.NICs) {
					Console.Write("  NIC " + nic.Description + " [" + nic.TypeString() + ", " + nic.OperStatusString() + "]");
					if(nic.Hosts != null)
						foreach(Host host in nic.Hosts)
							Console.Write(" " + host.Address + "/" + host.Mask.ToMask());
					Console.WriteLine();
				}
				Console.WriteLine("  " + Count(dev.Processes) + " processes, " + Count(dev.Applications) + " applications, "
					+ Count(dev.Services) + " services, " + Count(dev.Hardware) + " hardware devices");
			}

			IDictionaryEnumerator networks = discovery.GetNetworks().GetEnumerator();
			while(networks.MoveNext()) {
				Network net = (Network)networks.Value;
				Console.Write("Network " + net.Address + "/" + net.Mask.ToMask() + ":");
				foreach(Device dev in net.Devices.Values)
					Console.Write(" " + dev.LastAccessedIP);
				Console.WriteLine();
			}
		}

		private static int Count(Array items) {
			return items == null ? 0 : items.Length;
		}
	}
}
