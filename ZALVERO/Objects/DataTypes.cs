/*
 * Small serializable wrappers that each hold one raw Value (a count, a bit mask or an enum) and
 * turn it into display text in ToString. Device, NIC, Route and Process hold instances of them and
 * expose the raw Value through a property plus a matching ...String() method, so the stored data
 * stays numeric and all formatting lives here. Most wrappers print an empty string for zero or an
 * unmatched value; DeviceType and NICType print "Unknown" instead.
 */
using System;

namespace ZALVERO.Objects {

	/// <summary>
	/// Elapsed time counted in hundredths of a second, as the divisions by 100, 60, 60 and 24 in
	/// ToString show.
	/// </summary>
	[Serializable]
	public class Time {
		public long Value = 0;

		/// <summary>
		/// Splits Value into hundredths, seconds, minutes, hours and days by repeated remainder and
		/// division. For Value 8640123: hundredths 23, then 86401 seconds gives 1 second, 1440
		/// minutes gives 0 minutes, 24 hours gives 0 hours and 1 day, so the text is "1d
		/// 00:00:01.23".
		/// </summary>
		public override string ToString() {
			// Zero gives an empty string rather than "00:00:00.00".
			if(Value == 0)
				return "";

			long Time = Value;
			long hsec, sec, min, hour, day, Remainder;
			string temp = "", txt = "";
			Remainder = Time % 100;
			Time = Time - Remainder;
			Time = Time / 100;
			sec = Time % 60;
			Time = Time - sec;
			Time = Time / 60;
			min = Time % 60;
			Time = Time - min;
			Time = Time / 60;
			hour = Time % 24;
			Time = Time - hour;
			Time = Time / 24;
			day = Time;
			hsec = Remainder;
			// The day part appears only when non-zero and is not padded, so 3 days 4 hours prints
			// as "3d 04:00:00.00".
			if(day != 0) {
				txt = txt + Convert.ToString(day) + "d ";
			} 
			// Each field is padded by prefixing "0" and keeping the last two characters: 7 becomes
			// "07" and 42 stays "42"; for a non-negative Value every padded field is below 100, so
			// no digit is cut.
			temp = "0" + Convert.ToString(hour);
			txt = txt + temp.Substring(temp.Length - 2) + ":";
			temp = "0" + Convert.ToString(min);
			txt = txt + temp.Substring(temp.Length - 2) + ":";
			temp = "0" + Convert.ToString(sec);
			txt = txt + temp.Substring(temp.Length - 2) + ".";
			temp = "0" + Convert.ToString(hsec);
			txt = txt + temp.Substring(temp.Length - 2);
			return txt;
		}
	}
    
	/// <summary>
	/// Bit set of OSI layers: bit 0x01 is the Physical layer and each higher bit up to 0x40 names
	/// the next layer, with Application last.
	/// </summary>
	[Serializable]
	public class OSILayer {
		public int Value = 0;

		public override string ToString() {
			if(Value == 0)
				return "";
			
			string text = "";
			// Names are appended in layer order, each followed by "; ". For Value 0x0C (bits 0x04
			// and 0x08) the text is "Network; Transport; ", returned as "Network; Transport".
			if((Value & 0x0001) == 0x0001)
				text = text + "Physical; ";
			if((Value & 0x0002) == 0x0002)
				text = text + "Data-Link; ";
			if((Value & 0x0004) == 0x0004)
				text = text + "Network; ";
			if((Value & 0x0008) == 0x0008)
				text = text + "Transport; ";
			if((Value & 0x0010) == 0x0010)
				text = text + "Session; ";
			if((Value & 0x0020) == 0x0020)
				text = text + "Presentation; ";
			if((Value & 0x0040) == 0x0040)
				text = text + "Application; ";
			// Strips the final "; " separator; a value with only bits above 0x40 has none.
			if(text == "")
				return "";
			return text.Substring(0, text.Length-2);
		}
	}

	/// <summary>
	/// Maps a DeviceTypeEnum value to the name shown for a device.
	/// </summary>
	[Serializable]
	public class DeviceType {
		/// <summary>
		/// A new instance starts at NORESPONSE, which has no case below and so prints as "Unknown".
		/// </summary>
		public DeviceTypeEnum Value = DeviceTypeEnum.NORESPONSE;
		
