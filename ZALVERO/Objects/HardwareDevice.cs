/*
 * Base for one hardware item: subclasses set its name and class, AddParameter fills its parameter
 * list, and callers read it back through the getters.
 */
using System.Collections;

namespace ZALVERO.Objects {
	[System.Serializable]
	public abstract class HardwareDevice {
		protected string Name;
		protected HardwareClass Class;
		protected ArrayList Parameters = new ArrayList();

		public string GetName() {
			return this.Name;
		}
		public HardwareClass GetClass() {
			return this.Class;
		}
		/// <summary>
		/// Builds a new array on each call, so changing the returned array leaves the stored list
		/// as it was.
		/// </summary>
		public HardwareParameter[] GetParameters() {
			return (HardwareParameter[]) this.Parameters.ToArray(typeof(HardwareParameter));
		}

		public void AddParameter(HardwareParameter p) {
			this.Parameters.Add(p);
		}
	}
}
