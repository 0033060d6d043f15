/*
 * A named hardware property holding a growing list of string values.
 */
using System.Collections;

namespace ZALVERO.Objects {
	[System.Serializable]
	public class HardwareParameter {	
		public string Name;
		public string[] Values;
		
		public HardwareParameter(string Name) {
			this.Name = Name;
		}
		/// <summary>
		/// Rebuilds the array one longer on each call; Values stays null until the first value is
		/// added.
		/// </summary>
		public void AddValue(string Value) {
			ArrayList TempValues;
			if(this.Values == null)
				TempValues = new ArrayList();
			else
				TempValues = new ArrayList(this.Values);
			TempValues.Add(Value);
			this.Values = (string[]) TempValues.ToArray(typeof(string));
		}
	}
}
