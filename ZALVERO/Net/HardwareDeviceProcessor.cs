/*
 * Turns one WMI instance describing a processor into a HardwareDevice record whose class is CORE
 * and whose name comes from DeviceID. The constructor then goes through a fixed list of property
 * names and adds a named HardwareParameter for each one found among the instance's properties.
 * Numeric codes for type, family and architecture become display text through a switch or an
 * if-else chain. Clock speeds, widths and cache sizes are read as strings and given a unit suffix.
 * All the work happens in the constructor, so the record is complete once it is built.
 */
using System;
using ZALVERO.Objects;

namespace ZALVERO.Net
{
	[Serializable()]
	public class HardwareDeviceProcessor:
		HardwareDevice
	{
		/// <summary>
		/// Builds a processor record, adding a parameter only for each property the instance
		/// actually carries, so absent properties leave no empty entry.
		/// </summary>
		public HardwareDeviceProcessor(WMIInstance Instance)
		{
			// The property list is fetched once and used only for key checks; each value is then
			// read through the matching typed getter on Instance rather than from this list.
			System.Collections.SortedList oProps = Instance.GetProperties();
			
			Class = HardwareClass.CORE;
			// DeviceID is read without a ContainsKey check, unlike every property below, so the
			// name is whatever GetString returns for it.
			Name = Instance.GetString("DeviceID");

			// ProcessorType is the first property checked, so its Type parameter, when present, is
			// added before any other parameter.
			if(oProps.ContainsKey("ProcessorType"))
			{
				// Central, Math, Video, DSP Processors
				HardwareParameter oType = new HardwareParameter("Type");
				// Only codes 3 to 6 get a name; every other code, including 1 and 2, is shown as
				// "Unknown".
				ushort oTypeId = Instance.GetUShort("ProcessorType");
				// A switch with a default branch always adds exactly one value, so whenever
				// ProcessorType is present the Type parameter carries one entry; for example, code
				// 4 becomes "Math Processor" and code 7 becomes "Unknown".
				switch(oTypeId)
				{
					case 3 :
						oType.AddValue("Central Processor");
						break;
					case 4 :
						oType.AddValue("Math Processor");
						break;
					case 5 :
						oType.AddValue("DSP Processor");
						break;
					case 6 :
						oType.AddValue("Video Processor");
						break;
					default :
						oType.AddValue("Unknown");
						break;
				}
				AddParameter(oType);
			}
			
			if(oProps.ContainsKey("Manufacturer"))
			{
				HardwareParameter oManu = new HardwareParameter("Manufacturer");
				oManu.AddValue(Instance.GetString("Manufacturer"));
				AddParameter(oManu);
			}

			if(oProps.ContainsKey("Family"))
			{
				HardwareParameter oFamily = new HardwareParameter("Family");
				// Family codes are sparse: gaps such as 20 to 23 or 40 to 47 match no branch.
				ushort oFamilyId = Instance.GetUShort("Family");
				// Each test is an equality against a distinct constant and the chain stops at the
				// first match, so the order of the branches does not change the result, and a new
				// code can be added as one more else-if. Code 2 yields the literal text "Unknown"
				// through its own branch, unlike the switches in this class, where "Unknown" is
				// the fallback for any unmatched code.
				if(oFamilyId == 1)
				{
					oFamily.AddValue("Other");
				}
				else if(oFamilyId == 2)
				{
					oFamily.AddValue("Unknown");
				}
				else if(oFamilyId == 3)
				{
					oFamily.AddValue("8086");
				}
				else if(oFamilyId == 4)
				{
					oFamily.AddValue("80286");
				}
				else if(oFamilyId == 5)
				{
					oFamily.AddValue("80386");
				}
				else if(oFamilyId == 6)
				{
					oFamily.AddValue("80486");
				}
				else if(oFamilyId == 7)
				{
					oFamily.AddValue("8087");
				}
				else if(oFamilyId == 8)
				{
					oFamily.AddValue("80287");
				}
				else if(oFamilyId == 9)
				{
					oFamily.AddValue("80387");
				}
				else if(oFamilyId == 10)
				{
					oFamily.AddValue("80487");
				}
				else if(oFamilyId == 11)
				{
					oFamily.AddValue("Pentium(r) brand");
				}
				else if(oFamilyId == 12)
				{
					oFamily.AddValue("Pentium(r) Pro");
				}
				else if(oFamilyId == 13)
				{
					oFamily.AddValue("Pentium(r) II");
				}
				else if(oFamilyId == 14)
				{
					oFamily.AddValue("Pentium(r) processor with MMX technology");
				}
				else if(oFamilyId == 15)
				{
					oFamily.AddValue("Celeron(tm)");
				}
				else if(oFamilyId == 16)
				{
					oFamily.AddValue("Pentium(r) II Xeon");
				}
				else if(oFamilyId == 17)
				{
					oFamily.AddValue("Pentium(r) III");
				}
				else if(oFamilyId == 18)
				{
					oFamily.AddValue("M1 Family");
				}
				else if(oFamilyId == 19)
				{
					oFamily.AddValue("M2 Family");
				}
				else if(oFamilyId == 24)
				{
					// From 24 to 39 every code has a branch, running from "K5 Family" through
					// "Power PC 750" without a gap.
					oFamily.AddValue("K5 Family");
				}
				else if(oFamilyId == 25)
				{
					oFamily.AddValue("K6 Family");
				}
				else if(oFamilyId == 26)
				{
					oFamily.AddValue("K6-2");
				}
				else if(oFamilyId == 27)
				{
					oFamily.AddValue("K6-3");
				}
				else if(oFamilyId == 28)
				{
					oFamily.AddValue("AMD Athlon(tm) Processor Family");
				}
				else if(oFamilyId == 29)
				{
					oFamily.AddValue("AMD(r) Duron(tm) Processor");
				}
				else if(oFamilyId == 30)
				{
					oFamily.AddValue("AMD2900 Family");
				}
				else if(oFamilyId == 31)
				{
					oFamily.AddValue("K6-2+");
				}
				else if(oFamilyId == 32)
				{
					oFamily.AddValue("Power PC Family");
				}
				else if(oFamilyId == 33)
				{
					oFamily.AddValue("Power PC 601");
				}
				else if(oFamilyId == 34)
				{
					oFamily.AddValue("Power PC 603");
				}
				else if(oFamilyId == 35)
				{
					oFamily.AddValue("Power PC 603+");
				}
				else if(oFamilyId == 36)
				{
					oFamily.AddValue("Power PC 604");
				}
				else if(oFamilyId == 37)
				{
					oFamily.AddValue("Power PC 620");
				}
				else if(oFamilyId == 38)
				{
					oFamily.AddValue("Power PC X704");
				}
				else if(oFamilyId == 39)
				{
					oFamily.AddValue("Power PC 750");
				}
				else if(oFamilyId == 48)
				{
					oFamily.AddValue("Alpha Family");
				}
				else if(oFamilyId == 49)
				{
					oFamily.AddValue("Alpha 21064");
				}
				else if(oFamilyId == 50)
				{
					oFamily.AddValue("Alpha 21066");
				}
				else if(oFamilyId == 51)
				{
					oFamily.AddValue("Alpha 21164");
				}
				else if(oFamilyId == 52)
				{
					oFamily.AddValue("Alpha 21164PC");
				}
				else if(oFamilyId == 53)
				{
					oFamily.AddValue("Alpha 21164a");
				}
				else if(oFamilyId == 54)
				{
					oFamily.AddValue("Alpha 21264");
				}
				else if(oFamilyId == 55)
				{
					oFamily.AddValue("Alpha 21364");
				}
				else if(oFamilyId == 64)
				{
					oFamily.AddValue("MIPS Family");
				}
				else if(oFamilyId == 65)
				{
					oFamily.AddValue("MIPS R4000");
				}
				else if(oFamilyId == 66)
				{
					oFamily.AddValue("MIPS R4200");
				}
				else if(oFamilyId == 67)
				{
					oFamily.AddValue("MIPS R4400");
				}
				else if(oFamilyId == 68)
				{
					oFamily.AddValue("MIPS R4600");
				}
				else if(oFamilyId == 69)
				{
					oFamily.AddValue("MIPS R10000");
				}
				else if(oFamilyId == 80)
				{
					oFamily.AddValue("SPARC Family");
				}
				else if(oFamilyId == 81)
				{
					oFamily.AddValue("SuperSPARC");
				}
				else if(oFamilyId == 82)
				{
					oFamily.AddValue("microSPARC II");
				}
				else if(oFamilyId == 83)
				{
					oFamily.AddValue("microSPARC IIep");
				}
				else if(oFamilyId == 84)
				{
					oFamily.AddValue("UltraSPARC");
				}
				else if(oFamilyId == 85)
				{
					oFamily.AddValue("UltraSPARC II");
				}
				else if(oFamilyId == 86)
				{
					oFamily.AddValue("UltraSPARC IIi");
				}
				else if(oFamilyId == 87)
				{
					oFamily.AddValue("UltraSPARC III");
				}
				else if(oFamilyId == 88)
				{
					oFamily.AddValue("UltraSPARC IIIi");
				}
				else if(oFamilyId == 96)
				{
					oFamily.AddValue("68040");
				}
				else if(oFamilyId == 97)
				{
					oFamily.AddValue("68xxx Family");
				}
				else if(oFamilyId == 98)
				{
					oFamily.AddValue("68000");
				}
				else if(oFamilyId == 99)
				{
					oFamily.AddValue("68010");
				}
				else if(oFamilyId == 100)
				{
					oFamily.AddValue("68020");
				}
				else if(oFamilyId == 101)
				{
					oFamily.AddValue("68030");
				}
				else if(oFamilyId == 112)
				{
					oFamily.AddValue("Hobbit Family");
				}
				else if(oFamilyId == 120)
				{
					oFamily.AddValue("Crusoe(tm) TM5000 Family");
				}
				else if(oFamilyId == 121)
				{
					oFamily.AddValue("Crusoe(tm) TM3000 Family");
				}
				else if(oFamilyId == 128)
				{
					// Code 129 lies between Weitek and Itanium and matches no branch, as do the
					// gaps 131 to 143 and 151 to 159.
					oFamily.AddValue("Weitek");
				}
				else if(oFamilyId == 130)
				{
					oFamily.AddValue("Itanium(tm) Processor");
				}
				else if(oFamilyId == 144)
				{
					oFamily.AddValue("PA-RISC Family");
				}
				else if(oFamilyId == 145)
				{
					oFamily.AddValue("PA-RISC 8500");
				}
				else if(oFamilyId == 146)
				{
					oFamily.AddValue("PA-RISC 8000");
				}
				else if(oFamilyId == 147)
				{
					oFamily.AddValue("PA-RISC 7300LC");
				}
				else if(oFamilyId == 148)
				{
					oFamily.AddValue("PA-RISC 7200");
				}
				else if(oFamilyId == 149)
				{
					oFamily.AddValue("PA-RISC 7100LC");
				}
				else if(oFamilyId == 150)
				{
					oFamily.AddValue("PA-RISC 7100");
				}
				else if(oFamilyId == 160)
				{
					oFamily.AddValue("V30 Family");
				}
				else if(oFamilyId == 176)
				{
					// Codes 176 to 185 form one unbroken block; 186 to 189 and 191 to 199 match no
					// branch.
					oFamily.AddValue("Pentium(r) III Xeon(tm)");
				}
				else if(oFamilyId == 177)
				{
					oFamily.AddValue("Pentium(r) III Processor with Intel(r) SpeedStep(tm) Technology");
				}
				else if(oFamilyId == 178)
				{
					oFamily.AddValue("Pentium(r) 4");
				}
				else if(oFamilyId == 179)
				{
					oFamily.AddValue("Intel(r) Xeon(tm)");
				}
				else if(oFamilyId == 180)
				{
					oFamily.AddValue("AS400 Family");
				}
				else if(oFamilyId == 181)
				{
					oFamily.AddValue("Intel(r) Xeon(tm) processor MP");
				}
				else if(oFamilyId == 182)
				{
					oFamily.AddValue("AMD AthlonXP(tm) Family");
				}
				else if(oFamilyId == 183)
				{
					oFamily.AddValue("AMD AthlonMP(tm) Family");
				}
				else if(oFamilyId == 184)
				{
					oFamily.AddValue("Intel(r) Itanium(r) 2");
				}
				else if(oFamilyId == 185)
				{
					oFamily.AddValue("AMD Opteron(tm) Family");
				}
				else if(oFamilyId == 190)
				{
					oFamily.AddValue("K7");
				}
				else if(oFamilyId == 200)
				{
					oFamily.AddValue("IBM390 Family");
				}
				else if(oFamilyId == 201)
				{
					oFamily.AddValue("G4");
				}
				else if(oFamilyId == 202)
				{
					oFamily.AddValue("G5");
				}
				else if(oFamilyId == 250)
				{
					oFamily.AddValue("i860");
				}
				else if(oFamilyId == 251)
				{
					oFamily.AddValue("i960");
				}
				else if(oFamilyId == 260)
				{
					// Codes above 255, such as 260, 280, 300 and 500, are reachable because the
					// family is read as a ushort.
					oFamily.AddValue("SH-3");
				}
				else if(oFamilyId == 261)
				{
					oFamily.AddValue("SH-4");
				}
				else if(oFamilyId == 280)
				{
					oFamily.AddValue("ARM");
				}
				else if(oFamilyId == 281)
				{
					oFamily.AddValue("StrongARM");
				}
				else if(oFamilyId == 300)
				{
					oFamily.AddValue("6x86");
				}
				else if(oFamilyId == 301)
				{
					oFamily.AddValue("MediaGX");
				}
				else if(oFamilyId == 302)
				{
					oFamily.AddValue("MII");
				}
				else if(oFamilyId == 320)
				{
					oFamily.AddValue("WinChip");
				}
				else if(oFamilyId == 350)
				{
					oFamily.AddValue("DSP");
				}
				else if(oFamilyId == 500)
				{
					// Code 500 is the largest value tested; any code above it, up to the ushort
					// limit of 65535, matches no branch.
					oFamily.AddValue("Video Processor");
				}
				// The parameter is added even when no branch matched, so an unlisted family code
				// yields a "Family" entry with no value.
				AddParameter(oFamily);
			}

			if(oProps.ContainsKey("MaxClockSpeed"))
			{
				// GetString is used even for this numeric property, so the text before " Mhz" is
				// whatever string form the getter produces for it.
				HardwareParameter oSpeed = new HardwareParameter("Speed");
				// The raw value gets a unit appended, so a speed of 2400 is shown as "2400 Mhz";
				// the number itself is not converted or checked.
				oSpeed.AddValue(Instance.GetString("MaxClockSpeed") + " Mhz");
				AddParameter(oSpeed);
			}

			// The version is taken as text and added unchanged, with no unit and no code
			// translation.
			if(oProps.ContainsKey("Version"))
			{
				HardwareParameter oVersion = new HardwareParameter("Version");
				oVersion.AddValue(Instance.GetString("Version"));
				AddParameter(oVersion);
			}

			if(oProps.ContainsKey("Architecture"))
			{
				HardwareParameter oArch = new HardwareParameter("Architecture");
				// Code 0 means x86 here, so a zero from the instance reads as "x86", not as
				// unknown; codes 4 and 5 fall through to "unknown".
				ushort oArchId = Instance.GetUShort("Architecture");
				// This chain ends in an else, so exactly one value is always added; code 6 gives
				// "ia64", while 7 or higher gives a lowercase "unknown", which differs in case
				// from the "Unknown" used for Type.
				if(oArchId == 0)
				{
					oArch.AddValue("x86");
				}
				else if(oArchId == 1)
				{
					oArch.AddValue("MIPS");
				}
				else if(oArchId == 2)
				{
					oArch.AddValue("Alpha");
				}
				else if(oArchId == 3)
				{
					oArch.AddValue("PowerPC");
				}
				else if(oArchId == 6)
				{
					oArch.AddValue("ia64");
				}
				else
				{
					oArch.AddValue("unknown");
				}
				// The Architecture parameter is added whatever the code, since the final else has
				// already supplied a value.
				AddParameter(oArch);
			}

			if(oProps.ContainsKey("AddressWidth"))
			{
				HardwareParameter oAWidth = new HardwareParameter("Address Width");
				// Address and data widths are reported in bits, for example "64 bit".
				oAWidth.AddValue(Instance.GetString("AddressWidth") + " bit");
				AddParameter(oAWidth);
			}

			if(oProps.ContainsKey("DataWidth"))
			{
				HardwareParameter oDWidth = new HardwareParameter("Data Width");
				oDWidth.AddValue(Instance.GetString("DataWidth") + " bit");
				AddParameter(oDWidth);
			}
			
			if(oProps.ContainsKey("L2CacheSize"))
			{
				HardwareParameter oL2Size = new HardwareParameter("L2 Cache Size");
				// The L2 size is taken as already in kilobytes: 512 is shown as "512 KB".
				oL2Size.AddValue(Instance.GetString("L2CacheSize") + " KB");
				AddParameter(oL2Size);
			}

			if(oProps.ContainsKey("L2CacheSpeed"))
			{
				HardwareParameter oL2Speed = new HardwareParameter("L2 Cache Speed");
				// L2 cache speed reuses the " Mhz" suffix of the main speed and, like it, is not
				// converted, so a value of 100 is shown as "100 Mhz".
				oL2Speed.AddValue(Instance.GetString("L2CacheSpeed") + " Mhz");
				AddParameter(oL2Speed);
			}

			// The external clock is read with the same string getter and suffix; nothing filters
			// zero, so a value of 0 is still added as "0 Mhz".
			if(oProps.ContainsKey("ExtClock"))
			{
				HardwareParameter oExtClock = new HardwareParameter("External Clock");
				oExtClock.AddValue(Instance.GetString("ExtClock") + " Mhz");
				AddParameter(oExtClock);
			}

			if(oProps.ContainsKey("SocketDesignation"))
			{
				HardwareParameter oSocket = new HardwareParameter("Socket Type");
				// The string is shown as given, with no decoding of the socket name.
				oSocket.AddValue(Instance.GetString("SocketDesignation").ToString());
				// The parameters are added in the order of these blocks, with Socket Type last; a
				// property the instance lacks is skipped without shifting the order of the rest.
				AddParameter(oSocket);
			}
		}
	}
}
