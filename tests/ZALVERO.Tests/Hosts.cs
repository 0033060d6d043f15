using System.Runtime.CompilerServices;
using ZALVERO.Net;
using ZALVERO.Objects;

namespace ZALVERO.Tests;

/// <summary>
/// The hosts the tests read: 127.0.0.1 answers ICMP and SNMP (Debian's snmpd, started with
/// snmpd.conf); 127.0.0.2 answers ICMP and WMI through the stand-in, from wmi/127.0.0.2.json;
/// testhosts.sh puts a router that ignores echo requests and a far host behind it, and makes
/// 127.0.0.3 drop echo requests while snmpd answers there.
/// </summary>
internal static class Hosts
{
    public const string Snmp = "127.0.0.1";
    public const string Wmi = "127.0.0.2";
    public const string SnmpWithoutEcho = "127.0.0.3";
    public const string Router = "198.18.0.2";
    public const string Far = "198.18.1.2";

    [ModuleInitializer]
    internal static void Setup()
    {
        Environment.SetEnvironmentVariable("WMI_STUB_DIR", Path.Combine(AppContext.BaseDirectory, "wmi"));
        Options.ICMPTimeout = 500;
        Options.DNSAttempts = 0;
    }

    public static (Device, Scanner) Connect(string address)
    {
        var device = new Device(new IPAddress(address));
        var scanner = new Scanner(device);
        Assert.True(scanner.CheckConnectivity());
        return (device, scanner);
    }
}
