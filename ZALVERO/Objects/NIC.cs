/*
 * One network interface with its status, type, speed, addresses and routes; the enum properties
 * store through DataTypes wrappers whose ...String() methods give display text.
 */
using System;

namespace ZALVERO.Objects {
	[Serializable]
	public class NIC {
		private long Index;
		public  string Description;
		private NICStatus adminstatus = new NICStatus();
		private NICStatus operstatus = new NICStatus();
		private NICType type = new NICType();
		public BitSpeed Speed = new BitSpeed();
		public Host[] Hosts;
		public Route[] Routes;
		public string MACAddress;
		
		public NICStatusEnum AdminStatus {
			get { return this.adminstatus.Value; }
			set { this.adminstatus.Value = value;	}
		}
		public string AdminStatusString()  {
			return adminstatus.ToString();
		}

		public NICStatusEnum OperStatus {
			get { return this.operstatus.Value; }
			set { this.operstatus.Value = value; }
		}
		public string OperStatusString() {
			return operstatus.ToString();
		}

		public NICTypeEnum Type {
			get {return this.type.Value;}
			set {this.type.Value = value;}
		}
		public string TypeString() {
			return type.ToString();
		}

		/// <summary>
		/// Sets only Index; Hosts and Routes stay null here.
		/// </summary>
		public NIC(long ID) {
			this.Index = ID;
		}
		/// <summary>
		/// Builds an interface for a device known only by one address; Index stays 0, and creating
		/// the Host resolves its DNS name at once.
		/// </summary>
		public NIC(ZALVERO.Net.IPAddress KnownHost) {
			this.Hosts = new Host[1];
			this.Hosts[0] = new Host(KnownHost);
		}
	}
}
