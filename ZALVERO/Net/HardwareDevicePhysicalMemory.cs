/*
 * Turns one WMI instance describing a memory module into a HardwareDevice record with class CORE
 * and a name taken from Tag. The constructor checks five properties: Capacity, BankLabel,
 * DeviceLocator, MemoryType and FormFactor. For each one that appears among the instance's
 * properties, it adds one HardwareParameter, converting capacity from bytes to megabytes and
 * turning the type and form-factor codes into display text. Absent properties add nothing, and
 * everything is done inside the constructor.
 */
using System;
using ZALVERO.Objects;

namespace ZALVERO.Net
{
	[Serializable()]
	public class HardwareDevicePhysicalMemory:
		HardwareDevice
	{
		/// <summary>
		/// Builds a memory module record named by its 'Tag' and filed under the processor class.
		/// </summary>
		public HardwareDevicePhysicalMemory(WMIInstance Instance)
		{
			// The sorted property list is used only to test which names are present; the values
			// themselves are read through typed getters on Instance rather than from this list.
			System.Collections.SortedList oProps = Instance.GetProperties();

			Class = HardwareClass.CORE;
			// Tag is read without a ContainsKey check, unlike every property below, so the name is
			// whatever GetString returns for it.
			Name = Instance.GetString("Tag");

			if(oProps.ContainsKey("Capacity"))
			{
				HardwareParameter oCapacity = new HardwareParameter("Size");
				// Capacity arrives in bytes and is shown in whole megabytes: 8589934592 / 1024 /
				// 1024 gives "8192 MB". Integer division drops any remainder below 1 MB.
				ulong oCapacityValue = Instance.GetULong("Capacity");
				// Dividing twice truncates at each step, so a capacity of 1048575 bytes becomes
				// 1023 and then 0, giving "0 MB"; as a ulong the value can never go negative here.
				oCapacity.AddValue((oCapacityValue/1024/1024).ToString() + " MB");
				AddParameter(oCapacity);
			}

			if(oProps.ContainsKey("BankLabel"))
			{
				HardwareParameter oBank = new HardwareParameter("Bank Label");
				// Calling ToString on the string from GetString returns the same text, so the bank
				// label is stored as read.
				oBank.AddValue(Instance.GetString("BankLabel").ToString());
				AddParameter(oBank);
			}

			if(oProps.ContainsKey("DeviceLocator"))
			{
				// The DeviceLocator value is stored under the display name "Printed Label", so the
				// parameter name differs from the WMI property name it came from.
				HardwareParameter oSlot = new HardwareParameter("Printed Label");
				oSlot.AddValue(Instance.GetString("DeviceLocator"));
				AddParameter(oSlot);
			}
			
			if(oProps.ContainsKey("MemoryType"))
			{
				HardwareParameter oMemType = new HardwareParameter("Type");
				// Only codes 2 to 20 are named; newer or unlisted codes, and 0 or 1, show as
				// "Unknown".
				ushort oMemTypeId = Instance.GetUShort("MemoryType");
				// The default branch makes this switch add exactly one value for any code, so the
				// Type parameter always holds one entry; code 20 gives "DDR" and code 21 gives
				// "Unknown".
				switch(oMemTypeId)
				{
					case 2 :
						oMemType.AddValue("DRAM");
						break;
					case 3 :
						oMemType.AddValue("Synchronous DRAM");
						break;
					case 4 :
						oMemType.AddValue("Cache DRAM");
						break;
					case 5 :
						oMemType.AddValue("EDO");
						break;
					case 6 :
						oMemType.AddValue("EDRAM");
						break;
					case 7 :
						oMemType.AddValue("VRAM");
						break;
					case 8 :
						oMemType.AddValue("SRAM");
						break;
					case 9 :
						oMemType.AddValue("RAM");
						break;
					case 10 :
						oMemType.AddValue("ROM");
						break;
					case 11 :
						oMemType.AddValue("Flash");
						break;
					case 12 :
						oMemType.AddValue("EEPROM");
						break;
					case 13 :
						oMemType.AddValue("FEPROM");
						break;
					case 14 :
						oMemType.AddValue("EPROM");
						break;
					case 15 :
						oMemType.AddValue("CDRAM");
						break;
					case 16 :
						oMemType.AddValue("3DRAM");
						break;
					case 17 :
						oMemType.AddValue("SDRAM");
						break;
					case 18 :
						oMemType.AddValue("SGRAM");
						break;
					case 19 :
						oMemType.AddValue("RDRAM");
						break;
					case 20 :
						oMemType.AddValue("DDR");
						break;
					default :
						oMemType.AddValue("Unknown");
						break;
				}
				AddParameter(oMemType);
			}

			if(oProps.ContainsKey("FormFactor"))
			{
				HardwareParameter oFormFactor = new HardwareParameter("Form Factor");
				// Form factor codes 2 to 23 are named, with 8 as "DIMM" and 12 as "SODIMM"; all
				// others show as "Unknown".
				ushort oFormFactorId = Instance.GetUShort("FormFactor");
				// As with the memory type, the default branch guarantees one value, so codes 24
				// and 0 both give "Unknown".
				switch(oFormFactorId)
				{
					case 2 :
						oFormFactor.AddValue("SIP");
						break;
					case 3 :
						oFormFactor.AddValue("DIP");
						break;
					case 4 :
						oFormFactor.AddValue("ZIP");
						break;
					case 5 :
						oFormFactor.AddValue("SOJ");
						break;
					case 6 :
						oFormFactor.AddValue("Proprietary");
						break;
					case 7 :
						oFormFactor.AddValue("SIMM");
						break;
					case 8 :
						oFormFactor.AddValue("DIMM");
						break;
					case 9 :
						oFormFactor.AddValue("TSOP");
						break;
					case 10 :
						oFormFactor.AddValue("PGA");
						break;
					case 11 :
						oFormFactor.AddValue("RIMM");
						break;
					case 12 :
						oFormFactor.AddValue("SODIMM");
						break;
					case 13 :
						oFormFactor.AddValue("SRIMM");
						break;
					case 14 :
						oFormFactor.AddValue("SMD");
						break;
					case 15 :
						oFormFactor.AddValue("SSMP");
						break;
					case 16 :
						oFormFactor.AddValue("QFP");
						break;
					case 17 :
						oFormFactor.AddValue("TQFP");
						break;
					case 18 :
						oFormFactor.AddValue("SOIC");
						break;
					case 19 :
						oFormFactor.AddValue("LCC");
						break;
					case 20 :
						oFormFactor.AddValue("PLCC");
						break;
					case 21 :
						oFormFactor.AddValue("BGA");
						break;
					case 22 :
						oFormFactor.AddValue("FPBGA");
						break;
					case 23 :
						oFormFactor.AddValue("LGA");
						break;	
					default :
						oFormFactor.AddValue("Unknown");
						break;
				}
				AddParameter(oFormFactor);
			}
		}
	}
}
