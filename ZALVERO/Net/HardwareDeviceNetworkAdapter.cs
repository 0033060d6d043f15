/*
 * Builds a displayable device record for a network adapter from the properties of a WMI instance.
 * The constructor marks the record as an ordinary device and names it from the Description
 * property. For each optional property found in the instance's property list, it then adds one
 * named HardwareParameter holding a single text value. A property missing from the list produces
 * no parameter, so the number of parameters varies from adapter to adapter. Flags and numeric
 * codes are turned into readable text rather than copied.
 */
using System;
using System.Collections;

using ZALVERO.Objects;

namespace ZALVERO.Net 
{
	[Serializable]
	public class HardwareDeviceNetworkAdapter : HardwareDevice 
	{
		public HardwareDeviceNetworkAdapter( WMIInstance Instance ) 
		{
			// The property list is read once and used only to test which properties are present;
			// the values themselves are fetched through the instance's typed getters.
			SortedList Properties = Instance.GetProperties();

			// Assign device class
			Class = HardwareClass.DEVICE;

			// Assign device name
			Name = Instance.GetString( "Description" );

			// Manufacturer
			if ( Properties.ContainsKey( "Manufacturer" ) )
			{
				HardwareParameter Manufacturer = new HardwareParameter( "Manufacturer" );
				Manufacturer.AddValue( Instance.GetString( "Manufacturer" ) );
				AddParameter( Manufacturer );
			}

			// Product
			if ( Properties.ContainsKey( "ProductName" ) )
			{
				HardwareParameter Product = new HardwareParameter( "Product Name" );
				Product.AddValue( Instance.GetString( "ProductName" ) );
				AddParameter( Product );
			}

			// Adapter Type
			if ( Properties.ContainsKey( "AdapterType" ) )
			{
				HardwareParameter Type = new HardwareParameter( "Adapter Type" );
				Type.AddValue( Instance.GetString( "AdapterType" ) );
				AddParameter( Type );
			}

			// MAC
			if ( Properties.ContainsKey( "MACAddress" ) )
			{
				HardwareParameter MAC = new HardwareParameter( "MAC Address" );
				MAC.AddValue( Instance.GetString( "MACAddress" ) );
				AddParameter( MAC );
			}

			// Power Management
			if ( Properties.ContainsKey( "PowerManagementSupported" ) )
			{
				HardwareParameter Power = new HardwareParameter( "Power Management" );
				// The boolean flag becomes one of two fixed labels, so this parameter always
				// carries exactly one value.
				if ( Instance.GetBool( "PowerManagementSupported" ) )
				{
					Power.AddValue( "Supported" );
				}
				else
				{
					Power.AddValue( "Not Supported" );
				}
				AddParameter( Power );
			}

			// Status
			if ( Properties.ContainsKey( "NetConnectionStatus" ) )
			{
				HardwareParameter Status = new HardwareParameter( "Status" );
				// Codes 0 through 10 each have their own label, and any other code (for example
				// 12) falls to "Unknown", so Status always gets exactly one value when the
				// property exists.
				switch ( Instance.GetUShort( "NetConnectionStatus" ) )
				{
					case  0 : Status.AddValue( "Disconnected" ); break;
					case  1 : Status.AddValue( "Connecting" ); break;
					case  2 : Status.AddValue( "Connected" ); break;
					case  3 : Status.AddValue( "Disconnecting" ); break;
					case  4 : Status.AddValue( "Hardware not present" ); break;
					case  5 : Status.AddValue( "Hardware disabled" ); break;
					case  6 : Status.AddValue( "Hardware malfunction" ); break;
					case  7 : Status.AddValue( "Media disconnected" ); break;
					case  8 : Status.AddValue( "Authenticating" ); break;
					case  9 : Status.AddValue( "Authentication succeeded" ); break;
					case 10 : Status.AddValue( "Authentication failed" ); break;
					default: Status.AddValue( "Unknown" ); break;
				}
				AddParameter( Status );
			}
		}
	}
}
