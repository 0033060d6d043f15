/*
 * Builds a core-class record for a system slot from a WMI instance, named from the Tag property.
 * Each optional property found in the instance's property list becomes one HardwareParameter, and
 * parameters are added in the order of the blocks below. Array-valued properties (connector types
 * and supported voltages) are folded into a single multi-valued parameter with one text label per
 * array element. Numeric codes (current usage and maximum data width) are translated through
 * switch tables. Boolean flags (shared, PME signal and hot plug) become paired labels.
 */
using System;
using System.Collections;

using ZALVERO.Objects;

namespace ZALVERO.Net
{
	[Serializable]
	public class HardwareDeviceSystemSlot : HardwareDevice 
	{
		public HardwareDeviceSystemSlot( WMIInstance Instance )
		{
			// Used only for ContainsKey checks. A property missing from this list is skipped
			// entirely, while "Unknown" is used only for codes that are present but not
			// recognised.
			SortedList Properties = Instance.GetProperties();

			// Assign device class
			Class = HardwareClass.CORE;

			// Assign device name
			Name = Instance.GetString( "Tag" );


			// Connector Type
			if ( Properties.ContainsKey( "ConnectorType" ) )
			{
				// One parameter collects every connector code of the slot. Its label is plural
				// because a slot can report several codes at once, such as a gender code together
				// with a bus code.
				HardwareParameter ConnectTypes = new HardwareParameter( "Connection Type(s)" );
				
				// Elements are handled in array order, and each one adds exactly one value through
				// some branch of the switch, so the value count equals the array length. For
				// example, {3, 43} yields "Female" then "PCI", and {43, 43} yields "PCI" twice.
				foreach ( ushort ConnectorType in Instance.GetUShortArray( "ConnectorType" ) ) 
				{
					// Codes 2 to 121 each map to a fixed label. Codes 0, 1 and anything above 121
					// share the default "Unknown" label, so several unrecognised codes give
					// repeated "Unknown" entries instead of being dropped. A new code is shown by
					// name only once it has its own case ahead of the default.
					switch ( ConnectorType )
					{
						case  2 : ConnectTypes.AddValue( "Male" ); break;
						case  3 : ConnectTypes.AddValue( "Female" ); break;
						case  4 : ConnectTypes.AddValue( "Shielded" ); break;
						case  5 : ConnectTypes.AddValue( "Unshielded" ); break;
						case  6 : ConnectTypes.AddValue( "SCSI (A) High-Density (50 pins)" ); break;
						case  7 : ConnectTypes.AddValue( "SCSI (A) Low-Density (50 pins)" ); break;
						case  8 : ConnectTypes.AddValue( "SCSI (P) High-Density (68 pins)" ); break;
						case  9 : ConnectTypes.AddValue( "SCSI SCA-I (80 pins)" ); break;
						case 10 : ConnectTypes.AddValue( "SCSI SCA-II (80 pins)" ); break;
						case 11 : ConnectTypes.AddValue( "SCSI Fibre Channel (DB-9, Copper)" ); break;
						case 12 : ConnectTypes.AddValue( "SCSI Fibre Channel (Fibre)" ); break;
						case 13 : ConnectTypes.AddValue( "SCSI Fibre Channel SCA-II (40 pins)" ); break;
						case 14 : ConnectTypes.AddValue( "SCSI Fibre Channel SCA-II (20 pins)" ); break;
						case 15 : ConnectTypes.AddValue( "SCSI Fibre Channel BNC" ); break;
						case 16 : ConnectTypes.AddValue( "ATA 3-1/2 Inch (40 pins)" ); break;
						case 17 : ConnectTypes.AddValue( "ATA 2-1/2 Inch (44 pins)" ); break;
						case 18 : ConnectTypes.AddValue( "ATA-2" ); break;
						case 19 : ConnectTypes.AddValue( "ATA-3" ); break;
						case 20 : ConnectTypes.AddValue( "ATA/66" ); break;
						case 21 : ConnectTypes.AddValue( "DB-9" ); break;
						case 22 : ConnectTypes.AddValue( "DB-15" ); break;
						case 23 : ConnectTypes.AddValue( "DB-25" ); break;
						case 24 : ConnectTypes.AddValue( "DB-36" ); break;
						case 25 : ConnectTypes.AddValue( "RS-232C" ); break;
						case 26 : ConnectTypes.AddValue( "RS-422" ); break;
						case 27 : ConnectTypes.AddValue( "RS-423" ); break;
						case 28 : ConnectTypes.AddValue( "RS-485" ); break;
						case 29 : ConnectTypes.AddValue( "RS-449" ); break;
						case 30 : ConnectTypes.AddValue( "V.35" ); break;
						case 31 : ConnectTypes.AddValue( "X.21" ); break;
						case 32 : ConnectTypes.AddValue( "IEEE-488" ); break;
						case 33 : ConnectTypes.AddValue( "AUI" ); break;
						case 34 : ConnectTypes.AddValue( "UTP Category 3" ); break;
						case 35 : ConnectTypes.AddValue( "UTP Category 4" ); break;
						case 36 : ConnectTypes.AddValue( "UTP Category 5" ); break;
						case 37 : ConnectTypes.AddValue( "BNC" ); break;
						case 38 : ConnectTypes.AddValue( "RJ11" ); break;
						case 39 : ConnectTypes.AddValue( "RJ45" ); break;
						case 40 : ConnectTypes.AddValue( "Fiber MIC" ); break;
						case 41 : ConnectTypes.AddValue( "Apple AUI" ); break;
						case 42 : ConnectTypes.AddValue( "Apple GeoPort" ); break;
						case 43 : ConnectTypes.AddValue( "PCI" ); break;
						case 44 : ConnectTypes.AddValue( "ISA" ); break;
						case 45 : ConnectTypes.AddValue( "EISA" ); break;
						case 46 : ConnectTypes.AddValue( "VESA" ); break;
						case 47 : ConnectTypes.AddValue( "PCMCIA" ); break;
						case 48 : ConnectTypes.AddValue( "PCMCIA Type I" ); break;
						case 49 : ConnectTypes.AddValue( "PCMCIA Type II" ); break;
						case 50 : ConnectTypes.AddValue( "PCMCIA Type III" ); break;
						case 51 : ConnectTypes.AddValue( "ZV Port" ); break;
						case 52 : ConnectTypes.AddValue( "CardBus" ); break;
						case 53 : ConnectTypes.AddValue( "USB" ); break;
						case 54 : ConnectTypes.AddValue( "IEEE 1394" ); break;
						case 55 : ConnectTypes.AddValue( "HIPPI" ); break;
						case 56 : ConnectTypes.AddValue( "HSSDC (6 pins)" ); break;
						case 57 : ConnectTypes.AddValue( "GBIC" ); break;
						case 58 : ConnectTypes.AddValue( "DIN" ); break;
						case 59 : ConnectTypes.AddValue( "Mini-DIN" ); break;
						case 60 : ConnectTypes.AddValue( "Micro-DIN" ); break;
						case 61 : ConnectTypes.AddValue( "PS/2" ); break;
						case 62 : ConnectTypes.AddValue( "Infrared" ); break;
						case 63 : ConnectTypes.AddValue( "HP-HIL" ); break;
						case 64 : ConnectTypes.AddValue( "Access.bus" ); break;
						case 65 : ConnectTypes.AddValue( "NuBus" ); break;
						case 66 : ConnectTypes.AddValue( "Centronics" ); break;
						case 67 : ConnectTypes.AddValue( "Mini-Centronics" ); break;
						case 68 : ConnectTypes.AddValue( "Mini-Centronics Type-14" ); break;
						case 69 : ConnectTypes.AddValue( "Mini-Centronics Type-20" ); break;
						case 70 : ConnectTypes.AddValue( "Mini-Centronics Type-26" ); break;
						case 71 : ConnectTypes.AddValue( "Bus Mouse" ); break;
						case 72 : ConnectTypes.AddValue( "ADB" ); break;
						case 73 : ConnectTypes.AddValue( "AGP" ); break;
						case 74 : ConnectTypes.AddValue( "VME Bus" ); break;
						case 75 : ConnectTypes.AddValue( "VME64" ); break;
						case 76 : ConnectTypes.AddValue( "Proprietary" ); break;
						case 77 : ConnectTypes.AddValue( "Proprietary Processor Card Slot" ); break;
						case 78 : ConnectTypes.AddValue( "Proprietary Memory Card Slot" ); break;
						case 79 : ConnectTypes.AddValue( "Proprietary I/O Riser Slot" ); break;
						case 80 : ConnectTypes.AddValue( "PCI-66MHZ" ); break;
						case 81 : ConnectTypes.AddValue( "AGP2X" ); break;
						case 82 : ConnectTypes.AddValue( "AGP4X" ); break;
						case 83 : ConnectTypes.AddValue( "PC-98" ); break;
						case 84 : ConnectTypes.AddValue( "PC-98-Hireso" ); break;
						case 85 : ConnectTypes.AddValue( "PC-H98" ); break;
						case 86 : ConnectTypes.AddValue( "PC-98Note" ); break;
						case 87 : ConnectTypes.AddValue( "PC-98Full" ); break;
						case 88 : ConnectTypes.AddValue( "SSA SCSI" ); break;
						case 89 : ConnectTypes.AddValue( "Circular" ); break;
						case 90 : ConnectTypes.AddValue( "On Board IDE Connector" ); break;
						case 91 : ConnectTypes.AddValue( "On Board Floppy Connector" ); break;
						case 92 : ConnectTypes.AddValue( "9 Pin Dual Inline" ); break;
						case 93 : ConnectTypes.AddValue( "25 Pin Dual Inline" ); break;
						case 94 : ConnectTypes.AddValue( "50 Pin Dual Inline" ); break;
						case 95 : ConnectTypes.AddValue( "68 Pin Dual Inline" ); break;
						case 96 : ConnectTypes.AddValue( "On Board Sound Connector" ); break;
						case 97 : ConnectTypes.AddValue( "Mini-jack" ); break;
						case 98 : ConnectTypes.AddValue( "PCI-X" ); break;
						case 99 : ConnectTypes.AddValue( "Sbus IEEE 1396-1993 32 bit" ); break;
						case 100 : ConnectTypes.AddValue( "Sbus IEEE 1396-1993 64 bit" ); break;
						case 101 : ConnectTypes.AddValue( "MCA" ); break;
						case 102 : ConnectTypes.AddValue( "GIO" ); break;
						case 103 : ConnectTypes.AddValue( "XIO" ); break;
						case 104 : ConnectTypes.AddValue( "HIO" ); break;
						case 105 : ConnectTypes.AddValue( "NGIO" ); break;
						case 106 : ConnectTypes.AddValue( "PMC" ); break;
						case 107 : ConnectTypes.AddValue( "MTRJ" ); break;
						case 108 : ConnectTypes.AddValue( "VF-45" ); break;
						case 109 : ConnectTypes.AddValue( "Future I/O" ); break;
						case 110 : ConnectTypes.AddValue( "SC" ); break;
						case 111 : ConnectTypes.AddValue( "SG" ); break;
						case 112 : ConnectTypes.AddValue( "Electrical" ); break;
						case 113 : ConnectTypes.AddValue( "Optical" ); break;
						case 114 : ConnectTypes.AddValue( "Ribbon" ); break;
						case 115 : ConnectTypes.AddValue( "GLM" ); break;
						case 116 : ConnectTypes.AddValue( "1x9" ); break;
						case 117 : ConnectTypes.AddValue( "Mini SG" ); break;
						case 118 : ConnectTypes.AddValue( "LC" ); break;
						case 119 : ConnectTypes.AddValue( "HSSC" ); break;
						case 120 : ConnectTypes.AddValue( "VHDCI Shielded (68 pins)" ); break;
						case 121 : ConnectTypes.AddValue( "InfiniBand" ); break;
						default : ConnectTypes.AddValue( "Unknown" ); break;
					}
				}

				if ( ConnectTypes.Values != null )
					AddParameter( ConnectTypes );
			}

			// Shared
			if ( Properties.ContainsKey( "Shared" ) )
			{
				// A shared slot is shown as "Yes" and an unshared one as "No", giving exactly one
				// value.
				HardwareParameter Shared = new HardwareParameter( "Shared Slot" );
				if ( Instance.GetBool( "Shared" ) )
				{
					Shared.AddValue( "Yes" );
				}
				else
				{
					Shared.AddValue( "No" );
				}
				AddParameter( Shared );
			}

			// Current Usage
			if ( Properties.ContainsKey( "CurrentUsage" ) )
			{
				HardwareParameter Usage = new HardwareParameter( "Current Usage" );
				// Only codes 3 ("Available") and 4 ("In Use") are named. Every other code, such as
				// 0 or 5, is reported as "Unknown", so the parameter still gets one value.
				switch ( Instance.GetUShort( "CurrentUsage" ) )
				{
					case 3 : Usage.AddValue( "Available" ); break;
					case 4 : Usage.AddValue( "In Use" ); break;
					default : Usage.AddValue( "Unknown" ); break;
				}
				AddParameter( Usage );
			}

			// Maximum Data Width
			if ( Properties.ContainsKey( "MaxDataWidth" ) )
			{
				HardwareParameter Width = new HardwareParameter( "Maximum Data Width" );
				// Codes 0 to 4 map to widths 8 to 128 bits, 5 is unknown and 6 other; there is no
				// default case, so any other code adds the parameter with no value.
				switch ( Instance.GetUShort( "MaxDataWidth" ) )
				{
					case 0 : Width.AddValue( "8 bit" ); break;
					case 1 : Width.AddValue( "16 bit" ); break;
					case 2 : Width.AddValue( "32 bit" ); break;
					case 3 : Width.AddValue( "64 bit" ); break;
					case 4 : Width.AddValue( "128 bit" ); break;
					case 5 : Width.AddValue( "Unknown" ); break;
					case 6 : Width.AddValue( "Other" ); break;
				}
				AddParameter( Width );
			}

			// Power Management
			if ( Properties.ContainsKey( "PMESignal" ) )
			{
				// The PME signal flag is reported under its own label, separate from the hot-plug
				// flag that follows, so a slot can show different answers for the two.
				HardwareParameter PME = new HardwareParameter( "Power Management (PME)" );
				if ( Instance.GetBool( "PMESignal" ) )
				{
					PME.AddValue( "Supported" );
				}
				else
				{
					PME.AddValue( "Not Supported" );
				}
				AddParameter( PME );
			}

			// Hot Plug
			if ( Properties.ContainsKey( "SupportsHotPlug" ) )
			{
				// When SupportsHotPlug is present it always gives one of two labels; when it is
				// missing there is no "Hot Plug" parameter at all, which differs from "Not
				// Supported".
				HardwareParameter HotPlug = new HardwareParameter( "Hot Plug" );
				if ( Instance.GetBool( "SupportsHotPlug" ) )
				{
					HotPlug.AddValue( "Supported" );
				}
				else
				{
					HotPlug.AddValue( "Not Supported" );
				}
				AddParameter( HotPlug );
			}

			// Supported Voltage(s)
			if ( Properties.ContainsKey( "VccMixedVoltageSupport" ) )
			{
				// Like the connector types, all voltage codes of the slot go into this one
				// parameter, one value per array element.
				HardwareParameter Voltage = new HardwareParameter( "Supported Voltage(s)" );
				foreach ( ushort VoltageSupport in Instance.GetUShortArray( "VccMixedVoltageSupport" ) )
				{
					// Codes 1 to 3 are named, and 0 or anything above 3 becomes "Unknown". For
					// example, {2, 3} yields "3.3V" and "5V" as two values of the same parameter.
					switch ( VoltageSupport )
					{
						case 1 : Voltage.AddValue( "Other" ); break;
						case 2 : Voltage.AddValue( "3.3V" ); break;
						case 3 : Voltage.AddValue( "5V" ); break;
						default : Voltage.AddValue( "Unknown" ); break;
					}
				}
				if ( Voltage.Values != null )
					AddParameter( Voltage );
			}
		}
	}
}
