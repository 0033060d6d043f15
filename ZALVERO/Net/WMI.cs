using System;
using System.Collections;
using System.Globalization;
using System.Management;

namespace ZALVERO.Net {
	/// <summary>
	/// A WMI connection to \\host\root\cimv2; the constructor throws when the host cannot be
	/// reached or refuses the credentials.
	/// </summary>
	public class WMI {
		private ManagementScope scope;

		public WMI(IPAddress Host, string Username, string Password, string Domain, int Timeout, int Attempts) {
			ConnectionOptions options = new ConnectionOptions();
			if(Username != "") {
				options.Username = Username;
				options.Password = Password;
				if(Domain != "")
					options.Authority = "ntlmdomain:" + Domain;
			}
			options.Timeout = TimeSpan.FromMilliseconds(Timeout);
			this.scope = new ManagementScope("\\\\" + Host.ToString() + "\\root\\cimv2", options);
			for(int attempt = 1; ; attempt++) {
				try {
					this.scope.Connect();
					break;
				} catch(Exception) {
					if(attempt >= Attempts)
						throw;
				}
			}
		}

		public WMIInstance[] GetInstancesOf(string WMIClass) {
			return GetInstancesOf(WMIClass, null);
		}

		/// <summary>
		/// Runs SELECT * FROM WMIClass, with WHERE Condition when one is given.
		/// </summary>
		public WMIInstance[] GetInstancesOf(string WMIClass, string Condition) {
			string query = "SELECT * FROM " + WMIClass;
			if(Condition != null && Condition != "")
				query += " WHERE " + Condition;
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(this.scope, new ObjectQuery(query));
			ArrayList instances = new ArrayList();
			foreach(ManagementBaseObject o in searcher.Get())
				instances.Add(new WMIInstance(o));
			return (WMIInstance[])instances.ToArray(typeof(WMIInstance));
		}
	}

	/// <summary>
	/// One WMI object; its non-null properties keep the types WMI gives them.
	/// </summary>
	public class WMIInstance {
		private SortedList properties = new SortedList();

		public WMIInstance(ManagementBaseObject Instance) {
			foreach(PropertyData p in Instance.Properties)
				if(p.Value != null)
					this.properties[p.Name] = p.Value;
		}

		public SortedList GetProperties() {
			return this.properties;
		}

		/// <summary>
		/// Any value as text; "" when the property is absent.
		/// </summary>
		public string GetString(string Name) {
			object value = this.properties[Name];
			return value == null ? "" : value.ToString();
		}

		public byte GetByte(string Name) {
			return Convert.ToByte(this.properties[Name]);
		}

		public ushort GetUShort(string Name) {
			return Convert.ToUInt16(this.properties[Name]);
		}

		public uint GetUInt(string Name) {
			return Convert.ToUInt32(this.properties[Name]);
		}

		public ulong GetULong(string Name) {
			return Convert.ToUInt64(this.properties[Name]);
		}

		public bool GetBool(string Name) {
			return Convert.ToBoolean(this.properties[Name]);
		}

		public byte[] GetByteArray(string Name) {
			return (byte[])this.properties[Name];
		}

		public string[] GetStringArray(string Name) {
			return (string[])this.properties[Name];
		}

		public ushort[] GetUShortArray(string Name) {
			return (ushort[])this.properties[Name];
		}

		/// <summary>
		/// Reads a CIM datetime (yyyyMMddHHmmss.ffffff and the UTC offset in minutes) as UTC;
		/// throws when the property is absent or not in that form.
		/// </summary>
		public DateTime GetDateTime(string Name) {
			string text = (string)this.properties[Name];
			DateTime time = DateTime.ParseExact(text.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
			int offset = int.Parse(text.Substring(21), CultureInfo.InvariantCulture);
			return DateTime.SpecifyKind(time.AddMinutes(-offset), DateTimeKind.Utc);
		}
	}
}
