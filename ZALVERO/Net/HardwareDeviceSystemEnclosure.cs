/*
 * Builds a core-class record for a system enclosure from a WMI instance, naming it from the Tag
 * property rather than from Description. Chassis types arrive as an array of codes and are folded
 * into one multi-valued "Chassis" parameter, with one text label per code in array order. The lock
 * flag becomes "Present" or "Absent". Manufacturer, serial number, asset tag and version are
 * copied as text when the property list contains them.
 */
using System;
using System.Collections;

using ZALVERO.Objects;

namespace ZALVERO.Net 
{
	[Serializable]
	public class HardwareDeviceSystemEnclosure : HardwareDevice 
	{
		public HardwareDeviceSystemEnclosure( WMIInstance Instance )
		{
			SortedList Properties = Instance.GetProperties();

			// Assign device class
			Class = HardwareClass.CORE;

			// Assign device name
			Name = Instance.GetString( "Tag" );


			// Assigned only inside the branch below, so no chassis parameter is built when
			// ChassisTypes is missing.
			HardwareParameter Chasses;

			if ( Properties.ContainsKey( "ChassisTypes" ) )
			{
				Chasses = new HardwareParameter( "Chassis" );
				// Each array element adds exactly one value, duplicates included. For example, {3,
				// 10} yields "Desktop" and "Notebook", and a code that repeats adds its label
				// twice.
				foreach ( ushort ChassisType in Instance.GetUShortArray( "ChassisTypes" ) )
				{
					// Only codes 3 to 24 are named; 0 to 2 and anything above 24 produce an
					// "Unknown" entry rather than being dropped.
					switch ( ChassisType )
					{
						case  3 : Chasses.AddValue( "Desktop" ); break;
						case  4 : Chasses.AddValue( "Low Profile Desktop" ); break;
						case  5 : Chasses.AddValue( "Pizza Box" ); break;
						case  6 : Chasses.AddValue( "Mini Tower" ); break;
						case  7 : Chasses.AddValue( "Tower" ); break;
						case  8 : Chasses.AddValue( "Portable" ); break;
						case  9 : Chasses.AddValue( "Laptop" ); break;
						case 10 : Chasses.AddValue( "Notebook" ); break;
						case 11 : Chasses.AddValue( "Hand Held" ); break;
						case 12 : Chasses.AddValue( "Docking Station" ); break;
						case 13 : Chasses.AddValue( "All in One" ); break;
						case 14 : Chasses.AddValue( "Sub Notebook" ); break;
						case 15 : Chasses.AddValue( "Space-Saving" ); break;
						case 16 : Chasses.AddValue( "Lunch Box" ); break;
						case 17 : Chasses.AddValue( "Main System Chassis" ); break;
						case 18 : Chasses.AddValue( "Expansion Chassis" ); break;
						case 19 : Chasses.AddValue( "SubChassis" ); break;
						case 20 : Chasses.AddValue( "Bus Expansion Chassis" ); break;
						case 21 : Chasses.AddValue( "Peripheral Chassis" ); break;
						case 22 : Chasses.AddValue( "Storage Chassis" ); break;
						case 23 : Chasses.AddValue( "Rack Mount Chassis" ); break;
						case 24 : Chasses.AddValue( "Sealed-Case PC" ); break;
						default : Chasses.AddValue( "Unknown" ); break;
					}
				}

				if ( Chasses.Values != null )
					AddParameter( Chasses );
			}


			// Other
			if ( Properties.ContainsKey( "LockPresent" ) )
			{
				HardwareParameter Lock = new HardwareParameter( "Lock" );
				// A present lock reads "Present" and any other reported value reads "Absent", so
				// this parameter never has more than one value.
				if ( Instance.GetBool( "LockPresent" ) )
				{
					Lock.AddValue( "Present" );
				}
				else
				{
					Lock.AddValue( "Absent" );
				}
				AddParameter( Lock );
			}

			if ( Properties.ContainsKey( "Manufacturer" ) )
			{
				HardwareParameter Manufacturer = new HardwareParameter( "Manufacturer" );
				Manufacturer.AddValue( Instance.GetString( "Manufacturer" ) );
				AddParameter( Manufacturer );
			}

			// Serial number, asset tag and version are stored verbatim, with no trimming or
			// translation.
			if ( Properties.ContainsKey( "SerialNumber" ) )
			{
				HardwareParameter Serial = new HardwareParameter( "Serial Number" );
				Serial.AddValue( Instance.GetString( "SerialNumber" ) );
				AddParameter( Serial );
			}

			if ( Properties.ContainsKey( "SMBIOSAssetTag" ) )
			{
				HardwareParameter Asset = new HardwareParameter( "Asset Tag" );
				Asset.AddValue( Instance.GetString( "SMBIOSAssetTag" ) );
				AddParameter( Asset );
			}

			if ( Properties.ContainsKey( "Version" ) )
			{
				HardwareParameter Version = new HardwareParameter( "Version" );
				Version.AddValue( Instance.GetString( "Version" ) );
				AddParameter( Version );
			}
		}
	}
}
