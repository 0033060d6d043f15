/*
 * One address on an interface with its mask, broadcast and resolved DNS name; both constructors
 * resolve the name right away and leave Broadcast at zero.
 */
using ZALVERO.Net;
using System;

namespace ZALVERO.Objects {
    [Serializable]
    public class Host {
        public IPAddress	Address;
        public IPAddress	Mask;
        public IPAddress	Broadcast;
        public string		DnsName;

        public Host(IPAddress Host) {
            this.Address = Host;
            this.Mask = new IPAddress(0);
            this.Broadcast = new IPAddress(0);
            this.ResolveAddress();
        }

        public Host(string Host, string Mask) {
            this.Address = new IPAddress(Host);
            this.Mask = new IPAddress(Mask);
            this.Broadcast = new IPAddress(0);
            this.ResolveAddress();
        }

        private void ResolveAddress() {
            this.DnsName = "";
            // Addresses whose text starts with "127" are named localhost without a DNS query.
            if(this.Address.ToString().Substring(0,3) == "127") {
                this.DnsName = "localhost";
            } else {
                // Tries the lookup Options.DNSAttempts times, stopping at the first success; every
                // failure is swallowed, so DnsName stays empty when all attempts fail, and an
                // attempt count of 0 skips the lookup.
                for(int x = Options.DNSAttempts; x != 0; x--) {
                    try {
                        System.Net.IPHostEntry hostname = System.Net.Dns.Resolve(this.Address.ToString());
                        this.DnsName = hostname.HostName.ToString();
                        break;
                    } catch {
                        continue;
                    }
                }
            }
        }
    }
}
