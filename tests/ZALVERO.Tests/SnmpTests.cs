/*
 * Calls the SNMP client directly: it reads by MIB path using a list of communities and turns
 * numeric OIDs into names.
 */
using ZALVERO.Net;

namespace ZALVERO.Tests;

public class SnmpTests
{
    [Fact]
    public void MissingObjectsAndSilentAgentsThrow()
    {
        // The read still succeeds even though "wrong" is listed before "public".
        var snmp = new SNMP(new IPAddress(Hosts.Snmp), new[] { "wrong", "public" }, 1, 300);
        Assert.StartsWith(".1.3.6.1.4.1.", snmp.GetAsciiString("mgmt.mib-2.system.sysObjectID.0"));
        Assert.ThrowsAny<Exception>(() => snmp.GetString("mgmt.mib-2.system.sysDescr.99"));
        // A missing instance throws for GetString but gives null for GetLongArray.
        Assert.Null(snmp.GetLongArray("mgmt.mib-2.ip.ipAddrTable.ipAddrEntry.ipAdEntIfIndex.99"));
        snmp.Disconnect();
        // No SNMP agent answers on the WMI host, so reads from it throw.
        var silent = new SNMP(new IPAddress(Hosts.Wmi), new[] { "public" }, 1, 300);
        Assert.ThrowsAny<Exception>(() => silent.GetLong("mgmt.mib-2.system.sysUpTime.0"));
    }

    [Fact]
    public void PathNamesTellWindowsWorkstationsFromServers()
    {
        var snmp = new SNMP(new IPAddress(Hosts.Snmp), new[] { "public" }, 1, 300);
        Assert.Equal("private.enterprises.microsoft.software.systems.os.windowsNT.workstation", snmp.GetPathName("1.3.6.1.4.1.311.1.1.3.1.1"));
        // Arcs with no known name stay numeric.
        Assert.Equal("private.enterprises.8072.3.2.10", snmp.GetPathName("1.3.6.1.4.1.8072.3.2.10"));
    }
}
