using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZALVERO.Net {
	/// <summary>
	/// An SNMP v2c client over UDP port 161 with its own BER encoding. Objects are named as in
	/// "mgmt.mib-2.system.sysDescr.0", below iso.org.dod.internet (1.3.6.1). Every Get throws on a
	/// timeout, an error or a missing object.
	/// </summary>
	public class SNMP {
		private const string Internet = "1.3.6.1";

		// Numeric path below 1.3.6.1, then the name of its last arc: only the names callers use.
		private static readonly string[] Names = {
			"2 mgmt", "2.1 mib-2", "2.1.1 system", "2.1.1.1 sysDescr", "2.1.1.2 sysObjectID", "2.1.1.3 sysUpTime",
			"2.1.1.4 sysContact", "2.1.1.5 sysName", "2.1.1.6 sysLocation", "2.1.1.7 sysServices",
			"2.1.2 interfaces", "2.1.2.2 ifTable", "2.1.2.2.1 ifEntry", "2.1.2.2.1.1 ifIndex", "2.1.2.2.1.2 ifDescr",
			"2.1.2.2.1.3 ifType", "2.1.2.2.1.5 ifSpeed", "2.1.2.2.1.6 ifPhysAddress", "2.1.2.2.1.7 ifAdminStatus",
			"2.1.2.2.1.8 ifOperStatus",
			"2.1.4 ip", "2.1.4.1 ipForwarding", "2.1.4.20 ipAddrTable", "2.1.4.20.1 ipAddrEntry",
			"2.1.4.20.1.2 ipAdEntIfIndex", "2.1.4.20.1.3 ipAdEntNetMask", "2.1.4.20.1.4 ipAdEntBcastAddr",
			"2.1.4.21 ipRouteTable", "2.1.4.21.1 ipRouteEntry", "2.1.4.21.1.2 ipRouteIfIndex", "2.1.4.21.1.3 ipRouteMetric1",
			"2.1.4.21.1.7 ipRouteNextHop", "2.1.4.21.1.8 ipRouteType", "2.1.4.21.1.9 ipRouteProto",
			"2.1.4.21.1.10 ipRouteAge", "2.1.4.21.1.11 ipRouteMask",
			"2.1.25 host", "2.1.25.4 hrSWRun", "2.1.25.4.2 hrSWRunTable", "2.1.25.4.2.1 hrSWRunEntry",
			"2.1.25.4.2.1.1 hrSWRunIndex", "2.1.25.4.2.1.2 hrSWRunName", "2.1.25.4.2.1.4 hrSWRunPath",
			"2.1.25.4.2.1.5 hrSWRunParameters", "2.1.25.4.2.1.6 hrSWRunType", "2.1.25.4.2.1.7 hrSWRunStatus",
			"2.1.25.5 hrSWRunPerf", "2.1.25.5.1 hrSWRunPerfTable", "2.1.25.5.1.1 hrSWRunPerfEntry",
			"2.1.25.5.1.1.1 hrSWRunPerfCPU", "2.1.25.5.1.1.2 hrSWRunPerfMem",
			"2.1.25.6 hrSWInstalled", "2.1.25.6.3 hrSWInstalledTable", "2.1.25.6.3.1 hrSWInstalledEntry",
			"2.1.25.6.3.1.1 hrSWInstalledIndex", "2.1.25.6.3.1.2 hrSWInstalledName", "2.1.25.6.3.1.5 hrSWInstalledDate",
			"4 private", "4.1 enterprises", "4.1.311 microsoft", "4.1.311.1 software", "4.1.311.1.1 systems",
			"4.1.311.1.1.3 os", "4.1.311.1.1.3.1 windowsNT", "4.1.311.1.1.3.1.1 workstation", "4.1.311.1.1.3.1.2 server"
		};
		private static readonly Hashtable arcOfName = new Hashtable();
		private static readonly Hashtable nameOfArc = new Hashtable();

		private readonly string[] communities;
		private readonly int attempts;
		private readonly int timeout;
		/// <summary>
		/// Index of the community that Request tries first; Request moves it on only after a
		/// community gets no answer.
		/// </summary>
		private int community = 0;
		/// <summary>
		/// Kept non-negative; Request adds one before each send, so every attempt has its own id.
		/// </summary>
		private int requestId = Environment.TickCount & 0x7FFFFFFF;
		private Socket socket;

		static SNMP() {
			foreach(string entry in Names) {
				string path = entry.Substring(0, entry.IndexOf(' '));
				string name = entry.Substring(entry.IndexOf(' ') + 1);
				int cut = path.LastIndexOf('.');
				// A top arc such as "2 mgmt" has no dot, so cut is -1, the parent is "" and the
				// key becomes "|mgmt", which is the key Resolve looks up first.
				string parent = cut < 0 ? "" : path.Substring(0, cut);
				arcOfName[parent + "|" + name] = path.Substring(cut + 1);
				nameOfArc[path] = name;
			}
		}

		public SNMP(IPAddress Host, string[] Communities, int Attempts, int Timeout) {
			this.communities = Communities;
			this.attempts = Math.Max(1, Attempts);
			this.timeout = Timeout;
			this.socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			// Connecting the UDP socket fixes the peer, so Send and Receive need no endpoint and
			// only datagrams from that host and port are received.
			this.socket.Connect(new IPEndPoint(System.Net.IPAddress.Parse(Host.ToString()), 161));
		}

		public void Disconnect() {
			this.socket.Close();
		}

		public string GetString(string Name) {
			return Text(Get(Name), Encoding.UTF8);
		}

		public string GetAsciiString(string Name) {
			return Text(Get(Name), Encoding.ASCII);
		}

		public long GetLong(string Name) {
			// Convert.ToInt64 throws InvalidCastException for octet strings and IP addresses, and
			// FormatException for OID strings, which start with a dot.
			return Convert.ToInt64(Get(Name));
		}

		public int GetInt(string Name) {
			return (int)GetLong(Name);
		}

		public bool GetBool(string Name) {
			// Only 1 counts as true; a TruthValue of 2 (false) or any other number gives false.
			return GetLong(Name) == 1;
		}

		public IPAddress GetIPAddress(string Name) {
			return (IPAddress)Get(Name);
		}

		public string GetPhysAddr(string Name) {
			// Six bytes give "00:1A:2B:3C:4D:5E": BitConverter writes uppercase hex joined by
			// dashes, which become colons.
			return Hex((byte[])Get(Name));
		}

		/// <summary>
		/// The values of every row of a table column, or null when the column has no rows.
		/// </summary>
		public long[] GetLongArray(string Column) {
			ArrayList values = new ArrayList();
			foreach(object[] row in Walk(Column))
				values.Add(Convert.ToInt64(row[1]));
			// Unlike GetKeys, which returns an empty array, an empty column gives null here.
			return values.Count == 0 ? null : (long[])values.ToArray(typeof(long));
		}

		/// <summary>
		/// The row indexes (e.g. "10.0.0.5") of a column's rows whose value equals Value.
		/// </summary>
		public string[] GetKeys(string Column, long Value) {
			ArrayList keys = new ArrayList();
			foreach(object[] row in Walk(Column))
				if(Convert.ToInt64(row[1]) == Value)
					keys.Add(row[0]);
			return (string[])keys.ToArray(typeof(string));
		}

		/// <summary>
		/// Turns a numeric OID such as "1.3.6.1.4.1.311.1.1.3.1.1" into its dotted name below
		/// internet, e.g. "private.enterprises.microsoft.software.systems.os.windowsNT.workstation";
		/// arcs without a name stay numbers.
		/// </summary>
		public string GetPathName(string Oid) {
			if(!Oid.StartsWith(Internet + "."))
				return Oid;
			string[] arcs = Oid.Substring(Internet.Length + 1).Split('.');
			string path = "", result = "";
			bool named = true;
			foreach(string arc in arcs) {
				path = path == "" ? arc : path + "." + arc;
				string name = named ? (string)nameOfArc[path] : null;
				named = name != null;
				result += "." + (named ? name : arc);
			}
			return result.Substring(1);
		}

		private static string Resolve(string Name) {
			string path = "";
			foreach(string part in Name.Split('.')) {
				string arc = part;
				// A part that starts with a digit is kept as an arc, so names and numbers can mix:
				// "mgmt.mib-2.1.sysName.0" gives "1.3.6.1.2.1.1.5.0". An empty part, as in "a..b",
				// throws IndexOutOfRangeException here.
				if(!char.IsDigit(part[0])) {
					arc = (string)arcOfName[path + "|" + part];
					if(arc == null)
						throw new ArgumentException("Unknown SNMP object name: " + Name);
				}
				path = path == "" ? arc : path + "." + arc;
			}
			return Internet + "." + path;
		}

		/// <summary>
		/// An octet string as text, or as its bytes in hex (like a MAC address) when it is not
		/// printable text, such as a binary DateAndTime.
		/// </summary>
		private static string Text(object value, Encoding encoding) {
			if(!(value is byte[]))
				return value.ToString();
			// Trailing NULs are dropped before the check, so a zero-terminated string still counts
			// as text.
			string text = encoding.GetString((byte[])value).TrimEnd('\0');
			foreach(char c in text)
				if(c == '\uFFFD' || (char.IsControl(c) && !char.IsWhiteSpace(c)))
					return Hex((byte[])value);
			return text;
		}

		private static string Hex(byte[] value) {
			return BitConverter.ToString(value).Replace('-', ':');
		}

		private object Get(string Name) {
			object[] result = Request(0xA0, Resolve(Name));
			// Null also stands for value tags DecodeValue does not know, such as NULL (0x05).
			if(result[1] == null)
				throw new SNMPException("No such object: " + Name);
			return result[1];
		}

		/// <summary>
		/// The rows of a column as { index suffix, value } pairs, read with GetNext.
		/// </summary>
		private ArrayList Walk(string Column) {
			string start = Resolve(Column);
			ArrayList rows = new ArrayList();
			string current = start;
			while(true) {
				object[] next = Request(0xA1, current);
				string oid = (string)next[0];
				// The walk stops at an exception value such as endOfMibView or at the first OID
				// outside the column; the added dot keeps column ...1.1 from taking rows of
				// ...1.10.
				if(next[1] == null || !oid.StartsWith(start + "."))
					break;
				rows.Add(new object[] { oid.Substring(start.Length + 1), next[1] });
				current = oid;
			}
			return rows;
		}

		/// <summary>
		/// Sends one request PDU for Oid and returns { oid, value } of the response's varbind; the
		/// value is null for noSuchObject, noSuchInstance and endOfMibView. The communities are
		/// tried in turn, from the one that last answered.
		/// </summary>
		private object[] Request(byte PduType, string Oid) {
			// This allows at most communities.Length × attempts sends, each waiting up to the
			// timeout, so 2 communities and 3 attempts give up to 6. An empty communities array
			// throws at once.
			for(int tried = 0; tried < communities.Length; tried++) {
				for(int attempt = 0; attempt < attempts; attempt++) {
					// The mask keeps the id non-negative after int overflow, so ResponseId's -1
					// for an unreadable datagram never matches it.
					int id = ++requestId & 0x7FFFFFFF;
					byte[] response = Exchange(Encode(PduType, communities[community], id, Oid), id);
					// A non-zero error status throws from Decode and is not retried with another
					// community.
					if(response != null)
						return Decode(response);
				}
				community = (community + 1) % communities.Length;
			}
			throw new SNMPException("No SNMP answer from " + socket.RemoteEndPoint);
		}

		private byte[] Exchange(byte[] request, int id) {
			socket.Send(request);
			DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
			byte[] buffer = new byte[65536];
			while(true) {
				int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
				if(left <= 0 || !socket.Poll(left * 1000, SelectMode.SelectRead))
					return null;
				int length = socket.Receive(buffer);
				byte[] response = new byte[length];
				Array.Copy(buffer, response, length);
				// Datagrams with another id, such as late answers to earlier attempts, are
				// dropped, and the wait goes on for the time left.
				if(ResponseId(response) == id)
					return response;
			}
		}

		#region BER
		private static byte[] Encode(byte PduType, string Community, int Id, string Oid) {
			byte[] varbind = Tlv(0x30, Concat(Tlv(0x06, EncodeOid(Oid)), Tlv(0x05, new byte[0])));
			byte[] pdu = Tlv(PduType, Concat(Tlv(0x02, EncodeInteger(Id)), Tlv(0x02, new byte[] { 0 }), Tlv(0x02, new byte[] { 0 }), Tlv(0x30, varbind)));
			// Version 1 in the message means SNMPv2c; the community is sent as ASCII.
			return Tlv(0x30, Concat(Tlv(0x02, new byte[] { 1 }), Tlv(0x04, Encoding.ASCII.GetBytes(Community)), pdu));
		}

		private static byte[] Tlv(byte Tag, byte[] Value) {
			MemoryStream s = new MemoryStream();
			s.WriteByte(Tag);
			// Lengths up to 127 take one byte; longer ones get 0x80 plus the count of length
			// bytes, then those bytes. A 200-byte value gets 82 00 C8, because EncodeInteger keeps
			// the zero byte that makes 0xC8 read as positive.
			if(Value.Length < 128) {
				s.WriteByte((byte)Value.Length);
			} else {
				byte[] length = EncodeInteger(Value.Length);
				s.WriteByte((byte)(0x80 | length.Length));
				s.Write(length, 0, length.Length);
			}
			s.Write(Value, 0, Value.Length);
			return s.ToArray();
		}

		private static byte[] Concat(params byte[][] Parts) {
			MemoryStream s = new MemoryStream();
			foreach(byte[] part in Parts)
				s.Write(part, 0, part.Length);
			return s.ToArray();
		}

		private static byte[] EncodeInteger(long Value) {
			int length = 8;
			// A leading byte is dropped while it and the top bit of the next byte are all sign
			// bits, which gives minimal two's complement: 127 → 7F, 128 → 00 80, -1 → FF, 0 → 00.
			while(length > 1 && ((Value >> (8 * (length - 1) - 1)) == 0 || (Value >> (8 * (length - 1) - 1)) == -1))
				length--;
			byte[] bytes = new byte[length];
			for(int n = 0; n < length; n++)
				bytes[n] = (byte)(Value >> (8 * (length - 1 - n)));
			return bytes;
		}

		private static byte[] EncodeOid(string Oid) {
			string[] arcs = Oid.Split('.');
			MemoryStream s = new MemoryStream();
			// The first two arcs share one byte, 40 × 1 + 3 = 43 (0x2B) for 1.3, so the OID needs
			// at least two arcs.
			s.WriteByte((byte)(40 * int.Parse(arcs[0]) + int.Parse(arcs[1])));
			for(int n = 2; n < arcs.Length; n++) {
				long arc = long.Parse(arcs[n]);
				int groups = 1;
				while((arc >> (7 * groups)) != 0) groups++;
				for(int g = groups - 1; g >= 0; g--)
					s.WriteByte((byte)((int)((arc >> (7 * g)) & 0x7F) | (g > 0 ? 0x80 : 0)));
			}
			return s.ToArray();
		}

		/// <summary>
		/// Reads the TLV at pos: returns its tag, sets start and length of its value, and moves pos
		/// past it.
		/// </summary>
		private static byte ReadTlv(byte[] data, ref int pos, out int start, out int length) {
			byte tag = data[pos++];
			// In the long form, the low seven bits count the length bytes that follow.
			length = data[pos++];
			if((length & 0x80) != 0) {
				int count = length & 0x7F;
				length = 0;
				for(int n = 0; n < count; n++)
					length = (length << 8) | data[pos++];
			}
			start = pos;
			pos += length;
			if(pos > data.Length)
				throw new SNMPException("Truncated SNMP message");
			return tag;
		}

		/// <summary>
		/// The position of the first field (the request id) inside the message's PDU.
		/// </summary>
		private static int PduStart(byte[] data) {
			int pos = 0, start, length;
			ReadTlv(data, ref pos, out start, out length);
			// Steps inside the outer SEQUENCE; the three TLVs that follow are the version, the
			// community and the PDU.
			pos = start;
			ReadTlv(data, ref pos, out start, out length);  // version
			ReadTlv(data, ref pos, out start, out length);  // community
			ReadTlv(data, ref pos, out start, out length);  // PDU
			return start;
		}

		private static int ResponseId(byte[] data) {
			try {
				int pos = PduStart(data), start, length;
				ReadTlv(data, ref pos, out start, out length);
				return (int)DecodeInteger(data, start, length);
			} catch(Exception) {
				return -1;
			}
		}

		private static object[] Decode(byte[] data) {
			int pos = PduStart(data), start, length;
			ReadTlv(data, ref pos, out start, out length);  // request id
			ReadTlv(data, ref pos, out start, out length);
			long error = DecodeInteger(data, start, length);
			if(error != 0)
				throw new SNMPException("SNMP error status " + error);
			ReadTlv(data, ref pos, out start, out length);  // error index
			ReadTlv(data, ref pos, out start, out length);  // varbind list
			// Steps into the varbind list and then into its first varbind; any further varbinds
			// are ignored.
			pos = start;
			ReadTlv(data, ref pos, out start, out length);  // first varbind
			pos = start;
			ReadTlv(data, ref pos, out start, out length);
			string oid = DecodeOid(data, start, length);
			byte tag = ReadTlv(data, ref pos, out start, out length);
			return new object[] { oid, DecodeValue(tag, data, start, length) };
		}

		private static object DecodeValue(byte Tag, byte[] data, int start, int length) {
			switch(Tag) {
				case 0x02:
					return DecodeInteger(data, start, length);
				// Counter32, Gauge32, TimeTicks and Counter64 are unsigned, so they are read
				// without sign extension.
				case 0x41: case 0x42: case 0x43: case 0x46:
					long unsigned = 0;
					for(int n = 0; n < length; n++)
						unsigned = (unsigned << 8) | data[start + n];
					return unsigned;
				case 0x04: case 0x44:
					byte[] bytes = new byte[length];
					Array.Copy(data, start, bytes, 0, length);
					return bytes;
				case 0x06:
					return "." + DecodeOid(data, start, length);
				case 0x40:
					return new IPAddress(((long)data[start] << 24) + (data[start + 1] << 16) + (data[start + 2] << 8) + data[start + 3]);
				default:
					// Covers noSuchObject, noSuchInstance and endOfMibView (0x80 to 0x82), which
					// Get and Walk treat as no value.
					return null;
			}
		}

		private static long DecodeInteger(byte[] data, int start, int length) {
			// When the first byte has its top bit set, the value starts from -1, so FF 38 gives
			// -200; a zero length gives 0.
			long value = (length > 0 && (data[start] & 0x80) != 0) ? -1 : 0;
			for(int n = 0; n < length; n++)
				value = (value << 8) | data[start + n];
			return value;
		}

		private static string DecodeOid(byte[] data, int start, int length) {
			StringBuilder oid = new StringBuilder();
			oid.Append(data[start] / 40).Append('.').Append(data[start] % 40);
			long arc = 0;
			for(int n = start + 1; n < start + length; n++) {
				arc = (arc << 7) | (long)(data[n] & 0x7F);
				// A clear high bit ends an arc: 0x82 0x37 gives 2 × 128 + 55 = 311.
				if((data[n] & 0x80) == 0) {
					oid.Append('.').Append(arc);
					arc = 0;
				}
			}
			return oid.ToString();
		}
		#endregion
	}

	public class SNMPException : Exception {
		public SNMPException(string Message) : base(Message) {}
	}
}
