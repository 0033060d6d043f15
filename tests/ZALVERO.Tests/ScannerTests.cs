/*
 * Runs Scanner against the hosts that Hosts names: one answering SNMP, one answering WMI, and
 * others reached only through a router. It checks what each Refresh method writes into the Device.
 * Each test first calls Hosts.Connect, which builds the Device and requires CheckConnectivity to
 * succeed before any Refresh call. After that, the device's LastAccessedIP and wmi field carry the
 * connection that was used. Several checks wait on, or compare with, the local machine's own
 * state, such as its interfaces, the running snmpd process and its installed packages.
 */
using ZALVERO.Net;
using ZALVERO.Objects;

namespace ZALVERO.Tests;

public class ScannerTests
{
    [Fact]
    public void DeviceProbeMarksAnsweringHostUnknown()
    {
        // Constructing a Device already probes the address. A host that answers stays UNKNOWN
        // until it is scanned, and the router that ignores echo requests becomes NORESPONSE.
        var device = new Device(new IPAddress(Hosts.Snmp));
        Assert.Equal(DeviceTypeEnum.UNKNOWN, device.ActualType);
        Assert.Equal(DeviceTypeEnum.UNKNOWN, device.FingerPrint);
        Assert.Equal(DeviceTypeEnum.NORESPONSE, new Device(new IPAddress(Hosts.Router)).ActualType);
    }

    [Fact]
    public void ConnectivityFindsSnmpAgentOrWmiAndDisconnects()
    {
        // SupportsSNMP and SupportsWMI are set by the CheckConnectivity call inside Connect.
        var (snmpDevice, snmpScanner) = Hosts.Connect(Hosts.Snmp);
        Assert.True(snmpDevice.SupportsSNMP);
        Assert.False(snmpDevice.SupportsWMI);
        Assert.True(snmpScanner.IsConnected());
        Assert.Equal(Hosts.Snmp, snmpDevice.LastAccessedIP.ToString());
        // A host that drops echo requests is still read over SNMP on its address.
        Assert.True(Hosts.Connect(Hosts.SnmpWithoutEcho).Item1.SupportsSNMP);

        var (wmiDevice, wmiScanner) = Hosts.Connect(Hosts.Wmi);
        Assert.True(wmiDevice.SupportsWMI);
        Assert.False(wmiDevice.SupportsSNMP);
        Assert.NotNull(wmiDevice.wmi);
        // Disconnect ends only the session, and IsAvailable still reports the host as reachable.
        wmiScanner.Disconnect();
        Assert.False(wmiScanner.IsConnected());
        Assert.True(wmiScanner.IsAvailable());
    }