		public override string ToString() {
			switch(Value) {
				case DeviceTypeEnum.WIN95: return "Windows 95";
				case DeviceTypeEnum.WIN98: return "Windows 98";
				case DeviceTypeEnum.WINME: return "Windows ME";
				case DeviceTypeEnum.WINNT: return "Windows NT";
				case DeviceTypeEnum.WIN2K: return "Windows 2000";
				case DeviceTypeEnum.WINXP: return "Windows XP";

				case DeviceTypeEnum.NETWARE: return "Netware";
				case DeviceTypeEnum.LINUX: return "Linux";
				case DeviceTypeEnum.BSD: return "BSD";
				case DeviceTypeEnum.SOLARIS: return "Solaris";
				case DeviceTypeEnum.HPUX: return "HP-UX";
				case DeviceTypeEnum.AIX: return "AIX";
				case DeviceTypeEnum.IRIX: return "Irix";
				case DeviceTypeEnum.ULTRIX: return "Ultrix";
				case DeviceTypeEnum.TRU64: return "Tru64";
				case DeviceTypeEnum.OPENVMS: return "OpenVMS";
				case DeviceTypeEnum.OSX: return "MacOS X";
				
				case DeviceTypeEnum.ROUTER: return "Router";
				case DeviceTypeEnum.SWITCH: return "Switch";
				case DeviceTypeEnum.HUB: return "Hub";
				case DeviceTypeEnum.PRINTER: return "Printer";
				case DeviceTypeEnum.THINCLIENT: return "Thin Client";

				case DeviceTypeEnum.ATTUNIX: return "AT&T UNIX";
				case DeviceTypeEnum.DGUX: return "DG/UX";
				case DeviceTypeEnum.MVS: return "MVS";
				case DeviceTypeEnum.OS400: return "OS/400";
				case DeviceTypeEnum.MACHKernel: return "MACH";
				case DeviceTypeEnum.Inferno: return "Inferno";
				case DeviceTypeEnum.QNX: return "QNX";
				case DeviceTypeEnum.GNUHurd: return "GNU Hurd";
				case DeviceTypeEnum.EPOC: return "EPOC";
				case DeviceTypeEnum.IxWorks: return "IxWorks";
				case DeviceTypeEnum.VxWorks: return "VxWorks";
				case DeviceTypeEnum.MiNT: return "MiNT";
				case DeviceTypeEnum.BeOS: return "BeOS";
				case DeviceTypeEnum.HPMPE: return "HP MPE";
				case DeviceTypeEnum.NextStep: return "Next Step";
				case DeviceTypeEnum.PalmPilot: return "Palm Pilot";
				case DeviceTypeEnum.Rhapsody: return "Rhapsody";
				case DeviceTypeEnum.OS2: return "OS/2";
				case DeviceTypeEnum.JavaVM: return "Java VM";
				case DeviceTypeEnum.MSDOS: return "MS-DOS";
				case DeviceTypeEnum.WIN3x: return "Windows 3.x";
				case DeviceTypeEnum.SunOS: return "SunOS";
				case DeviceTypeEnum.U6000: return "U6000";
				case DeviceTypeEnum.ASERIES: return "ASERIES";
				case DeviceTypeEnum.Lynx: return "Lynx";
				case DeviceTypeEnum.XENIX: return "XENIX";
				case DeviceTypeEnum.VMESA: return "VMESA";
				case DeviceTypeEnum.InteractiveUNIX: return "Interactive UNIX";
				case DeviceTypeEnum.TandemNSK: return "Tandem NSK";
				case DeviceTypeEnum.TandemNT: return "Tandem NT";
				case DeviceTypeEnum.BS2000: return "BS2000";
				case DeviceTypeEnum.OSF: return "OSF";
				case DeviceTypeEnum.DCOS: return "DCOS";
				case DeviceTypeEnum.ReliantUNIX: return "Reliant UNIX";
				case DeviceTypeEnum.SCOUnixWare: return "SCO UnixWare";
				case DeviceTypeEnum.SCOOpenServer: return "SCO OpenServer";
				case DeviceTypeEnum.Sequent: return "Sequent";
				case DeviceTypeEnum.WINCE: return "Windows CE";
				case DeviceTypeEnum.NCR3000: return "NCR3000";
				case DeviceTypeEnum.WINNTServer: return "Windows NT Server";
				case DeviceTypeEnum.WIN2KServer: return "Windows 2000 Server";
				case DeviceTypeEnum.WINXPServer: return "Windows 2003 Server";
				case DeviceTypeEnum.APPLE: return "MacOS";
				case DeviceTypeEnum.IPPHONE: return "IP Phone";
				case DeviceTypeEnum.BRIDGE: return "Bridge";
				case DeviceTypeEnum.GENERICSNMP: return "SNMP Compatible";
				case DeviceTypeEnum.DIGITAL: return "Digital Unix";
				case DeviceTypeEnum.SPACER: return "O";
				// UNKNOWN also has no case, so it prints the same text as NORESPONSE; Device
				// compares the enum value, not this text, to tell them apart.
				default: return "Unknown";
			}
		}
	}
	
	/// <summary>
	/// A bit rate printed in decimal steps of 1000, keeping only the integer part.
	/// </summary>
	[Serializable]
	public class BitSpeed {
		public long Value = 0;

		public override string ToString() {
			if(Value == 0)
				return "";
			
			int KBPower = 0;
			long KBValue = Value;
			// Divides by 1000 while the value exceeds 1000, counting the steps; integer division
			// drops the fraction. 1544000 gives 1544 then 1, two steps, so "1mbit"; exactly 1000
			// is not above 1000 and stays "1000bit".
			while(KBValue > 1000) {
				KBValue /= 1000;
				KBPower++;
			}
			string text = KBValue.ToString();
			switch(KBPower) {
				case 0: text += "bit"; break;
				case 1: text += "kbit"; break;
				case 2: text += "mbit"; break;
				case 3: text += "gbit"; break;
				// Four or more steps all use "tbit", so a value of 10^15 ends at 1000 after four
				// steps and prints "1000tbit".
				default: text += "tbit"; break;
			}
			return text;
		}
	}

