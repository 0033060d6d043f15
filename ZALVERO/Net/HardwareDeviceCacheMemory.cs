/*
 * Builds a core hardware device for one cache from a WMI instance, named by its DeviceID. Each
 * reported property becomes a parameter. Single numeric codes for location, level, type and write
 * policy are mapped to text, with "Unknown" as the fallback. The size gets a unit suffix, and the
 * two SRAM lists are translated code by code. Properties missing from the instance's property list
 * are skipped.
 */
using System;
using ZALVERO.Objects;

namespace ZALVERO.Net
{
	[Serializable()]
	public class HardwareDeviceCacheMemory:
		HardwareDevice
	{
		public HardwareDeviceCacheMemory(WMIInstance Instance)
		{
			System.Collections.SortedList oProps = Instance.GetProperties();

			Class = HardwareClass.CORE;
			Name = Instance.GetString("DeviceID");

			if(oProps.ContainsKey("Location"))
			{
				HardwareParameter oLocation = new HardwareParameter("Location");
				ushort oLocationId = Instance.GetUShort("Location");
				// Codes 0, 1 and 2 have names, and any other value, for example 7, falls to the
				// default and is recorded as "Unknown", so a present Location always yields
				// exactly one value.
				switch(oLocationId)
				{
					case 0 :
						oLocation.AddValue("Internal");
						break;
					case 1 :
						oLocation.AddValue("External");
						break;
					case 2 :
						oLocation.AddValue("Reserved");
						break;
					default :
						oLocation.AddValue("Unknown");
						break;
				}
				AddParameter(oLocation);
			}
			
			if(oProps.ContainsKey("Level"))
			{
				HardwareParameter oLevel = new HardwareParameter("Level");
				ushort oLevelId = Instance.GetUShort("Level");
				// Named codes start at 3, so a Level of 4 becomes "Secondary", while 1 or 2 land
				// in the default as "Unknown".
				switch(oLevelId)
				{
					case 3 :
						oLevel.AddValue("Primary");
						break;
					case 4 :
						oLevel.AddValue("Secondary");
						break;
					case 5 :
						oLevel.AddValue("Tertiary");
						break;
					case 6 :
						oLevel.AddValue("Not Applicable");
						break;
					default :
						oLevel.AddValue("Unknown");
						break;
				}
				AddParameter(oLevel);
			}

			if(oProps.ContainsKey("InstalledSize"))
			{
				HardwareParameter oSize = new HardwareParameter("Size");
				// The size is stored as text with " KB" appended, so an InstalledSize read as
				// "512" becomes "512 KB".
				oSize.AddValue(Instance.GetString("InstalledSize") + " KB");
				AddParameter(oSize);
			}

			if(oProps.ContainsKey("CacheType"))
			{
				HardwareParameter oCacheType = new HardwareParameter("Type");
				ushort oCacheTypeId = Instance.GetUShort("CacheType");
				// This follows the same scheme as Level: codes 3 to 5 are named and every other
				// code becomes "Unknown".
				switch(oCacheTypeId)
				{
					case 3 :
						oCacheType.AddValue("Instruction");
						break;
					case 4 :
						oCacheType.AddValue("Data");
						break;
					case 5 :
						oCacheType.AddValue("Unified");
						break;
					default :
						oCacheType.AddValue("Unknown");
						break;
				}
				AddParameter(oCacheType);
			}

			if(oProps.ContainsKey("WritePolicy"))
			{
				HardwareParameter oWritePolicy = new HardwareParameter("Write Policy");
				ushort oWritePolicyId = Instance.GetUShort("WritePolicy");
				switch(oWritePolicyId)
				{
					case 3 :
						oWritePolicy.AddValue("Write Back");
						break;
					case 4 :
						oWritePolicy.AddValue("Write Through");
						break;
					case 5 :
						oWritePolicy.AddValue("Varies With Address");
						break;
					case 6 :
						oWritePolicy.AddValue("Determination Per I/O");
						break;
					default :
						oWritePolicy.AddValue("Unknown");
						break;
				}
				AddParameter(oWritePolicy);
			}
			
			if(oProps.ContainsKey("SupportedSRAM"))
			{
				HardwareParameter oSupportedSRAM = new HardwareParameter("Supported SRAM");
				// Unlike the single-code switches, these lists have no default, so codes other
				// than 2 to 6 are dropped; for example, {1, 3, 6} yields only "Burst" and
				// "Asynchronous".
				foreach (ushort oSRAM in Instance.GetUShortArray("SupportedSRAM"))
				{
					switch(oSRAM)
					{
						case 2 :
							oSupportedSRAM.AddValue("Non-Burst");
							break;
						case 3 :
							oSupportedSRAM.AddValue("Burst");
							break;
						case 4 :
							oSupportedSRAM.AddValue("Pipeline Burst");
							break;
						case 5 :
							oSupportedSRAM.AddValue("Synchronous");
							break;
						case 6 :
							oSupportedSRAM.AddValue("Asynchronous");
							break;
					}				
				}				

				if(oSupportedSRAM.Values != null)
				{
					AddParameter(oSupportedSRAM);
				}
			}

			if(oProps.ContainsKey("CurrentSRAM"))
			{
				HardwareParameter oCurrentSRAM = new HardwareParameter("Current SRAM");
				// This uses the same code-to-name mapping as Supported SRAM, applied to the codes
				// currently in use.
				foreach (ushort oSRAM in Instance.GetUShortArray("CurrentSRAM"))
				{
					switch(oSRAM)
					{
						case 2 :
							oCurrentSRAM.AddValue("Non-Burst");
							break;
						case 3 :
							oCurrentSRAM.AddValue("Burst");
							break;
						case 4 :
							oCurrentSRAM.AddValue("Pipeline Burst");
							break;
						case 5 :
							oCurrentSRAM.AddValue("Synchronous");
							break;
						case 6 :
							oCurrentSRAM.AddValue("Asynchronous");
							break;
					}				
				}				

				if(oCurrentSRAM.Values != null)
				{
					AddParameter(oCurrentSRAM);				
				}
			}
		}
	}
}
