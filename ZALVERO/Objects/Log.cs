/*
 * Loads Windows event-log records from a host through WMI and exposes them as a collection of
 * NTEventLog objects. The constructor queries Win32_NTLogEvent with a condition string, then
 * copies each returned instance's properties into a new NTEventLog by property name. SystemLogs
 * and ApplicationLogs only fix that condition to one log file. A failed query leaves the array
 * null, which Count and GetEnumerator treat as empty.
 */
using System;
using System.Collections;
using ZALVERO.Net;

namespace ZALVERO.Objects {
	[Serializable]
	public class Logs: ICollection {
		public bool IsSynchronized {
			get { return false; }
		}

		public int Count {
			get { 
				if(null != this.arEventLogs)
					return this.arEventLogs.Length; 
				else
					return 0; 
			}
		}

		protected NTEventLog[] arEventLogs = null;
		private WMIInstance[] arWMIinst = null;
		private WMI wmi = null;

		public void CopyTo(Array array, int index) {}

		public object SyncRoot {
			get { return null; }
		}

		/// <summary>
		/// Enumerates nothing when loading failed.
		/// </summary>
		public IEnumerator GetEnumerator() {
			if(null != this.arEventLogs)
				return this.arEventLogs.GetEnumerator();
			else
				return new NTEventLog[0].GetEnumerator();
		}

		/// <summary>
		/// strLog is passed to GetInstancesOf as the filter on Win32_NTLogEvent, as the subclasses'
		/// Logfile conditions show.
		/// </summary>
		public Logs(IPAddress Host, string strLog, WMI wmi) {
			try {
				this.arWMIinst = wmi.GetInstancesOf("Win32_NTLogEvent", strLog); 
			} catch (Exception) {
				// Any exception, including the one a null wmi argument causes, clears only the
				// local parameter, so the copy loop below is skipped and arEventLogs stays null.
				wmi = null;
			}
			if(wmi != null) {
				this.arEventLogs = new NTEventLog[this.arWMIinst.Length];
				// One NTEventLog per WMI instance, in the order the query returned them.
				for(int n=0; n<this.arWMIinst.Length; n++) {
					this.arEventLogs[n] = new NTEventLog();
					this.arEventLogs[n].Category = this.arWMIinst[n].GetUShort("Category");
					this.arEventLogs[n].CategoryString = this.arWMIinst[n].GetString("CategoryString");
					this.arEventLogs[n].ComputerName =  this.arWMIinst[n].GetString("ComputerName");
					this.arEventLogs[n].Data = this.arWMIinst[n].GetByteArray("Data");
					this.arEventLogs[n].EventCode = this.arWMIinst[n].GetUShort("EventCode");
					this.arEventLogs[n].EventIdentifier = this.arWMIinst[n].GetUInt("EventIdentifier");
					this.arEventLogs[n].EventType = this.arWMIinst[n].GetByte("EventType");
					this.arEventLogs[n].InsertionStrings = this.arWMIinst[n].GetStringArray("InsertionStrings");
					this.arEventLogs[n].Logfile = this.arWMIinst[n].GetString("Logfile");
					this.arEventLogs[n].Message = this.arWMIinst[n].GetString("Message");
					this.arEventLogs[n].RecordNumber = this.arWMIinst[n].GetUInt("RecordNumber");
					this.arEventLogs[n].SourceName = this.arWMIinst[n].GetString("SourceName");
					this.arEventLogs[n].TimeGenerated = this.arWMIinst[n].GetDateTime("TimeGenerated");
					this.arEventLogs[n].TimeWritten = this.arWMIinst[n].GetDateTime("TimeWritten");
					this.arEventLogs[n].Type = this.arWMIinst[n].GetString("Type");
					this.arEventLogs[n].User = this.arWMIinst[n].GetString("User");
				}
			}
		}
	}


	[Serializable]
	public class SystemLogs : Logs {
		public SystemLogs(IPAddress Host, WMI wmi) : base(Host, "Logfile = \"System\"", wmi) {}
	}

	[Serializable]
	public class ApplicationLogs : Logs { 
		public ApplicationLogs(IPAddress Host, WMI wmi) : base(Host, "Logfile = \"Application\"", wmi) {}
	}
}