    [Fact]
    public void FingerPrintClassesHostsByTheirReplies()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Snmp);
        Assert.True(scanner.RefreshFingerPrint());
        Assert.Equal(DeviceTypeEnum.BSD, device.FingerPrint);
        // Before RefreshGeneral the description is still Unknown, and the fingerprint guess is
        // appended to it with a question mark.
        Assert.Equal("Unknown\n (BSD?)", device.Description);
        // The far host rejects information requests: a rejection is no reply (else TRU64).
        var (far, farScanner) = Hosts.Connect(Hosts.Far);
        farScanner.RefreshFingerPrint();
        Assert.Equal(DeviceTypeEnum.BSD, far.FingerPrint);
    }

    [Fact]
    public void TraceRouteListsTheRoutersOnTheWay()
    {
        var (_, scanner) = Hosts.Connect(Hosts.Far);
        // Only the router in between is listed, not the far host itself, and a local address gives
        // an empty list.
        Assert.Equal(new[] { Hosts.Router }, scanner.TraceRoute().Cast<IPAddress>().Select(x => x.ToString()));
        Assert.Empty(Hosts.Connect(Hosts.Snmp).Item2.TraceRoute());
    }

    [Fact]
    public void GeneralDataViaSnmp()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Snmp);
        Assert.True(scanner.RefreshGeneral());
        Assert.StartsWith("Linux", device.Description);
        // The Linux type follows from sysDescr, while Location and Contact come from snmpd.conf.
        Assert.Equal(DeviceTypeEnum.LINUX, device.ActualType);
        Assert.Equal("Test rack", device.Location);
        Assert.Equal("admin@localhost", device.Contact);
        Assert.Equal(Environment.MachineName, device.Name);
        Assert.True(device.UpTime > 0);
    }

    [Fact]
    public void GeneralDataViaWmi()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Wmi);
        Assert.True(scanner.RefreshGeneral());
        Assert.Equal(DeviceTypeEnum.WINXP, device.ActualType);
        Assert.Equal("Microsoft Windows XP Professional", device.Description);
        Assert.Equal("XPBOX", device.Name);
        Assert.Equal(3600, device.UpTime);
        Assert.Equal("Help desk, ext. 42", device.Contact);
    }

    [Fact]
    public void InterfacesViaSnmpAreTheMachinesOwn()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Snmp);
        Assert.True(scanner.RefreshNICs());
        // Assert.Single by description requires lo to appear exactly once among the NICs.
        var lo = Assert.Single(device.NICs, n => n.Description == "lo");
        Assert.Equal(NICTypeEnum.Loopback, lo.Type);
        Assert.Equal(NICStatusEnum.UP, lo.OperStatus);
        var host = Assert.Single(lo.Hosts);
        Assert.Equal("127.0.0.1", host.Address.ToString());
        Assert.Equal("255.0.0.0", host.Mask.ToString());
        // snmpd reports ipAdEntBcastAddr 0 on lo: all-zero host bits.
        Assert.Equal("127.0.0.0", host.Broadcast.ToString());
        var other = device.NICs.Where(n => n != lo).SelectMany(n => n.Hosts).First();
        Assert.Equal((other.Address.ToLong() | ~other.Mask.ToLong()) & 0xFFFFFFFFL, other.Broadcast.ToLong());
        // snmpd keeps listing an interface that testhosts.sh removed and made again.
        var names = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Select(n => n.Name).Order();
        // Distinct collapses the duplicate entries, and both sides are sorted so that only the
        // names are compared, not their order.
        Assert.Equal(names, device.NICs.Select(n => n.Description).Distinct().Order());
        // snmpd serves ipRouteTable only once the machine has been up for two minutes.
        for (var n = 0; n < 150 && RouteToFarNetwork(device) is null; n++)
        {
            Thread.Sleep(1000);
            Assert.True(scanner.RefreshNICs());
        }

        var route = RouteToFarNetwork(device);
        Assert.NotNull(route);
        Assert.Equal(Hosts.Router, route.Gateway.ToString());
        Assert.Equal(24, route.Mask.ToMask());
    }

    private static Route RouteToFarNetwork(Device device) => device.NICs.Where(n => n.Description == "zalvero0" && n.Routes != null)
        .SelectMany(n => n.Routes).FirstOrDefault(r => r.Destination.ToString() == "198.18.1.0" && r.Type == RouteTypeEnum.Indirect);

    [Fact]
    public void InterfacesViaWmiTakeOnlyIpEnabledAdapters()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Wmi);
        Assert.True(scanner.RefreshNICs());
        // Adapters that are not IP-enabled are dropped, leaving exactly one.
        var nic = Assert.Single(device.NICs);
        Assert.Equal("Intel PRO/100 VE", nic.Description);
        Assert.Equal(NICTypeEnum.Other, nic.Type);
        Assert.Equal("10.1.2.3", nic.Hosts[0].Address.ToString());
        Assert.Equal(24, nic.Hosts[0].Mask.ToMask());
        Assert.Equal("10.1.2.1", nic.Routes[0].Gateway.ToString());
        Assert.Equal(20, nic.Routes[0].Metric);
    }

    [Fact]
    public void ProcessesViaSnmpIncludeTheAgent()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Snmp);
        Assert.True(scanner.RefreshProcesses());
        var agent = System.Diagnostics.Process.GetProcessesByName("snmpd").First();
        // The agent is matched by PID, since other processes may share its name.
        var process = Assert.Single(device.Processes, p => p.ProcessID == agent.Id);
        Assert.Equal("snmpd", process.Name);
        // Exec is hrSWRunPath (argv[0]) and hrSWRunParameters joined as they come.
        var argv = File.ReadAllText($"/proc/{agent.Id}/cmdline").TrimEnd('\0').Split('\0');
        // argv[0] is followed directly by the remaining arguments joined with spaces.
        Assert.Equal(argv[0] + string.Join(" ", argv.Skip(1)), process.Exec);
        Assert.True(process.MemUse > 0);
    }

    [Fact]
    public void ProcessesViaWmi()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Wmi);
        Assert.True(scanner.RefreshProcesses());
        Assert.Equal(2, device.Processes.Length);
        var notepad = device.Processes[1];
        Assert.Equal(1234, notepad.ProcessID);
        Assert.Equal("notepad.exe C:\\boot.ini", notepad.Exec);
        Assert.Equal(3, notepad.RunTime);
        Assert.Equal(8192, notepad.MemUse);
    }

    [Fact]
    public void SoftwareViaSnmpListsInstalledPackages()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Snmp);
        Assert.True(scanner.RefreshSoftware());
        var snmpd = Assert.Single(device.Applications, a => a.Name.StartsWith("snmpd_"));
        // hrSWInstalledDate is a binary DateAndTime: it comes back in hex.
        Assert.Matches("^[0-9A-F]{2}(:[0-9A-F]{2}){7,10}$", snmpd.Date);
    }

    [Fact]
    public void SoftwareViaWmiFallsBackToRawInstallDate()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Wmi);
        Assert.True(scanner.RefreshSoftware());
        // An install date that parses is shown as a short date, while one that fails to parse is
        // kept as the raw text.
        Assert.Equal(new DateTime(2005, 4, 12).ToShortDateString(), device.Applications[0].Date);
        Assert.Equal("WinZip", device.Applications[1].Name);
        Assert.Equal("20040317", device.Applications[1].Date);
    }

    [Fact]
    public void ServicesViaWmiUseCaptionAsPathWhenPathIsEmpty()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Wmi);
        Assert.True(scanner.RefreshServices());
        Assert.Equal("Print Spooler", device.Services[0].Name);
        Assert.True(device.Services[0].Interactive);
        Assert.Equal("Tcpip", device.Services[1].Name);
        // Tcpip has an empty path, so its caption is used instead.
        Assert.Equal("TCP/IP Protocol Driver", device.Services[1].PathName);

        var (snmpDevice, snmpScanner) = Hosts.Connect(Hosts.Snmp);
        // For an SNMP-only device the call returns false and leaves Services null.
        Assert.False(snmpScanner.RefreshServices());
        Assert.Null(snmpDevice.Services);
    }

    [Fact]
    public void HardwareViaWmi()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Wmi);
        Assert.True(scanner.RefreshHardware());
        // The list is asserted in this order, and each entry carries a name, a class and
        // name/value parameters.
        Assert.Equal(new[] { "CPU0", "BIOS", "ST340014A", "Standard 101/102-Key Keyboard" }, device.Hardware.Select(h => h.GetName()));
        Assert.Equal(HardwareClass.STORAGE, device.Hardware[2].GetClass());
        Assert.Contains(device.Hardware[1].GetParameters(), p => p.Name == "Release Date" && p.Values[0] == "20040801");
        Assert.Contains(device.Hardware[3].GetParameters(), p => p.Name == "NumberOfFunctionKeys" && p.Values[0] == "12");
    }

    [Fact]
    public void RefreshAllFillsEverything()
    {
        var (device, scanner) = Hosts.Connect(Hosts.Wmi);
        // RefreshAll fills every part on the WMI host, so each collection holds what the separate
        // Refresh tests found.
        Assert.True(scanner.RefreshAll());
        Assert.Equal(DeviceTypeEnum.WINXP, device.ActualType);
        Assert.Single(device.NICs);
        Assert.Equal(2, device.Processes.Length);
        Assert.Equal(2, device.Applications.Length);
        Assert.Equal(2, device.Services.Length);
        Assert.Equal(4, device.Hardware.Length);
    }

    [Fact]
    public void EventLogsAreReadPerLogFile()
    {
        var (device, _) = Hosts.Connect(Hosts.Wmi);
        // Each log file is its own enumerable, built from the address and the WMI connection.
        var system = new SystemLogs(device.LastAccessedIP, device.wmi);
        var entry = Assert.Single(system.Cast<NTEventLog>());
        Assert.Equal(6005, entry.EventCode);
        // TimeGenerated comes back as UTC.
        Assert.Equal(new DateTime(2006, 11, 14, 8, 30, 12, DateTimeKind.Utc), entry.TimeGenerated);
        var application = Assert.Single(new ApplicationLogs(device.LastAccessedIP, device.wmi).Cast<NTEventLog>());
        Assert.Equal(new byte[] { 1, 2, 3 }, application.Data);
        Assert.Equal(new[] { "winzip.exe", "8.0" }, application.InsertionStrings);
        // Without a WMI connection the enumeration is empty instead of failing.
        Assert.Empty(new SystemLogs(device.LastAccessedIP, null).Cast<NTEventLog>());
    }
}
