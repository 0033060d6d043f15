using System;
using System.Collections;
using System.ComponentModel;
using System.Net.Sockets;
using ZALVERO.Objects;

namespace ZALVERO.Net
{
	/// <summary>
	/// This class is the main gateway into all scanning functionalities.  
	/// It is usually instantiated with an ZALVERO.Objects.Device object as an argument.
	/// </summary>
	public class Scanner {
		private Device dev;				//The device associated with this scanner object
		private IPAddress addr;			//The working IP address for this device
		private SNMP snmp = null;
		private WMI wmi = null;		
	
		public Scanner(Device dev) {
			this.dev = dev;
			this.addr = null;
		}

		/// <summary>
		/// Returns true if this scanner object is "connected" to the device
		/// </summary>
		/// <returns></returns>
		public bool IsConnected() {
			// Unlike IsAvailable, an ICMP-reachable address alone does not count here.
			return snmp != null || wmi != null;
		}

		/// <summary>
		/// True if the scanner object can access the object (either directly or via WMI, SNMP)
		/// </summary>
		/// <returns></returns>
		public bool IsAvailable() {
			return snmp != null || wmi != null || addr != null;
		}

		/// <summary>
		/// Closes any active connections
		/// </summary>
		public void Disconnect() {
			if (snmp != null) snmp.Disconnect();
			snmp = null;
			wmi = null;
		}

		/// <summary>
		/// Checks to see if there is a direct connection to the device via any networking interfaces.
		/// Useful with discovery.
		/// </summary>
		/// <returns></returns>
		public bool CheckConnectivity() {
			//checkConnectivity() is composed of three parts
			//  Part 1 is ICMP-based and checks all IP addresses associated with all network interfaces
			//  Part 2 checks SNMP connectivity on the first IP address; returns true if the device is on
			//  Part 3 checks WMI connectivity on the first IP address, returns true if device is on

			byte ttl = 0xFF;
			byte code = 0x00;
			byte tos = 0x00;
			byte flags = 0x00;
			ICMPType dest = ICMPType.EchoRequest;
			ICMPPacket response;
			// Cleared on each call, so a device that stopped answering loses its working address.
			this.addr = null;

			//For each host, if it is not the loopback address, check it for connectivity
			foreach (NIC nic in this.dev.NICs) {
				if (nic.Type != NICTypeEnum.Loopback) {
					foreach (Host host in nic.Hosts) {
						response = ICMP.SendRequest(host.Address, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags);
						if (response != null && response.GetType() == ICMPType.EchoReply) {
							this.addr = host.Address;
							break;
						}
					}
				}
			}

			if (this.addr != null) this.dev.LastAccessedIP = this.addr;
			// Without an echo reply, SNMP and WMI are tried on the first non-loopback address
			// (every address lies in 0.0.0.0).
			IPAddress target = this.addr != null ? this.addr : this.dev.GetAddressIn(new IPAddress(0));

			//Check to see if SNMP is available on the device and get the working SNMP agent.
			try {
				// Any exception from construction or the probe read marks SNMP as unavailable.
				snmp = new SNMP(target, ZALVERO.Objects.Options.SNMPStrings, ZALVERO.Objects.Options.SNMPAttempts, ZALVERO.Objects.Options.SNMPTimeout);
				snmp.GetAsciiString("mgmt.mib-2.system.sysObjectID.0");
				// Reaching this line means the sysObjectID read did not throw, which is what
				// counts as SNMP support.
				if (snmp != null) this.dev.SupportsSNMP = true;
			}catch(Exception){
				snmp = null;
			}

			//Check to see if WMI is available on the device and get the working WMI agent.
			try {
				wmi = new WMI(target, ZALVERO.Objects.Options.WMIUsername, ZALVERO.Objects.Options.WMIPassword, ZALVERO.Objects.Options.WMIDomain, ZALVERO.Objects.Options.WMITimeout, ZALVERO.Objects.Options.WMIAttempts);
				// The Win32_OperatingSystem query serves as the probe. Any exception leaves wmi
				// null and SupportsWMI unchanged.
				wmi.GetInstancesOf("Win32_OperatingSystem");
				if (wmi != null) {
					this.dev.SupportsWMI = true;
					this.dev.wmi = wmi;
				}
			}catch(Exception){
				wmi = null;
			}

			// Any single path is enough: an ICMP echo reply, a working SNMP agent, or a working
			// WMI connection. The address SNMP or WMI answered on then becomes the working one.
			if (addr == null && (snmp != null || wmi != null)) addr = target;
			if (addr != null || snmp != null	|| wmi != null) return true;
			return false;
		}

		/// <summary>
		/// The order matters. The fingerprint runs first, RefreshGeneral may then overwrite the
		/// description, and RefreshNICs reads the ActualType that RefreshGeneral has just set.
		/// Every step runs even when an earlier one reports no change.
		/// </summary>
		public bool RefreshAll() {
			bool updated = false;
			updated |= RefreshFingerPrint();
			updated |= RefreshGeneral();
			updated |= RefreshNICs();
			updated |= RefreshHardware();
			updated |= RefreshSoftware();
			updated |= RefreshProcesses();
			updated |= RefreshServices();
			return updated;
		}

		/// <summary>
		/// FingerPrint returns the type of device on the network given how the device responds
		/// to certain ICMP messages.  This code is based off Nmaps OS fingerprinting algorithm(s)
		/// but is not solely limited to OS information.
		/// </summary>	
		public bool RefreshFingerPrint() {

            // This uses the address found by CheckConnectivity, so CheckConnectivity must run
            // first. Otherwise every probe goes to a null address.
            IPAddress addr = this.addr;
            DeviceTypeEnum devType = DeviceTypeEnum.UNKNOWN;
			byte ttl = 0xFF;
			byte code = 0x00;
			byte tos = 0x00;
			byte flags = 0x00;
			ICMPType dest = ICMPType.EchoRequest;

			//Try the mask and broadcast requests 
			IPAddress mask = ICMP.SendMaskRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, ref ttl, ref code, ref tos, ref flags);
			// The mask is written to the first host of the first NIC, so this assumes dev.NICs and
			// its first host list are not empty.
			if (mask != null) {dev.NICs[0].Hosts[0].Mask = mask;}