	/// <summary>
	/// Names the routing protocol from RouteProtocolEnum; Value starts at the enum's zero value,
	/// and any value without a case prints as an empty string.
	/// </summary>
	[Serializable]
	public class RouteProtocol {
		public RouteProtocolEnum Value = 0;

		public override string ToString() {
			switch(Value) {
				case RouteProtocolEnum.Other: return "Other";
				case RouteProtocolEnum.Local: return "Local";
				case RouteProtocolEnum.Mgmt: return "Mgmt";
				case RouteProtocolEnum.ICMP: return "ICMP";
				case RouteProtocolEnum.EGP: return "EGP";
				case RouteProtocolEnum.GGP: return "GGP";
				case RouteProtocolEnum.HELLO: return "HELLO";
				case RouteProtocolEnum.RIP: return "RIP";
				case RouteProtocolEnum.IS_IS: return "IS-IS";
				case RouteProtocolEnum.ES_IS: return "ES-IS";
				case RouteProtocolEnum.Cisco_IGRP: return "Cisco IGRP";
				case RouteProtocolEnum.BBNSPFIGP: return "BBNSPFIGP";
				case RouteProtocolEnum.OSPF: return "OSPF";
				case RouteProtocolEnum.BGP: return "BGP";
				default: return "";
			}
		}
	}

	/// <summary>
	/// Names a route's type; like RouteProtocol, it starts at the enum's zero value and prints an
	/// empty string for any value without a case.
	/// </summary>
	[Serializable]
	public class RouteType {
		public RouteTypeEnum Value = 0;

		public override string ToString() {
			switch(Value) {
				case RouteTypeEnum.Other: return "Other";
				case RouteTypeEnum.Invalid: return "Invalid";
				case RouteTypeEnum.Direct: return "Direct";
				case RouteTypeEnum.Indirect: return "Indirect";
				default: return "";
			}
		}
	}

	/// <summary>
	/// Names an interface type from NICTypeEnum; unlike the status and route wrappers, an unmatched
	/// value prints "Unknown".
	/// </summary>
	[Serializable]
	public class NICType {
		public NICTypeEnum Value = 0;

		public override string ToString() {
			switch(Value) {
				case NICTypeEnum.Other: return "Other";
				case NICTypeEnum.Regular1822: return "Regular 1822";
				case NICTypeEnum.HDH_1822: return "HDH 1822";
				case NICTypeEnum.DDN_X25: return "DDN X25";
				case NICTypeEnum.RFC877_X25: return "RFC877 X25";
				case NICTypeEnum.Ethernet: return "Ethernet";
				case NICTypeEnum.ISO88023_CSMACD: return "ISO88023 CSMACD";
				case NICTypeEnum.TokenBus: return "Token Bus";
				case NICTypeEnum.TokenRing: return "Token Ring";
				case NICTypeEnum.ISO88026_MAN: return "ISO88026 MAN";
				case NICTypeEnum.StarLAN: return "Star LAN";
				case NICTypeEnum.Proteon10mbit: return "Proteon 10mbit";
				case NICTypeEnum.Proteon80mbit: return "Proteon 80mbit";
				case NICTypeEnum.Hyperchannel: return "Hyperchannel";
				case NICTypeEnum.FDDI: return "FDDI";
				case NICTypeEnum.LAPB: return "LAPB";
				case NICTypeEnum.SDLC: return "SDLC";
				case NICTypeEnum.DS1: return "DS1";
				case NICTypeEnum.E1: return "E1";
				case NICTypeEnum.BasicISDN: return "Basic ISDN";
				case NICTypeEnum.PrimaryISDN: return "Primary ISDN";
				case NICTypeEnum.SerialPPP: return "Serial PPP";
				case NICTypeEnum.PPP: return "PPP";
				case NICTypeEnum.Loopback: return "Loopback";
				case NICTypeEnum.EON: return "EON";
				case NICTypeEnum.Ethernet3mbit: return "Ethernet 3mbit";
				case NICTypeEnum.NSIP: return "NSIP";
				case NICTypeEnum.SLIP: return "SLIP";
				case NICTypeEnum.Ultra: return "Ultra";
				case NICTypeEnum.DS3: return "DS3";
				case NICTypeEnum.SIP: return "SIP";
				case NICTypeEnum.FrameRelay: return "Frame Relay";
				default: return "Unknown";
			}
		}
	}
    
	/// <summary>
	/// Names an interface status as Up, Down or Testing; NIC keeps one instance each for its admin
	/// and operational status, and other values print as an empty string.
	/// </summary>
	[Serializable]
	public class NICStatus {
		public NICStatusEnum Value = 0;

		public override string ToString() {
			switch(Value) {
				case NICStatusEnum.UP: return "Up";
				case NICStatusEnum.DOWN: return "Down";
				case NICStatusEnum.TESTING: return "Testing";
				default: return "";
			}
		}
	}
}
