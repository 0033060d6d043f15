/*
 * Builds a device-class hardware device from any WMI instance, named by its Description, with one
 * parameter per reported property, each named after its property.
 */
using System;
using ZALVERO.Objects;

namespace ZALVERO.Net
{
    /// <summary>
    /// 	generic class for dynamically generated (based on 'Description') WMI classes
    /// </summary>
	[Serializable()]
	public class HardwareDeviceGeneric:
		HardwareDevice
	{
		public HardwareDeviceGeneric(WMIInstance Instance)
		{
			System.Collections.SortedList oProps = Instance.GetProperties();

			Class = HardwareClass.DEVICE;
			Name = Instance.GetString("Description");

			System.Collections.IDictionaryEnumerator miProps = oProps.GetEnumerator();
			// SortedList yields entries in key order, so parameters follow property names
			// alphabetically.
			while(miProps.MoveNext())
			{
				HardwareParameter oTmpParam = new HardwareParameter((string)(miProps.Key));
				// An array property gives one value per element, each converted with ToString, and
				// any other property gives a single value.
				if(miProps.Value is Array)
				{
					Array a = (Array)miProps.Value;
					foreach(object o in a)
					{
						oTmpParam.AddValue(o.ToString());
					}
				}
				else
				{
					oTmpParam.AddValue(miProps.Value.ToString());
				}
				AddParameter(oTmpParam);
			}
		}
    }
}
