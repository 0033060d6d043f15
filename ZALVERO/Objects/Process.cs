/*
 * Serializable record of one running process; its run time is stored as a Time count in hundredths
 * of a second and formatted by RunTimeString.
 */
using System;

namespace ZALVERO.Objects {
	[Serializable]
	public class Process {
		public long ProcessID;
		public string Name;
		public string Exec;
		public long MemUse;
		private Time runtime = new Time();
		public int Status;
		public int Type;

		public long RunTime {
			get {return this.runtime.Value;}
			set {this.runtime.Value = value;}
		}

		public string RunTimeString() {
			return runtime.ToString();
		}
		
		public Process(long ID) {
			this.ProcessID = ID;
		}
	}
}
