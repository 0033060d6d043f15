/*
 * Builds a device record for a sound device from a WMI instance, following the same pattern as the
 * network adapter: class DEVICE, a name taken from Description, then one single-valued parameter
 * for each optional property in the instance's property list. Only the manufacturer, the product
 * name and power-management support are read. Any property missing from the list is skipped rather
 * than given a placeholder value.
 */
using System;
using System.Collections;

using ZALVERO.Objects;

namespace ZALVERO.Net 
{
	[Serializable]
	public class HardwareDeviceSoundDevice : HardwareDevice
	{
		public HardwareDeviceSoundDevice( WMIInstance Instance )
		{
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

			// Power Management
			if ( Properties.ContainsKey( "PowerManagementSupported" ) )
			{
				HardwareParameter Power = new HardwareParameter( "Power Management" );
				// The flag is rendered as "Supported" or "Not Supported" instead of a raw true or
				// false.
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
		}
	}
}
