/*
 * Turns one WMI instance into a core hardware device named "BIOS". The constructor reads the
 * instance's property list once. For each property that is present, it builds a named parameter
 * and attaches it through the inherited AddParameter, so a property the instance lacks produces no
 * parameter at all. Text properties become single values, the version list is taken over whole,
 * and the list of numeric characteristic codes is translated one by one into feature names.
 */
using System;
using ZALVERO.Objects;

namespace ZALVERO.Net
{
	[Serializable()]
	public class HardwareDeviceBIOS:
		HardwareDevice
	{
		public HardwareDeviceBIOS(WMIInstance Instance)
		{
			// Property names are looked up in this list, so each block below runs only when the
			// instance actually reports that property.
			System.Collections.SortedList oProps = Instance.GetProperties();
			
			Class = HardwareClass.CORE;
			Name = "BIOS";

			if(oProps.ContainsKey("Manufacturer"))
			{
				HardwareParameter oManufacturer = new HardwareParameter("Manufacturer");
				oManufacturer.AddValue(Instance.GetString("Manufacturer"));
				AddParameter(oManufacturer);
			}

			if(oProps.ContainsKey("BIOSVersion"))
			{
				HardwareParameter oVersion = new HardwareParameter("Version");
				// The version comes as a string array, so Values is assigned in one step instead
				// of through AddValue, and it can hold several entries.
				oVersion.Values = Instance.GetStringArray("BIOSVersion");
				AddParameter(oVersion);
			}

			if(oProps.ContainsKey("ReleaseDate"))
			{
				HardwareParameter oReleaseDate = new HardwareParameter("Release Date");
				// Only the first eight characters of the release date are kept, and the string
				// must be at least that long or Substring throws.
				oReleaseDate.AddValue(Instance.GetString("ReleaseDate").Substring(0,8));
				AddParameter(oReleaseDate);
			}

			if(oProps.ContainsKey("SerialNumber"))
			{
				HardwareParameter oSerialNumber = new HardwareParameter("Serial Number");
				oSerialNumber.AddValue(Instance.GetString("SerialNumber"));
				AddParameter(oSerialNumber);
			}

			if(oProps.ContainsKey("BiosCharacteristics"))
			{
				HardwareParameter oFeatures = new HardwareParameter("Features");
				// Each code maps to at most one feature name, and codes outside 4 to 39, such as 0
				// or 40, match no case and are dropped without a trace; for example, codes {7, 9,
				// 32} yield "PCI", "PnP" and "ACPI" in that order.
				foreach (ushort oFeature in Instance.GetUShortArray("BiosCharacteristics"))
				{
					switch(oFeature)
					{
						case 4 :
							oFeatures.AddValue("ISA");
							break;
						case 5 :
							oFeatures.AddValue("MCA");
							break;
						case 6 :
							oFeatures.AddValue("EISA");
							break;
						case 7 :
							oFeatures.AddValue("PCI");
							break;
						case 8 :
							oFeatures.AddValue("PCMCIA");
							break;
						case 9 :
							oFeatures.AddValue("PnP");
							break;
						case 10 :
							oFeatures.AddValue("APM");
							break;
						case 11 :
							oFeatures.AddValue("Flash Upgradable");
							break;
						case 12 :
							oFeatures.AddValue("BIOS Shadowing");
							break;
						case 13 :
							oFeatures.AddValue("VL-VESA");
							break;
						case 14 :
							oFeatures.AddValue("ESCD");
							break;
						case 15 :
							oFeatures.AddValue("Boot from CD");
							break;
						case 16 :
							oFeatures.AddValue("Selectable Boot");
							break;
						case 17 :
							oFeatures.AddValue("Replacable");
							break;
						case 18 :
							oFeatures.AddValue("Boot from PCMCIA");
							break;
						case 19 :
							oFeatures.AddValue("EDD");
							break;
						case 20 :
							oFeatures.AddValue("NEC 9800 3.5\" 1.2MB Floppy");
							break;
						case 21 :
							oFeatures.AddValue("Toshiba 3.5\" 1.2MB Floppy");
							break;
						case 22 :
							oFeatures.AddValue("360KB Floppy");
							break;
						case 23 :
							oFeatures.AddValue("5.25\" 1.2MB Floppy");
							break;
						case 24 :
							oFeatures.AddValue("3.5\" 720KB Floppy");
							break;
						case 25 :
							oFeatures.AddValue("3.5\" 2.88MB Floppy");
							break;
						case 26 :
							oFeatures.AddValue("Print Screen");
							break;
						case 27 :
							oFeatures.AddValue("8042 Keyboard");
							break;
						case 28 :
							oFeatures.AddValue("Serial");
							break;
						case 29 :
							oFeatures.AddValue("Parallel");
							break;
						case 30 :
							oFeatures.AddValue("CGA/Mono Video");
							break;
						case 31 :
							oFeatures.AddValue("NEC PC-98");
							break;
						case 32 :
							oFeatures.AddValue("ACPI");
							break;
						case 33 :
							oFeatures.AddValue("USB Legacy");
							break;
						case 34 :
							oFeatures.AddValue("AGP");
							break;
						case 35 :
							oFeatures.AddValue("Boot from I2O");
							break;
						case 36 :
							oFeatures.AddValue("Boot from LS-120");
							break;
						case 37 :
							oFeatures.AddValue("Boot from ATAPI ZIP Drive");
							break;
						case 38 :
							oFeatures.AddValue("Boot from 1394");
							break;
						case 39 :
							oFeatures.AddValue("Smart Battery");
							break;
						
					}
				}
				// The Features parameter is attached only when its Values is not null, so whether
				// a list with no recognised codes still appears depends on how HardwareParameter
				// sets up Values.
				if(oFeatures.Values != null)
				{
					AddParameter(oFeatures);			
				}
			}
		}
	}
}
