/*
 * Describes one discovered host: identity text, type guesses, uptime, OSI layers and per-interface
 * data, with type, uptime and layers stored in DataTypes wrappers behind numeric properties and
 * ...String() methods. The constructor seeds a device from a single address and sends it an ICMP
 * echo request to decide its starting type. Discovery reads NICs and Hosts to group devices into
 * networks and fills Associations with the networks each device belongs to.
 */
using System;
using System.Collections;
using ZALVERO.Net;

namespace ZALVERO.Objects {
	
    [Serializable]
    public class Device {
        /// <summary>
        /// Not serialized, so a deserialized Device has a null list until Discovery rebuilds its
        /// networks and assigns a new one.
        /// </summary>
        [NonSerialized]
        public  ArrayList   Associations;
        public	string      Name;
        public	string      Description; 
        public	string      Location;
        public	string      Contact;
        private DeviceType	fingerprint;
        private DeviceType	actualtype;
        private Time        uptime;
        private OSILayer    layers;

        public	bool        Forwarder;
        public	bool        SupportsSNMP;
        public	bool        SupportsWMI;

        public	NIC[]           NICs;
        public	Process[]       Processes;
        public	Application[]   Applications;
        public	Service[]       Services;
        public	HardwareDevice[]	Hardware;
        public	IPAddress		LastAccessedIP;
        public	WMI				wmi;
		
		public DeviceTypeEnum FingerPrint {
			get { return this.fingerprint.Value; }
			set { this.fingerprint.Value = value; }
		}

		/// <summary>
		/// A fingerprint guess is appended as a question: actual type NORESPONSE with fingerprint
		/// LINUX gives "Unknown", a newline, then " (Linux?)".
		/// </summary>
		public string FingerPrintString() {
			if(this.fingerprint.Value == DeviceTypeEnum.UNKNOWN) {
				return this.actualtype.ToString();
			} else {
				return this.actualtype.ToString() + "\n (" + this.fingerprint.ToString() + "?)";
			}
		}

		public DeviceTypeEnum ActualType {
			get { return this.actualtype.Value; }
			set { this.actualtype.Value = value; }
		}

		/// <summary>
		/// Falls back to the fingerprint text only when the actual type is UNKNOWN or NORESPONSE; a
		/// known actual type is returned alone.
		/// </summary>
		public string ActualTypeString() {
			if(this.actualtype.Value == DeviceTypeEnum.UNKNOWN || this.actualtype.Value == DeviceTypeEnum.NORESPONSE)
				return this.FingerPrintString();
			return this.actualtype.ToString();
		}
		
		public long UpTime {
			get { return this.uptime.Value; }
			set { this.uptime.Value = value;}
		}

		public string UpTimeString() {
			return this.uptime.ToString();
		}

		public int Layers {
			get { return this.layers.Value; }
			set { this.layers.Value = value;}
		}

		public string LayersString() {
			return this.layers.ToString();
		}

		/// <summary>
		/// Returns the first address, on non-loopback interfaces in NIC order, whose AND with net
		/// gives net back, or null when none does; NICs and each NIC's Hosts must be non-null.
		/// </summary>
		public IPAddress GetAddressIn(IPAddress net) {
			IPAddress thisAddress = null;
			for(int n=0;n<this.NICs.Length;n++) {
				if(this.NICs[n].Type != NICTypeEnum.Loopback) {
					for(int k=0;k<this.NICs[n].Hosts.Length;k++) {
						if((this.NICs[n].Hosts[k].Address & net) == net) {
							thisAddress = this.NICs[n].Hosts[k].Address;
							break;
						}
					}
					if(thisAddress != null)
						break;
				}
			}
			return thisAddress;
		}

		/// <summary>
		/// Starts with one NIC holding Host, then sends an echo request; both type fields stay
		/// NORESPONSE unless an echo reply comes back, in which case both become UNKNOWN.
		/// </summary>
		public Device(IPAddress Host) {
			this.Associations = new ArrayList();
			this.Name = "";
			this.Description = "";
			this.Location = "Unknown";
			this.Contact = "Unknown";
			this.fingerprint = new DeviceType();
			this.actualtype = new DeviceType();
			this.uptime = new Time();
			this.layers = new OSILayer();
			
			this.Forwarder = false;
			this.SupportsSNMP = false;
			this.SupportsWMI = false;
			this.NICs = null;
			this.Processes = null;
			this.Applications = null;
			this.Services = null;
			this.Hardware = null;
			this.LastAccessedIP = null;
			this.wmi = null;

			//static device test
			this.LastAccessedIP = Host;
			this.NICs = new NIC[1];
			this.NICs[0] = new NIC(Host);
			byte ttl = 0, code = 0, tos = 0, flags = 0;
			ICMPType Request = ICMPType.EchoRequest;
			ICMPPacket Result = ICMP.SendRequest(Host, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, Request, ref ttl, ref code, ref tos, ref flags);
			if(Result != null && Result.GetType() == ICMPType.EchoReply) {
				this.FingerPrint = DeviceTypeEnum.UNKNOWN;
				this.ActualType = DeviceTypeEnum.UNKNOWN;
			}
		}
    }
}
