using System;

namespace ZALVERO.Net {
	/// <summary>
	/// An IPv4 address held as a number, the first octet most significant; compares by value.
	/// </summary>
	[Serializable]
	public class IPAddress {
		public long Address;

		public IPAddress(long Address) {
			this.Address = Address & 0xFFFFFFFFL;
		}

		public IPAddress(string Dotted) {
			string[] octets = Dotted.Trim().Split('.');
			if(octets.Length != 4)
				throw new FormatException("Not a dotted IPv4 address: " + Dotted);
			this.Address = 0;
			for(int n=0;n<4;n++)
				this.Address = (this.Address << 8) + byte.Parse(octets[n]);
		}

		public long ToLong() {
			return this.Address;
		}

		public override string ToString() {
			return ((Address >> 24) & 0xFF) + "." + ((Address >> 16) & 0xFF) + "." + ((Address >> 8) & 0xFF) + "." + (Address & 0xFF);
		}

		/// <summary>
		/// A mask is valid when its one bits all stand before its zero bits.
		/// </summary>
		public bool IsValidMask() {
			long inverted = ~this.Address & 0xFFFFFFFFL;
			return (inverted & (inverted + 1)) == 0;
		}

		/// <summary>
		/// The prefix length: the count of leading one bits.
		/// </summary>
		public int ToMask() {
			int bits = 0;
			while(bits < 32 && (this.Address & (1L << (31 - bits))) != 0)
				bits++;
			return bits;
		}

		public static IPAddress FromMask(int Prefix) {
			return new IPAddress(Prefix <= 0 ? 0 : (0xFFFFFFFFL << (32 - Prefix)));
		}

		public static IPAddress operator &(IPAddress a, IPAddress b) {
			return new IPAddress(a.Address & b.Address);
		}

		public static bool operator ==(IPAddress a, IPAddress b) {
			if((object)a == null || (object)b == null)
				return (object)a == (object)b;
			return a.Address == b.Address;
		}

		public static bool operator !=(IPAddress a, IPAddress b) {
			return !(a == b);
		}

		public static explicit operator uint(IPAddress a) {
			return (uint)a.Address;
		}

		public override bool Equals(object o) {
			return (o is IPAddress) && this == (IPAddress)o;
		}

		public override int GetHashCode() {
			return this.Address.GetHashCode();
		}
	}
}