			//Classify the device by the ttl returned from an echo request
			ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags);
			// The echo call writes back into ttl by ref, and the device is classed by its range:
			// up to 32, 33 to 64, 65 to 128, and above 128. Each branch then sends more probes and
			// reads the fields written back.
			if (ttl <= 32) {
                devType = DeviceTypeEnum.WIN95;
			}else if(ttl <= 64){
				dest = ICMPType.InformationRequest;
				if (ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags) != null) {
					devType = DeviceTypeEnum.TRU64;
				} else {
					//Send an echo request with the code set to 1 and check whether it is returned
					code = 1;
					dest = ICMPType.EchoRequest;
					if (ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags) != null) { 
						if (code != 0) { devType = DeviceTypeEnum.BSD; }else{ devType = DeviceTypeEnum.LINUX; }
					}
				}
			} else if(ttl <= 128) {
				dest = ICMPType.AddressMaskRequest;
				if (ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags) != null) {
					devType = DeviceTypeEnum.WIN98;
				} else {
					dest = ICMPType.TimestampRequest;
					if(ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags) != null) {
						// tos is preset to 0x04 so that a nonzero value after the reply can be
						// tested.
						tos = 0x04;
						dest = ICMPType.EchoRequest;
						if(ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags) != null) {
							if (tos != 0) { devType = DeviceTypeEnum.ROUTER; } else { devType = DeviceTypeEnum.WIN2K; }
						}
					} else {
						devType = DeviceTypeEnum.WINNT;
					}
				}
			} else {
				// tos is preset to 0xE0. Whether it is still nonzero after the reply picks which
				// subtree is checked.
				tos = 0xE0;
				dest = ICMPType.EchoRequest;
				if (ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags) != null) {
					if(tos != 0) {
						dest = ICMPType.AddressMaskRequest;
						if(ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags) != null) {
							devType = DeviceTypeEnum.ROUTER;
						}
					} else {
						dest = ICMPType.AddressMaskRequest;
						if(ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags) != null) {
							// flags is preset to 0xE0, and a nonzero value after the timestamp
							// reply picks Solaris over OpenVMS.
							flags = 0xE0;
							dest = ICMPType.TimestampRequest;
							if(ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags) != null) {
								if (flags != 0) {
									devType = DeviceTypeEnum.SOLARIS;
								} else {
									devType = DeviceTypeEnum.OPENVMS;
								}
							} else {
								devType = DeviceTypeEnum.HPUX;
							}
						} else {
							dest = ICMPType.InformationRequest;
							if(ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags) != null) {
								devType = DeviceTypeEnum.AIX;
							} else {
								code = 1;
								dest = ICMPType.InformationRequest;
								if (ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags) != null) {
									if (code != 0) { devType = DeviceTypeEnum.BSD; }
								}
							}
						}
					}
				}
			}

			// Returns false when the classification is unchanged, which includes staying UNKNOWN
			// when no branch matched. An empty description is filled from the new fingerprint.
			bool changed = this.dev.FingerPrint != devType;
			this.dev.FingerPrint = devType;
			if (this.dev.Description == "") this.dev.Description = this.dev.FingerPrintString();
			return changed;
		}
		
		/// <summary>
		/// Sometimes we need to know the layer 3 network topology.
		/// This yields a list of addresses a packet transverses to
		/// get to the end destination.
		/// </summary>
		public ArrayList TraceRoute () {
			IPAddress addr = this.addr;
			ArrayList hops = new ArrayList();
			Byte code, tos, flags;
			byte ttl;
			ICMPType dest = ICMPType.EchoRequest;
			ICMPPacket response;

			// A byte counter from 1 upward ends the loop when it wraps from 255 to 0, so at most
			// 255 hops are probed even if replies keep arriving.
			for(byte i = 1; i > 0; i++) {
				code = 0;
				tos = 0;
				flags = 0;
				//Send a packet; if the TTL is exceeded proceed; otherwise the destination has been reached
				ttl = i;
				response = null;
				try { 
					// Here ttl takes the first ref slot, ahead of code, tos and flags, and sets
					// the hop limit for this probe.
					response = ICMP.SendRequest(addr, ZALVERO.Objects.Options.ICMPTimeout, ZALVERO.Objects.Options.ICMPAttempts, dest, ref ttl, ref code, ref tos, ref flags);
				} catch {}
				// Only a time-exceeded reply counts as a hop. A null reply, any other reply type,
				// or a swallowed exception ends the trace, so the destination itself is never
				// added.
				if (response != null && response.GetType() == ICMPType.IPTimeExceeded) {
					hops.Add(response.GetSource());
				} else {
					break;
				}
			}
			return hops;
		}

		public bool RefreshGeneral() {
			bool updated = false;

			// WMI takes priority over SNMP for general data. RefreshNICs uses the opposite order.
			if (wmi != null) {
				updated |= RefreshGeneralViaWmi();
			} else if (snmp != null) {
				updated |= RefreshGeneralViaSnmp();
			}

			return updated;
		}

		/// <summary>
		/// This method uses SNMP calls to the device to determine general 
		/// system information.  It is typically used when a portion of the 
		/// SNMP tree is unknown; during the discovery phase, or when WMI is
		/// not available.
		/// </summary>
		private bool RefreshGeneralViaSnmp() {
			bool updated = false;

			string description;
			try {
				// Each field is read in its own try block, so a failed read leaves that field as
				// it was and does not stop the others.
				description = snmp.GetString("mgmt.mib-2.system.sysDescr.0");
				if (description != dev.Description) updated = true;
				dev.Description = description;
			}catch{}

			long upTime;
			try {
				// sysUpTime is counted in hundredths of a second. For example, 360000 becomes 3600
				// seconds.
				upTime = (snmp.GetLong("mgmt.mib-2.system.sysUpTime.0") / 100);
				if (upTime != dev.UpTime) updated = true;
				dev.UpTime = upTime;
			} catch {}

			string contact;
			try {
				contact = snmp.GetAsciiString("mgmt.mib-2.system.sysContact.0");
				if (contact != dev.Contact) updated = true;
				dev.Contact = contact;
			} catch {}

			string name;
			try {
				name = snmp.GetAsciiString("mgmt.mib-2.system.sysName.0");
				if (name != dev.Name) updated = true;
				dev.Name = name;
			} catch {}

			string location;
			try {
				location = snmp.GetAsciiString("mgmt.mib-2.system.sysLocation.0");
				if (location != dev.Location) updated = true;
				dev.Location = location;
			} catch {}

			int services;
			try {
				services = snmp.GetInt("mgmt.mib-2.system.sysServices.0");
				if (services != dev.Layers) updated = true;
				dev.Layers = services;
			} catch {}

			bool forwarder;
			try {
				forwarder = snmp.GetBool("mgmt.mib-2.ip.ipForwarding.0");
				if (forwarder != dev.Forwarder) updated = true;
				dev.Forwarder = forwarder;
			}catch{}

			//Now determine the device type
			DeviceTypeEnum newDevType = DeviceTypeEnum.UNKNOWN;
			// If the description read failed, classification runs on the description already
			// stored on the device.
			string descStr = dev.Description.ToUpper();
			if (descStr.IndexOf("WINDOWS") != -1) {

				//This is a really hackish way to determine whether the Microsoft OS is a workstation or a server
				string sysObject = snmp.GetAsciiString("mgmt.mib-2.system.sysObjectID.0");
				// Substring(1) drops the leading dot of the OID before it is looked up.
				string snmpInfo = snmp.GetPathName(sysObject.Substring(1));	//This will take the sysObject string and turn it to something like ".root.dod.internet.private.interprise.system.workstation" chop off the first .
				// Keeps only the last path segment, for example "workstation" from
				// ".root....system.workstation". Any other segment is taken as a server.
				snmpInfo = snmpInfo.Substring(snmpInfo.LastIndexOf(".") + 1);
				
				// These are substring tests on the whole description and are tried in order, so
				// the first version string found wins. "CE", "98" and "95" are checked only when
				// no version number matched.
				if (descStr.IndexOf("5.0") != -1) {
					if (snmpInfo == "workstation") { newDevType = DeviceTypeEnum.WIN2K;	} else { newDevType = DeviceTypeEnum.WIN2KServer; }
				} else if (descStr.IndexOf("5.1") != -1 || descStr.IndexOf("5.2") != -1) {
					if (snmpInfo == "workstation") { newDevType = DeviceTypeEnum.WINXP;	} else { newDevType = DeviceTypeEnum.WINXPServer; }
				} else if (descStr.IndexOf("4.0") != -1) {
					if (snmpInfo == "workstation") { newDevType = DeviceTypeEnum.WINNT; }  else { newDevType = DeviceTypeEnum.WINNTServer; }
				} else if (descStr.IndexOf("CE") != -1) {
					newDevType = DeviceTypeEnum.WINCE;
				} else if (descStr.IndexOf("98") != -1) {
					newDevType = DeviceTypeEnum.WIN98;
				} else if (descStr.IndexOf("95") != -1) {
					newDevType = DeviceTypeEnum.WIN95;
				}

			} else if (descStr.IndexOf("HUB") != -1 || descStr.IndexOf("HPJ2603A") != -1) {
				newDevType = DeviceTypeEnum.HUB;
			} else if (descStr.IndexOf("AIX") != -1) {
				newDevType = DeviceTypeEnum.AIX;
			} else if (descStr.IndexOf("BSD") != -1) {
				newDevType = DeviceTypeEnum.BSD;
			} else if (descStr.IndexOf("HP-UX") != -1) {
				newDevType = DeviceTypeEnum.HPUX;
			} else if (descStr.IndexOf("VMS") != -1) {
				newDevType = DeviceTypeEnum.OPENVMS;
			} else if (descStr.IndexOf("TRU64") != -1) {
				newDevType = DeviceTypeEnum.TRU64;
			} else if (descStr.IndexOf("SWITCH") != -1) {
				newDevType = DeviceTypeEnum.SWITCH;
			} else if (descStr.IndexOf("CISCO") != -1 || descStr.IndexOf("ROUTE") != -1) {
				newDevType = DeviceTypeEnum.ROUTER;
			} else if (descStr.IndexOf("BASE STATION") != -1) {
				newDevType = DeviceTypeEnum.BRIDGE;
			} else if (descStr.IndexOf("BROTHER") != -1) {
				newDevType = DeviceTypeEnum.PRINTER;
			} else if (descStr.IndexOf("LINUX") != -1) {
				newDevType = DeviceTypeEnum.LINUX;
			} else if (descStr.IndexOf("XEROX") != -1) {
				newDevType = DeviceTypeEnum.PRINTER;
			} else if (descStr.IndexOf("DARWIN") != -1) {
				newDevType = DeviceTypeEnum.OSX;
			} else if (descStr.IndexOf("MACINTOSH") != -1) {
				newDevType = DeviceTypeEnum.APPLE;
			} else if (descStr.IndexOf("DIGITAL") != -1 || descStr.IndexOf("DEC") != -1) {
				newDevType = DeviceTypeEnum.DIGITAL;
			} else if (descStr.IndexOf("LANTRONIX") != -1 || (descStr.IndexOf("XPL") != -1 && descStr.IndexOf("EXPLORA") != -1) || (descStr.IndexOf("MCX") != -1 || descStr.IndexOf("NCD") != -1)) {
				newDevType = DeviceTypeEnum.THINCLIENT;
			} else if (descStr.IndexOf("SOLARIS") != -1) {
				newDevType = DeviceTypeEnum.SOLARIS;
			} else if (descStr.IndexOf("JAVA") != -1) {
				newDevType = DeviceTypeEnum.JavaVM;
			} else if (descStr.IndexOf("SUN") != -1) {
				newDevType = DeviceTypeEnum.SunOS;
			} else if (descStr.IndexOf("JETDIRECT") != -1 || descStr.IndexOf("SUPERSCRIPT") != -1 || descStr.IndexOf("LEXMARK") != -1 || descStr.IndexOf("CANON") != -1 || descStr.IndexOf("EPSON") != -1) {
				newDevType = DeviceTypeEnum.PRINTER;
			} else if (descStr.IndexOf("PRINT") != -1 || descStr.IndexOf("COPIER") != -1) {
				newDevType = DeviceTypeEnum.PRINTER;
			} else if (descStr.IndexOf("VXWORKS") != -1) {
				newDevType = DeviceTypeEnum.VxWorks;
			} else if (descStr.IndexOf("SUPERSTACK") != -1) {
				newDevType = DeviceTypeEnum.SWITCH;
			} else if (descStr.IndexOf("IRIX") != -1) {
				newDevType = DeviceTypeEnum.IRIX;
			} else if (descStr.IndexOf("MPE") != -1) {
				newDevType = DeviceTypeEnum.HPMPE;
			} else if (descStr.IndexOf("IP TELEPHONE") != -1) {
				newDevType = DeviceTypeEnum.IPPHONE;
			} else if (descStr.IndexOf("POWERCONNECT") != -1) {
				newDevType = DeviceTypeEnum.SWITCH;	//Its actually a Dell ONLY with Broadcom OEm parts
			} else if (descStr.IndexOf("GATOR") != -1) {
				newDevType = DeviceTypeEnum.BRIDGE;
			} else {
				// This is the fallback for a description that matches no keyword. The forwarding
				// check below can still change it.
				newDevType = DeviceTypeEnum.GENERICSNMP;
			}
			// A device that forwards IP packets and has no more specific type is classed as a
			// router.
			if (dev.Forwarder) { if (newDevType == DeviceTypeEnum.GENERICSNMP || newDevType == DeviceTypeEnum.UNKNOWN) newDevType = DeviceTypeEnum.ROUTER; };
			
			//if changed, flag for update
			if (newDevType != dev.ActualType) updated = true;

			//Set the actual type
			dev.ActualType = newDevType;

			return updated;
		}

		private bool RefreshGeneralViaWmi() {
			bool updated = false;
			WMIInstance[] os = this.wmi.GetInstancesOf("Win32_OperatingSystem");
			// Only the first Win32_OperatingSystem instance is read, so this assumes the query
			// returns at least one.
			System.Collections.SortedList instance = os[0].GetProperties();

			// The OSType cast acts as a probe. If it fails, WMI is dropped for every later refresh
			// on this scanner and the caller falls back to nothing, not SNMP.
			try {
				ushort OSType = (ushort)instance["OSType"];
			} catch {
				this.wmi = null;
				return false;
			}
			ZALVERO.Objects.DeviceTypeEnum newDevType = ZALVERO.Objects.DeviceTypeEnum.UNKNOWN;
			// OSType values not listed here leave the type as UNKNOWN.
			switch((ushort)instance["OSType"]) {
				case 2:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.APPLE;
					break;
				case 5:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.WINNT;
					break;
				case 6:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.TRU64;
					break;
				case 7:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.OPENVMS;
					break;
				case 8:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.HPUX;
					break;
				case 9:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.AIX;
					break;
				case 3:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.ATTUNIX;
					break;
				case 4:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.DGUX;
					break;
				case 10:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.MVS;
					break;
				case 11:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.OS400;
					break;
				case 46:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.MACHKernel;
					break;
				case 47:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.Inferno;
					break;
				case 48:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.QNX;
					break;
				case 44:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.GNUHurd;
					break;
				case 49:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.EPOC;
					break;
				case 50:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.IxWorks;
					break;
				case 51:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.VxWorks;
					break;
				case 52:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.MiNT;
					break;
				case 53:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.BeOS;
					break;
				case 54:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.HPMPE;
					break;
				case 55:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.NextStep;
					break;
				case 56:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.PalmPilot;
					break;
				case 57:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.Rhapsody;
					break;
				case 12:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.OS2;
					break;
				case 13:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.JavaVM;
					break;
				case 14:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.MSDOS;
					break;
				case 15:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.WIN3x;
					break;
				case 30:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.SunOS;
					break;
				case 31:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.U6000;
					break;
				case 32:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.IRIX;
					break;
				case 37:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.Lynx;
					break;
				case 38:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.XENIX;
					break;
				case 39:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.VMESA;
					break;
				case 40:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.InteractiveUNIX;
					break;
				case 33:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.TandemNSK;
					break;
				case 34:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.TandemNT;
					break;
				case 35:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.BS2000;
					break;
				case 22:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.OSF;
					break;
				case 23:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.DCOS;
					break;
				case 24:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.ReliantUNIX;
					break;
				case 25:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.SCOUnixWare;
					break;
				case 26:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.SCOOpenServer;
					break;
				case 27:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.Sequent;
					break;
				case 28:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.IRIX;
					break;
				case 19:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.WINCE;
					break;
				case 20:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.NCR3000;
					break;
				case 16:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.WIN95;
					break;
				case 17:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.WIN98;
					break;
				case 18:
					// Caption substrings decide the Windows flavour. "XP" is tested first, and
					// "2000" is tested before "2003" and before the generic "Server" test.
					if(((string)instance["Caption"]).IndexOf("XP") != -1) {
						newDevType = DeviceTypeEnum.WINXP;
					} else if (((string)instance["Caption"]).IndexOf("2000") != -1) {
						if (((string)instance["Caption"]).IndexOf("Server") != -1) {
							newDevType = DeviceTypeEnum.WIN2KServer;
						} else {
							newDevType = DeviceTypeEnum.WIN2K;
						}
					} else if (((string)instance["Caption"]).IndexOf("2003") != -1) {
						newDevType = DeviceTypeEnum.WINXPServer;
					} else if (((string)instance["Caption"]).IndexOf("Server") != -1) {
						newDevType = DeviceTypeEnum.WINNTServer;
					} else {
						newDevType = DeviceTypeEnum.WINNT;
					}
					break;
				case 21:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.WINME;
					break;
				case 29:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.SOLARIS;
					break;
				case 36:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.LINUX;
					break;
				case 41:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.BSD;
					break;
				case 42:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.BSD;
					break;
				case 43:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.BSD;
					break;
				case 45:
					newDevType = ZALVERO.Objects.DeviceTypeEnum.APPLE;
					break;
			}

			//if changed, flag for update
			if (newDevType != dev.ActualType) updated = true;

			//Set the actual type
			dev.ActualType = newDevType;

			if (os[0].GetString("Caption") != dev.Description) updated = true;	//Check if changed
			dev.Description = os[0].GetString("Caption");						//Update description

			//If fails, set upTime to zero.
			try {
				// The boot time is subtracted from the device's own local time and the ticks are
				// turned into seconds. For example, a one-hour difference gives 3600.
				if ((os[0].GetDateTime("LocalDateTime") - os[0].GetDateTime("LastBootUpTime")).Ticks / TimeSpan.TicksPerSecond != dev.UpTime) updated = true;			//Check if changed
				dev.UpTime = (os[0].GetDateTime("LocalDateTime") - os[0].GetDateTime("LastBootUpTime")).Ticks / TimeSpan.TicksPerSecond;						//Update upTime
			} catch(Exception){ dev.UpTime = 0; }

			if (os[0].GetString("CSName") != dev.Name) updated = true;			//Check if changed
			dev.Name = os[0].GetString("CSName");								//Update Hostname

			os = this.wmi.GetInstancesOf("Win32_ComputerSystem");
			string[] contact = os[0].GetStringArray("SupportContactDescription");
			
			// Only the first support-contact entry is kept. A null array leaves Contact unchanged.
			if (contact != null) {
				if (contact[0] != dev.Contact) updated = true;					//Check if contact information changed
				dev.Contact = contact[0];
			}

			return updated;
		}

		/// <summary>
		/// Refreshes network device information
		/// </summary>
		public bool RefreshNICs() {
			bool updated = false;
			if (snmp != null) {
				updated |= RefreshNICsViaSnmp();

				// < linux / bsd / unix / print / cisco > 
				// This is a cisco device, Solaris box or smart printer
				if (this.dev.NICs.Length > 8 && this.dev.ActualType == Objects.DeviceTypeEnum.UNKNOWN) {
					this.dev.ActualType = Objects.DeviceTypeEnum.SWITCH;
					updated = true;
				}

			} else if (wmi != null) {
				// WMI is used for interfaces only when SNMP is not connected.
				updated |= RefreshNICsViaWMI();
			}
			return updated;
		}

		/// <summary>
		/// RefreshNICsViaSnmp uses the SNMP class to retrieve information from 
		/// the MIB tree and set the network devices internal state.
		/// </summary>
		private bool RefreshNICsViaSnmp() {
			bool updated = false;
			try {
				//Update general network interface information and hosts tables
				long[] ifIndexes = snmp.GetLongArray("mgmt.mib-2.interfaces.ifTable.ifEntry.ifIndex");
				Objects.NIC[] nics = new Objects.NIC[ifIndexes.Length];

				for (int i = 0; i < ifIndexes.Length; i++) {
					nics[i] = new Objects.NIC(ifIndexes[i]);
					// The row suffix is the interface index, for example ".3".
					string index = "." + ifIndexes[i].ToString();
					nics[i].Description = snmp.GetString("mgmt.mib-2.interfaces.ifTable.ifEntry.ifDescr" + index);
					nics[i].Speed.Value = snmp.GetLong("mgmt.mib-2.interfaces.ifTable.ifEntry.ifSpeed" + index);
					nics[i].AdminStatus = (ZALVERO.Objects.NICStatusEnum)snmp.GetInt("mgmt.mib-2.interfaces.ifTable.ifEntry.ifAdminStatus" + index);
					nics[i].OperStatus = (ZALVERO.Objects.NICStatusEnum)snmp.GetInt("mgmt.mib-2.interfaces.ifTable.ifEntry.ifOperStatus" + index);
					nics[i].Type = (ZALVERO.Objects.NICTypeEnum)snmp.GetInt("mgmt.mib-2.interfaces.ifTable.ifEntry.ifType" + index);
					nics[i].MACAddress = snmp.GetPhysAddr("mgmt.mib-2.interfaces.ifTable.ifEntry.ifPhysAddress" + index);

					//Get the ipAddrEntry keys that have their ipAdEntIfIndex field set to ifIndexes[i]
					//Since these are the hosts that are assigned to each network interface.
					string[] hostKeys = snmp.GetKeys("mgmt.mib-2.ip.ipAddrTable.ipAddrEntry.ipAdEntIfIndex", ifIndexes[i]);
					ZALVERO.Objects.Host[] hosts = new ZALVERO.Objects.Host[hostKeys.Length];

					for (int j = 0; j < hostKeys.Length; j++) {
						hosts[j] = new Host(new IPAddress(hostKeys[j]));
						try {
							string addr = "." + hosts[j].Address.ToString();
							hosts[j].Mask = snmp.GetIPAddress("mgmt.mib-2.ip.ipAddrTable.ipAddrEntry.ipAdEntNetMask" + addr);
							long bcastAddrFormat = snmp.GetLong("mgmt.mib-2.ip.ipAddrTable.ipAddrEntry.ipAdEntBcastAddr" + addr);
							long bcastAddr = 0;
							if (bcastAddrFormat != 0) {										//Compute the broadcast address using the
								for (int k = 32; k >= bcastAddrFormat; k--) {				//supplied ipAdEntBroadcastAddr and the 
									bcastAddr += (long)System.Math.Pow(2, k - 1);			//network mask.
								}
								bcastAddr = bcastAddr & ~hosts[j].Mask.Address;
								bcastAddr = bcastAddr + (uint)(hosts[j].Address & hosts[j].Mask);
							} else {
								// A zero ipAdEntBcastAddr means all-zero host bits: the network address.
								bcastAddr = (uint)(hosts[j].Address & hosts[j].Mask);
							}

							hosts[j].Broadcast = new IPAddress(bcastAddr);
						} catch {}

						//The following line was added because the MIB didn't populate the
						//address on the loopback interface
						if (hosts[j].Address.ToLong() == 0) {hosts[j].Address = this.addr;}
					}

					nics[i].Hosts = hosts;

					//Retrieve the ipRouteEntries who have ipRouteIfIndexes assigned to the current interface
					string[] rtKeys = snmp.GetKeys("mgmt.mib-2.ip.ipRouteTable.ipRouteEntry.ipRouteIfIndex", ifIndexes[i]);
					// When an interface has no routes, its Routes property is not assigned.
					if (rtKeys.Length > 0) {
						ZALVERO.Objects.Route[] routes = new ZALVERO.Objects.Route[rtKeys.Length];

						for (int j = 0; j < rtKeys.Length; j++) {
							routes[j] = new Route(new IPAddress(rtKeys[j]));
							string dest = "." + routes[j].Destination.ToString();
							routes[j].Protocol = (RouteProtocolEnum)snmp.GetInt("mgmt.mib-2.ip.ipRouteTable.ipRouteEntry.ipRouteProto" + dest);
							routes[j].Gateway = snmp.GetIPAddress("mgmt.mib-2.ip.ipRouteTable.ipRouteEntry.ipRouteNextHop" + dest);
							routes[j].Mask = snmp.GetIPAddress("mgmt.mib-2.ip.ipRouteTable.ipRouteEntry.ipRouteMask" + dest);
							routes[j].Metric = snmp.GetInt("mgmt.mib-2.ip.ipRouteTable.ipRouteEntry.ipRouteMetric1" + dest);
							routes[j].UpTime = snmp.GetLong("mgmt.mib-2.ip.ipRouteTable.ipRouteEntry.ipRouteAge" + dest);
							routes[j].Type = (RouteTypeEnum)snmp.GetInt("mgmt.mib-2.ip.ipRouteTable.ipRouteEntry.ipRouteType" + dest);
						}

						nics[i].Routes = routes;
					}

				} 

				// Object.Equals on two arrays compares references, and nics is always a new array,
				// so this reports a change whenever the walk reaches this point, even if the
				// contents match the old table.
				updated = !Object.Equals(nics, this.dev.NICs);
				this.dev.NICs = nics;
			} catch {}
			return updated;
		}

		/// <summary>
		/// RefreshNICsViaWMI uses the WMI class to retrieve information from 
		/// the CIMOM repository and set the network devices internal state.
		/// </summary>
		private bool RefreshNICsViaWMI() {
			bool updated = false;

			// Only IP-enabled adapters are listed, so interfaces without IP do not appear here,
			// unlike in the SNMP path.
			WMIInstance[] adapters = wmi.GetInstancesOf("Win32_NetworkAdapterConfiguration", "IPEnabled = TRUE");
			Objects.NIC[] nics = new Objects.NIC[adapters.Length];

			for (int i = 0; i < adapters.Length; i ++ ) {
				nics[i] = new Objects.NIC(adapters[i].GetUInt("Index"));
				// WMI gives no interface type, speed or status here, so fixed values stand in:
				// OTHER, 0 and UP.
				nics[i].Type = ZALVERO.Objects.NICTypeEnum.Other;
				nics[i].OperStatus = ZALVERO.Objects.NICStatusEnum.UP;
				nics[i].Description = adapters[i].GetString("Description");
				nics[i].MACAddress = adapters[i].GetString("MACAddress");
				nics[i].Speed.Value = 0L;
				nics[i].AdminStatus = ZALVERO.Objects.NICStatusEnum.UP;

				string[] addrs = adapters[i].GetStringArray("IPAddress");
				string[] masks = adapters[i].GetStringArray("IPSubnet");
				if (addrs != null) {
					Objects.Host[] hosts = new Objects.Host[addrs.Length];
					for (int j = 0; j < addrs.Length; j++) {
						// Masks are paired with addresses by position, so this assumes IPSubnet is
						// at least as long as IPAddress.
						hosts[j] = new Host(addrs[j], masks[j]);
					}
					nics[i].Hosts = hosts;
				}

				string[] gateways = adapters[i].GetStringArray("DefaultIPGateway");
				ushort[] costs = adapters[i].GetUShortArray("GatewayCostMetric");
				if (gateways != null) {
					Objects.Route[] routes = new Objects.Route[gateways.Length];
					for (int j = 0; j < gateways.Length; j++) {
						// Gateway costs are paired with gateways by position in the same way.
						routes[j] = new Route(gateways[j], costs[j]);
					}
					nics[i].Routes = routes;
				}
			}

			// As in the SNMP path, a new array never equals the old reference, so this reports a
			// change every time.
			updated |= !Object.Equals(nics, this.dev.NICs);
			this.dev.NICs = nics;
			return updated;
		}

		public bool RefreshProcesses() {
			bool updated = false;
			try {
				if (wmi != null) {
					updated |= RefreshProcessesViaWmi();
				} else if (snmp != null) {
					updated |= RefreshProcessesViaSnmp();
				}
			} catch {}
			return updated;
		}

		private bool RefreshProcessesViaSnmp () {
			bool updated = false;
			try {			
				long[] pids = snmp.GetLongArray("mgmt.mib-2.host.hrSWRun.hrSWRunTable.hrSWRunEntry.hrSWRunIndex");
				Objects.Process[] procs = new Objects.Process[pids.Length];

				for (int i = 0; i < pids.Length; i++) {
					procs[i] = new Objects.Process(pids[i]);
					string pid = "." + procs[i].ProcessID.ToString();

					procs[i].Name = snmp.GetString("mgmt.mib-2.host.hrSWRun.hrSWRunTable.hrSWRunEntry.hrSWRunName" + pid);
					// Path and parameters are joined with no separator between them.
					procs[i].Exec = snmp.GetString("mgmt.mib-2.host.hrSWRun.hrSWRunTable.hrSWRunEntry.hrSWRunPath" + pid) + snmp.GetString("mgmt.mib-2.host.hrSWRun.hrSWRunTable.hrSWRunEntry.hrSWRunParameters" + pid);
					// hrSWRunPerfCPU is counted in hundredths of a second. For example, 4500
					// becomes 45 seconds.
					procs[i].RunTime = snmp.GetLong("mgmt.mib-2.host.hrSWRunPerf.hrSWRunPerfTable.hrSWRunPerfEntry.hrSWRunPerfCPU" + pid) / 100;
					procs[i].MemUse = snmp.GetLong("mgmt.mib-2.host.hrSWRunPerf.hrSWRunPerfTable.hrSWRunPerfEntry.hrSWRunPerfMem" + pid);
					procs[i].Status = snmp.GetInt("mgmt.mib-2.host.hrSWRun.hrSWRunTable.hrSWRunEntry.hrSWRunStatus" + pid);
					procs[i].Type = snmp.GetInt("mgmt.mib-2.host.hrSWRun.hrSWRunTable.hrSWRunEntry.hrSWRunType" + pid);
				}

				updated = !Object.Equals(procs, this.dev.Processes);
				this.dev.Processes = procs;
			} catch {}
			return updated;
		}

		public bool RefreshProcessesViaWmi() {
			bool updated = false;
			try {
				WMIInstance[] processes = wmi.GetInstancesOf("Win32_Process");
				Objects.Process[] procs = new Objects.Process[processes.Length];

				for (int i = 0; i < processes.Length; i++) {
					procs[i] = new Objects.Process(processes[i].GetUInt("ProcessId"));
					procs[i].Name = processes[i].GetString("Name");
					procs[i].Exec = processes[i].GetString("CommandLine");
					procs[i].RunTime = (long)((processes[i].GetULong("KernelModeTime") + processes[i].GetULong("UserModeTime")) / TimeSpan.TicksPerSecond);	//Converts from 100-nanosecond units to seconds
					// The working set is in bytes and is stored in KB. For example, 8388608
					// becomes 8192.
					procs[i].MemUse = (long)processes[i].GetULong("WorkingSetSize") / 1024;
					// WMI provides no values matching the SNMP status and type, so both are set to
					// 0.
					procs[i].Status = 0;
					procs[i].Type = 0;
				}

				updated = !Object.Equals(procs, this.dev.Processes);
				this.dev.Processes = procs;
			} catch {}
			return updated;
		}

		public bool RefreshSoftware() {
			bool updated = false;		
			try {
				if (wmi != null) {
					updated |= RefreshApplicationsViaWMI();
				} else if (snmp != null) {
					updated |= RefreshApplicationsViaSnmp();
				}
			} catch {}
			return updated;
		}

		private bool RefreshApplicationsViaSnmp () {
			bool updated = false;
			try {			
				long[] swIndexes = snmp.GetLongArray("mgmt.mib-2.host.hrSWInstalled.hrSWInstalledTable.hrSWInstalledEntry.hrSWInstalledIndex");
				// A null index array leaves Applications unchanged and reports no change.
				if (swIndexes != null) {
					Objects.Application[] apps= new Objects.Application[swIndexes.Length];

					for (int i = 0; i < swIndexes.Length; i++) {
						apps[i] = new Objects.Application(swIndexes[i]);
						string index = "." + swIndexes[i].ToString();

						apps[i].Name = snmp.GetString("mgmt.mib-2.host.hrSWInstalled.hrSWInstalledTable.hrSWInstalledEntry.hrSWInstalledName" + index);
						apps[i].Date = snmp.GetString("mgmt.mib-2.host.hrSWInstalled.hrSWInstalledTable.hrSWInstalledEntry.hrSWInstalledDate" + index);
					}

					updated = !Object.Equals(apps, this.dev.Applications);
					this.dev.Applications = apps;
				}
			} catch {}
			return updated;
		}

		private bool RefreshApplicationsViaWMI() {
			bool updated = false;

			try {
				WMIInstance[] products = wmi.GetInstancesOf("Win32_Product");
				Objects.Application[] apps = new Objects.Application[products.Length];
				for (int i = 0; i < products.Length; i++) {
					// Win32_Product has no numeric index here, so every application gets index 0.
					apps[i] = new Objects.Application(0);

					apps[i].Name = products[i].GetString("Name");
					try {
						// InstallDate2 is tried first. If it cannot be read, the raw InstallDate
						// string is stored instead.
						apps[i].Date = products[i].GetDateTime("InstallDate2").ToShortDateString();
					} catch (Exception) {
						apps[i].Date = products[i].GetString("InstallDate");
					}
				}

				updated = !Object.Equals(apps, this.dev.Applications);
				this.dev.Applications = apps;
			} catch (Exception) {
			}
			return updated;
		}		
	
		public bool RefreshServices() {
			bool updated = false;		
			try {
				if (wmi != null) {
					// Services are gathered only over WMI, so an SNMP-only device never has its
					// services refreshed.
					updated |= RefreshServicesViaWmi();
				}
			} catch {}
			return updated;
		}
		
		private bool RefreshServicesViaWmi() {
			bool updated = false;

			try {
				WMIInstance[] services = wmi.GetInstancesOf("Win32_Service");
				Objects.Service[] svcs = new Objects.Service[services.Length];
				for (int i = 0; i < services.Length; i++) {
					svcs[i] = new Objects.Service();

					svcs[i].Description = services[i].GetString("Description");
					svcs[i].Interactive = services[i].GetBool("DesktopInteract");
					svcs[i].PathName = services[i].GetString("PathName");
					// When a service has no path, the caption goes into PathName and the short
					// Name is used as the name.
					if (svcs[i].PathName != "") {
						svcs[i].Name = services[i].GetString("Caption");
					} else {
						svcs[i].PathName = services[i].GetString("Caption");
						svcs[i].Name = services[i].GetString("Name");
					}
					svcs[i].ServiceType = services[i].GetString("ServiceType");
					svcs[i].Started = services[i].GetBool("Started");
					svcs[i].StartMode = services[i].GetString("StartMode");
					svcs[i].StartName = services[i].GetString("StartName");
					svcs[i].State = services[i].GetString("State");
					svcs[i].Status = services[i].GetString("Status");
				}

				updated = !Object.Equals(svcs, this.dev.Services);
				this.dev.Services = svcs;
			} catch {}
			return updated;
		}

		#region Hardware / Sensors
		public bool RefreshHardware() {
			bool updated = false;
			// Hardware is gathered only over WMI.
			if (wmi != null) {
				updated |= RefreshHardwareViaWmi();
			} 
			return updated;
		}

		private bool RefreshHardwareViaWmi() {
			bool updated = false;
			try {
				ArrayList newHardware = new ArrayList();

				// The call order sets the order of entries in dev.Hardware.
				RefreshDevices(this.wmi, "Win32_Processor", ref newHardware);
				
					RefreshDevices(this.wmi, "Win32_CacheMemory", ref newHardware);
					RefreshDevices(this.wmi, "Win32_PhysicalMemory", ref newHardware);
					RefreshDevices(this.wmi, "Win32_BaseBoard", ref newHardware);
					RefreshDevices(this.wmi, "Win32_BIOS", ref newHardware);
					RefreshDevices(this.wmi, "Win32_SystemSlot", ref newHardware);
					RefreshDevices(this.wmi, "Win32_SystemEnclosure", ref newHardware);
					RefreshDevices(this.wmi, "Win32_VideoController", ref newHardware);
					RefreshDevices(this.wmi, "Win32_NetworkAdapter", ref newHardware);
					RefreshDevices(this.wmi, "Win32_SoundDevice", ref newHardware);
					RefreshDevices(this.wmi, "Win32_DiskDrive", ref newHardware);
					RefreshDevices(this.wmi, "Win32_CDROMDrive", ref newHardware);
					RefreshDevices(this.wmi, "Win32_TapeDrive", ref newHardware);
					RefreshDevices(this.wmi, "Win32_FloppyDrive", ref newHardware);
					RefreshDevices(this.wmi, "Win32_IDEController", ref newHardware);
					RefreshDevices(this.wmi, "Win32_FloppyController", ref newHardware);
					RefreshDevices(this.wmi, "Win32_1394Controller", ref newHardware);
					RefreshDevices(this.wmi, "Win32_PCMCIAController", ref newHardware);
					RefreshDevices(this.wmi, "Win32_Battery", ref newHardware);
					RefreshDevices(this.wmi, "Win32_PortableBattery", ref newHardware);
					RefreshDevices(this.wmi, "Win32_UninterruptiblePowerSupply", ref newHardware);
					RefreshDevices(this.wmi, "Win32_DesktopMonitor", ref newHardware);
					RefreshDevices(this.wmi, "Win32_Keyboard", ref newHardware);
					RefreshDevices(this.wmi, "Win32_PointingDevice", ref newHardware);
					RefreshDevices(this.wmi, "Win32_InfraredDevice", ref newHardware);
					RefreshDevices(this.wmi, "Win32_SerialPort", ref newHardware);
					RefreshDevices(this.wmi, "Win32_ParallelPort", ref newHardware);
					RefreshDevices(this.wmi, "Win32_Printer", ref newHardware);
					RefreshDevices(this.wmi, "Win32_USBController", ref newHardware);
					RefreshDevices(this.wmi, "Win32_TemperatureProbe", ref newHardware);
					RefreshDevices(this.wmi, "Win32_VoltageProbe", ref newHardware);
					RefreshDevices(this.wmi, "Win32_Fan", ref newHardware);
					RefreshDevices(this.wmi, "Win32_HeatPipe", ref newHardware);
					RefreshDevices(this.wmi, "Win32_Refrigeration", ref newHardware);
				
				// This compares an ArrayList with an array by reference, so it always reports a
				// change.
				updated |= !Object.Equals(newHardware, this.dev.Hardware);
				this.dev.Hardware = (HardwareDevice[])newHardware.ToArray(typeof(ZALVERO.Objects.HardwareDevice));
			} catch {}
			return updated;
		}


		/// <summary>
		/// A failure in one WMI class is written to the console and skipped, so the remaining
		/// classes are still collected.
		/// </summary>
		private void RefreshDevices(WMI wmi, string WMIClass, ref ArrayList newHardware) {
			try{
				WMIInstance[] instances = wmi.GetInstancesOf(WMIClass);
				// A null result adds nothing for that class.
				if (instances != null) {
					for(int i = 0; i < instances.Length; i++) {
						if (WMIClass == "Win32_Processor") {
							newHardware.Add(new HardwareDeviceProcessor(instances[i]));
						} else if (WMIClass == "Win32_CacheMemory") {
							newHardware.Add(new HardwareDeviceCacheMemory(instances[i]));
						} else if (WMIClass == "Win32_PhysicalMemory") {
							newHardware.Add(new HardwareDevicePhysicalMemory(instances[i]));
						} else if (WMIClass == "Win32_BaseBoard") {
							newHardware.Add(new HardwareDeviceBaseBoard(instances[i]));
						} else if (WMIClass == "Win32_BIOS") {
							newHardware.Add(new HardwareDeviceBIOS(instances[i]));
						} else if (WMIClass == "Win32_SystemSlot") {
							newHardware.Add(new HardwareDeviceSystemSlot(instances[i]));
						} else if (WMIClass == "Win32_SystemEnclosure") {
							newHardware.Add(new HardwareDeviceSystemEnclosure(instances[i]));
						} else if (WMIClass == "Win32_VideoController") {
							newHardware.Add(new HardwareDeviceVideoController(instances[i]));
						} else if (WMIClass == "Win32_NetworkAdapter") {
							newHardware.Add(new HardwareDeviceNetworkAdapter(instances[i]));
						} else if (WMIClass == "Win32_SoundDevice") {
							newHardware.Add(new HardwareDeviceSoundDevice(instances[i]));
						} else if (WMIClass == "Win32_DiskDrive") {
							newHardware.Add(new HardwareDeviceDiskDrive(instances[i]));
						} else if (WMIClass == "Win32_CDROMDrive") {
							newHardware.Add(new HardwareDeviceCDROMDrive(instances[i]));
						} else if (WMIClass == "Win32_TapeDrive") {
							newHardware.Add(new HardwareDeviceGeneric(instances[i]));
						} else if (WMIClass == "Win32_FloppyDrive") {
							newHardware.Add(new HardwareDeviceFloppyDrive(instances[i]));
						} else if (WMIClass == "Win32_IDEController") {
							newHardware.Add(new HardwareDeviceIDEController(instances[i]));
						} else if (WMIClass == "Win32_FloppyController" || WMIClass == "Win32_1394Controller" || WMIClass == "Win32_PCMCIAController") {
							newHardware.Add(new HardwareDeviceGeneric(instances[i]));
						} else if (WMIClass == "Win32_DesktopMonitor" || WMIClass == "Win32_Keyboard" || WMIClass == "Win32_PointingDevice" || WMIClass == "Win32_InfraredDevice" || WMIClass == "Win32_SerialPort" || WMIClass == "Win32_ParallelPort" || WMIClass == "Win32_Printer" || WMIClass == "Win32_USBController") {
							newHardware.Add(new HardwareDeviceGeneric(instances[i]));
						} else if (WMIClass == "Win32_TemperatureProbe" || WMIClass == "Win32_VoltageProbe" || WMIClass == "Win32_Fan" || WMIClass == "Win32_HeatPipe" || WMIClass == "Win32_Refrigeration") {
							newHardware.Add(new HardwareDeviceGeneric(instances[i]));
						} else { //PortableBattery / Battery / UPS / Power
							newHardware.Add(new HardwareDeviceGeneric(instances[i]));
						}
					}
				}
			} catch (Exception e) {
				System.Console.WriteLine(e.ToString());
			}

		}
		#endregion
	}
}
