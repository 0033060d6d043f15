/*
 * Builds a core hardware device for a baseboard from one WMI instance, using its Tag as the device
 * name and copying the manufacturer, product and serial number into parameters only when the
 * instance reports them.
 */
using System;
using ZALVERO.Objects;

namespace ZALVERO.Net
{
	[Serializable()]
	public class HardwareDeviceBaseBoard:
		HardwareDevice
	{
		public HardwareDeviceBaseBoard(WMIInstance Instance)
		{
			System.Collections.SortedList oProps = Instance.GetProperties();

			Class = HardwareClass.CORE;
			// Tag is read without a check, unlike the properties below, which are first looked up
			// in the property list.
			Name = Instance.GetString("Tag");

			if(oProps.ContainsKey("Manufacturer"))
			{
				HardwareParameter oManufacturer = new HardwareParameter("Manufacturer");
				oManufacturer.AddValue(Instance.GetString("Manufacturer"));
				AddParameter(oManufacturer);
			}

			if(oProps.ContainsKey("Product"))
			{
				HardwareParameter oProduct = new HardwareParameter("Product ID");
				oProduct.AddValue(Instance.GetString("Product"));
				AddParameter(oProduct);
			}

			if(oProps.ContainsKey("SerialNumber"))
			{
				HardwareParameter oSerialNumber = new HardwareParameter("Serial Number");
				oSerialNumber.AddValue(Instance.GetString("SerialNumber"));
				AddParameter(oSerialNumber);
			}
		}
	}
}
