// Stand-in for System.Management, for machines without WMI (WMI needs a Windows host). It holds
// only the members that ZALVERO.Net.WMI calls. A host's WMI objects come from the JSON file
// <address>.json in the folder that the environment variable WMI_STUB_DIR names:
//   { "Win32_Service": [ { "Name": ["string", "Spooler"], "Started": ["boolean", true] } ] }
// Each property is [CIM type, value]; the types are string, boolean, uint8, uint16, uint32,
// uint64, sint32 and datetime (CIM text), and each of these followed by [] for an array. A host
// without a file refuses the connection, as a host without WMI does.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management {
	public class ConnectionOptions {
		public string Username { get; set; }
		public string Password { get; set; }
		public string Authority { get; set; }
		public TimeSpan Timeout { get; set; }
	}

	public class ObjectQuery {
		public ObjectQuery(string queryString) {
			QueryString = queryString;
		}

		public string QueryString { get; set; }
	}

	public class ManagementScope {
		private readonly string path;
		internal JsonElement Repository;

		/// <summary>
		/// The options are ignored here, so credentials and the timeout have no effect, unlike
		/// System.Management, which uses them when connecting.
		/// </summary>
		public ManagementScope(string path, ConnectionOptions options) {
			this.path = path;
		}

		public void Connect() {
			string host = path.TrimStart('\\').Split('\\')[0];
			string file = Path.Combine(Environment.GetEnvironmentVariable("WMI_STUB_DIR") ?? ".", host + ".json");
			if(!File.Exists(file))
				throw new COMException("The RPC server is unavailable. (" + host + ")", unchecked((int)0x800706BA));
			Repository = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
		}
	}

	public class ManagementObjectSearcher {
		/// <summary>
		/// Only "SELECT * FROM class" with at most one "property = literal" condition is accepted
		/// here; other WQL that System.Management runs throws ManagementException.
		/// </summary>
		private static readonly Regex Query = new Regex(
			@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(""[^""]*""|'[^']*'|\S+))?\s*$",
			RegexOptions.IgnoreCase);
		private readonly ManagementScope scope;
		private readonly ObjectQuery query;

		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) {
			this.scope = scope;
			this.query = query;
		}

		public ManagementObjectCollection Get() {
			Match match = Query.Match(query.QueryString);
			if(!match.Success)
				throw new ManagementException("Invalid query");
			List<ManagementBaseObject> found = new List<ManagementBaseObject>();
			// A class missing from the file gives no objects in this stub, while System.Management
			// throws ManagementException for an invalid class.
			if(scope.Repository.TryGetProperty(match.Groups[1].Value, out JsonElement instances)) {
				foreach(JsonElement instance in instances.EnumerateArray()) {
					ManagementBaseObject o = new ManagementBaseObject(instance);
					if(!match.Groups[2].Success || Matches(o.Properties[match.Groups[2].Value], match.Groups[3].Value))
						found.Add(o);
				}
			}
			return new ManagementObjectCollection(found);
		}

		// WQL compares strings without regard to case; TRUE/FALSE and numbers by value.
		private static bool Matches(PropertyData property, string literal) {
			object value = property?.Value;
			if(value == null)
				return false;
			if(literal.StartsWith("\"") || literal.StartsWith("'"))
				return string.Equals(value.ToString(), literal.Substring(1, literal.Length - 2), StringComparison.OrdinalIgnoreCase);
			if(value is bool b)
				return bool.TryParse(literal, out bool wanted) && b == wanted;
			return decimal.TryParse(literal, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number)
				&& Convert.ToDecimal(value, CultureInfo.InvariantCulture) == number;
		}
	}

	public class ManagementObjectCollection : IEnumerable {
		private readonly List<ManagementBaseObject> objects;

		internal ManagementObjectCollection(List<ManagementBaseObject> objects) {
			this.objects = objects;
		}

		public IEnumerator GetEnumerator() {
			return objects.GetEnumerator();
		}
	}

	public class ManagementBaseObject {
		internal ManagementBaseObject(JsonElement instance) {
			Properties = new PropertyDataCollection();
			foreach(JsonProperty p in instance.EnumerateObject())
				Properties.Add(new PropertyData(p.Name, Convert(p.Value[0].GetString(), p.Value[1])));
		}

		public PropertyDataCollection Properties { get; }

		private static object Convert(string cimType, JsonElement value) {
			if(value.ValueKind == JsonValueKind.Null)
				return null;
			if(cimType.EndsWith("[]")) {
				string elementType = cimType.Substring(0, cimType.Length - 2);
				List<object> items = new List<object>();
				foreach(JsonElement item in value.EnumerateArray())
					items.Add(Convert(elementType, item));
				Array array = Array.CreateInstance(ClrType(elementType), items.Count);
				for(int n = 0; n < items.Count; n++)
					array.SetValue(items[n], n);
				return array;
			}
			switch(cimType) {
				case "boolean": return value.GetBoolean();
				case "uint8": return value.GetByte();
				case "uint16": return value.GetUInt16();
				case "uint32": return value.GetUInt32();
				case "uint64": return value.GetUInt64();
				case "sint32": return value.GetInt32();
				default: return value.GetString();
			}
		}

		private static Type ClrType(string cimType) {
			switch(cimType) {
				case "boolean": return typeof(bool);
				case "uint8": return typeof(byte);
				case "uint16": return typeof(ushort);
				case "uint32": return typeof(uint);
				case "uint64": return typeof(ulong);
				case "sint32": return typeof(int);
				default: return typeof(string);
			}
		}
	}

	public class PropertyDataCollection : IEnumerable {
		private readonly List<PropertyData> properties = new List<PropertyData>();

		internal void Add(PropertyData property) {
			properties.Add(property);
		}

		/// <summary>
		/// A missing property gives null here, while System.Management throws ManagementException.
		/// </summary>
		public PropertyData this[string name] {
			get { return properties.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
		}

		public IEnumerator GetEnumerator() {
			return properties.GetEnumerator();
		}
	}

	public class PropertyData {
		internal PropertyData(string name, object value) {
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public object Value { get; }
	}

	public class ManagementException : Exception {
		public ManagementException(string message) : base(message) {}
	}
}
