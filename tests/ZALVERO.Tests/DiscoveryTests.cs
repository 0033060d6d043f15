/*
 * Builds devices by hand and feeds them to Discovery, which derives one network per NIC host from
 * its address and mask, leaves loopback hosts out, and splits a network where a narrower one
 * overlaps it. The tests then check lookups of networks, devices and addresses, and check that
 * removing a network or a device updates the devices' associations. They also check the display
 * text of the small value types.
 */
using ZALVERO.Net;
using ZALVERO.Objects;

namespace ZALVERO.Tests;

public class DiscoveryTests
{
    /// <summary>
    /// Each tuple becomes a NIC, indexed by its position, with one host. The probe address goes
    /// only to the Device constructor, so the networks come from the tuples alone.
    /// </summary>
    private static Device MakeDevice(string probe, params (NICTypeEnum Type, string Address, string Mask)[] nics)
    {
        var device = new Device(new IPAddress(probe));
        device.NICs = nics.Select((n, i) => new NIC(i) { Type = n.Type, Hosts = new[] { new Host(n.Address, n.Mask) } }).ToArray();
        return device;
    }

    [Fact]
    public void NetworksAreDerivedMergedAndMaintained()
    {
        var a = MakeDevice("127.0.0.1", (NICTypeEnum.Ethernet, "10.0.0.5", "255.255.255.0"),
            (NICTypeEnum.Ethernet, "192.168.1.5", "255.255.255.0"), (NICTypeEnum.Loopback, "127.0.0.1", "255.0.0.0"));
        var b = MakeDevice("127.0.0.1", (NICTypeEnum.Ethernet, "10.0.0.7", "255.255.255.0"));
        var c = MakeDevice("127.0.0.1", (NICTypeEnum.Ethernet, "10.0.0.200", "255.255.255.128"));
        var d = MakeDevice("127.0.0.1", (NICTypeEnum.Ethernet, "172.16.0.9", "255.255.0.0"));
        var discovery = new Discovery();
        foreach (var device in new[] { a, b, c, d })
            discovery.AddDevice(device);

        // 10.0.0.0/24 meets 10.0.0.128/25 and is split into its two halves; the loopback is left out.
        var networks = discovery.GetNetworks().Values.Cast<Network>().Select(n => n.Address + "/" + n.Mask.ToMask());
        Assert.Equal(new[] { "10.0.0.0/25", "10.0.0.128/25", "172.16.0.0/16", "192.168.1.0/24" }, networks);
        Assert.Equal(new[] { a, b }, discovery.GetDevicesInNetwork("10.0.0.0").Values.Cast<Device>());
        Assert.Same(c, discovery.GetNetwork("10.0.0.128").Devices.GetByIndex(0));
        Assert.Equal(2, a.Associations.Count);
        Assert.Equal("10.0.0.5", a.GetAddressIn(new IPAddress("10.0.0.0")).ToString());
        Assert.Same(c, discovery.FindDevice(new IPAddress("10.0.0.200")));
        Assert.Null(discovery.FindDevice(new IPAddress("10.0.0.201")));

        discovery.RemoveNetwork("172.16.0.0");
        // d was on no other network, so it is removed along with this one.
        Assert.DoesNotContain(d, discovery.GetDevices().Cast<Device>());
        // A network removed while a device on it stays on others is not rebuilt from that device.
        discovery.RemoveNetwork("192.168.1.0");
        Assert.Contains(a, discovery.GetDevices().Cast<Device>());
        Assert.Null(discovery.GetNetwork("192.168.1.0"));
        Assert.Single(a.Associations);

        discovery.RemoveDevice(ref a);
        Assert.DoesNotContain(a, discovery.GetDevices().Cast<Device>());
        Assert.Equal(new[] { b }, discovery.GetNetwork("10.0.0.0").Devices.Values.Cast<Device>());
        Assert.Null(discovery.GetNetwork("192.168.1.0"));
    }

    [Fact]
    public void DisplayTexts()
    {
        // Value counts hundredths of a second, so 9000150 is 90001.5 s, which is one day, one hour
        // and 1.5 s. An unset Time prints as empty text.
        Assert.Equal("1d 01:00:01.50", new Time { Value = 9000150 }.ToString());
        Assert.Equal("", new Time().ToString());
        Assert.Equal("Network; Transport; Application", new OSILayer { Value = 0x4C }.ToString());
        Assert.Equal("Windows 2003 Server", new DeviceType { Value = DeviceTypeEnum.WINXPServer }.ToString());
        Assert.Equal("Unknown", new DeviceType().ToString());
        Assert.Equal("100mbit", new BitSpeed { Value = 100000000 }.ToString());
        // 1000 is not scaled to a larger unit.
        Assert.Equal("1000bit", new BitSpeed { Value = 1000 }.ToString());
        Assert.Equal("OSPF", new RouteProtocol { Value = RouteProtocolEnum.OSPF }.ToString());
        Assert.Equal("Indirect", new RouteType { Value = RouteTypeEnum.Indirect }.ToString());
        Assert.Equal("Loopback", new NICType { Value = NICTypeEnum.Loopback }.ToString());
        Assert.Equal("Unknown", new NICType().ToString());
        Assert.Equal("Down", new NICStatus { Value = NICStatusEnum.DOWN }.ToString());
    }
}
