/*
 * Builds a device record for a video controller from a WMI instance, named from the Description
 * property. Up to thirteen parameters follow, one for each optional property present in the
 * instance's property list. Text properties are copied as they are, and code properties are
 * translated through switch tables. Adapter RAM is converted from bytes to whole megabytes, and
 * the driver date is cut to its leading characters.
 */
using System;
using System.Collections;

using ZALVERO.Objects;

namespace ZALVERO.Net 
{
	[Serializable]
	public class HardwareDeviceVideoController : HardwareDevice 
	{
		public HardwareDeviceVideoController( WMIInstance Instance )
		{
			SortedList Properties = Instance.GetProperties();

			// Set device class
			Class = HardwareClass.DEVICE;

			// Set device name
			Name = Instance.GetString( "Description" );


			// Description
			if ( Properties.ContainsKey( "Description" ) )
			{
				// Description is used twice: as the record's Name above and again as a parameter
				// labelled "Name", so it also appears in the parameter list.
				HardwareParameter Description = new HardwareParameter( "Name" );
				Description.AddValue( Instance.GetString( "Description" ) );
				AddParameter( Description );
			}

			// Processor
			if ( Properties.ContainsKey( "VideoProcessor" ) )
			{
				HardwareParameter Processor = new HardwareParameter( "Processor" );
				Processor.AddValue( Instance.GetString( "VideoProcessor" ) );
				AddParameter( Processor );
			}

			// Architecture
			if ( Properties.ContainsKey( "VideoArchitecture" ) )
			{
				HardwareParameter Architecture = new HardwareParameter( "Architecture" );
				// Codes 3 to 12 and 160 are named. Codes 0 to 2 and everything between 13 and 159
				// or above 160 read "Unknown".
				switch ( Instance.GetUShort( "VideoArchitecture" ) )
				{
					case   3 : Architecture.AddValue( "CGA" ); break;
					case   4 : Architecture.AddValue( "EGA" ); break;
					case   5 : Architecture.AddValue( "VGA" ); break;
					case   6 : Architecture.AddValue( "SVGA" ); break;
					case   7 : Architecture.AddValue( "MDA" ); break;
					case   8 : Architecture.AddValue( "HGC" ); break;
					case   9 : Architecture.AddValue( "MCGA" ); break;
					case  10 : Architecture.AddValue( "8514A" ); break;
					case  11 : Architecture.AddValue( "XGA" ); break;
					case  12 : Architecture.AddValue( "Linear Frame Buffer" ); break;
					case 160 : Architecture.AddValue( "PC-98" ); break;
					default  : Architecture.AddValue( "Unknown" ); break;
				}
				AddParameter( Architecture );
			}

			// Compatibility
			if ( Properties.ContainsKey( "AdapterCompatibility" ) )
			{
				HardwareParameter Compatibility = new HardwareParameter( "Compatibility" );
				Compatibility.AddValue( Instance.GetString( "AdapterCompatibility" ) );
				AddParameter( Compatibility );
			}

			// Memory Size
			if ( Properties.ContainsKey( "AdapterRAM" ) )
			{
				HardwareParameter Size = new HardwareParameter( "Memory Size" );
				// The byte count is divided by 1024 twice using integer division, so any fraction
				// is dropped. For example, 134217728 bytes gives "128MB", 1572864 bytes gives
				// "1MB", and anything under 1048576 bytes gives "0MB".
				Size.AddValue( ( Instance.GetUInt( "AdapterRAM" ) / 1024 / 1024 ).ToString() + "MB" );
				AddParameter( Size );
			}

			// Memory Type
			if ( Properties.ContainsKey( "VideoMemoryType" ) )
			{
				HardwareParameter Type = new HardwareParameter( "Memory Type" );
				// Codes 3 to 13 each have a label; any other code becomes "Unknown", so Memory
				// Type always carries one value.
				switch ( Instance.GetUShort( "VideoMemoryType" ) )
				{
					case  3 : Type.AddValue( "VRAM" ); break;
					case  4 : Type.AddValue( "DRAM" ); break;
					case  5 : Type.AddValue( "SRAM" ); break;
					case  6 : Type.AddValue( "WRAM" ); break;
					case  7 : Type.AddValue( "EDO RAM" ); break;
					case  8 : Type.AddValue( "Burst Synchronous DRAM" ); break;
					case  9 : Type.AddValue( "Pipelined Burst SRAM" ); break;
					case 10 : Type.AddValue( "CDRAM" ); break;
					case 11 : Type.AddValue( "3DRAM" ); break;
					case 12 : Type.AddValue( "SDRAM" ); break;
					case 13 : Type.AddValue( "SGRAM" ); break;
					default : Type.AddValue( "Unknown" ); break;
				}
				AddParameter( Type );
			}

			// DAC Type
			if ( Properties.ContainsKey( "AdapterDACType" ) )
			{
				// Reusing the local name Type is legal here because each declaration sits in its
				// own block.
				HardwareParameter Type = new HardwareParameter( "DAC Type" );
				Type.AddValue( Instance.GetString( "AdapterDACType" ) );
				AddParameter( Type );
			}

			// Driver Version
			if ( Properties.ContainsKey( "DriverVersion" ) )
			{
				HardwareParameter Driver = new HardwareParameter( "Driver Version" );
				Driver.AddValue( Instance.GetString( "DriverVersion" ) );
				AddParameter( Driver );
			}

			// Driver Date
			if ( Properties.ContainsKey( "DriverDate" ) )
			{
				HardwareParameter Date = new HardwareParameter( "Driver Date" );
				// Only the first eight characters of the driver date string are kept, and
				// everything after them is dropped.
				Date.AddValue( Instance.GetString( "DriverDate" ).Substring( 0, 8 ) );
				AddParameter( Date );
			}

			// Mode
			if ( Properties.ContainsKey( "VideoModeDescription" ) )
			{
				HardwareParameter Mode = new HardwareParameter( "Video Mode" );
				Mode.AddValue( Instance.GetString( "VideoModeDescription" ) );
				AddParameter( Mode );
			}

			// Minimum Refresh Rate
			if ( Properties.ContainsKey( "MinRefreshRate" ) )
			{
				HardwareParameter Rate = new HardwareParameter( "Minimum Refresh Rate" );
				// Refresh rates are read through GetString rather than a numeric getter and stored
				// as that text, with no unit added.
				Rate.AddValue( Instance.GetString( "MinRefreshRate" ) );
				AddParameter( Rate );
			}

			// Maximum Refresh Rate
			if ( Properties.ContainsKey( "MaxRefreshRate" ) )
			{
				HardwareParameter Rate = new HardwareParameter( "Maximum Refresh Rate" );
				Rate.AddValue( Instance.GetString( "MaxRefreshRate" ) );
				AddParameter( Rate );
			}

			// Current Refresh Rate
			if ( Properties.ContainsKey( "CurrentRefreshRate" ) )
			{
				HardwareParameter Rate = new HardwareParameter( "Current Refresh Rate" );
				Rate.AddValue( Instance.GetString( "CurrentRefreshRate" ) );
				AddParameter( Rate );
			}
		}
	}
}
