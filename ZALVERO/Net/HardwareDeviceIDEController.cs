/*
 * Turns one management data instance into a controller entry: the device name comes from Name,
 * then up to three parameters are added in a fixed order (Manufacturer, Name, Protocol). Each
 * parameter is added only when the instance's property list contains its key. The numeric
 * ProtocolSupported value is translated through a switch into a single text. Nothing is kept
 * between calls, and all of the work happens inside the constructor.
 */
using ZALVERO.Objects;
using System.Collections;

namespace ZALVERO.Net
{
    /// <summary>
    /// Builds an IDE controller entry, filed under Controller rather than Disk.
    /// </summary>
    [System.Serializable()]
    public class HardwareDeviceIDEController : HardwareDevice
    {
        /// <summary>
        /// The constructor fetches the property list once and uses it only for presence checks;
        /// each value is then read separately through GetString or GetUShort, so both calls have to
        /// accept the same property names.
        /// </summary>
        public HardwareDeviceIDEController(WMIInstance Instance)
        {
            // Whether a key such as Manufacturer is found depends on how the returned list
            // compares its keys, because the names below are passed exactly as written.
            SortedList Properties = Instance.GetProperties();

            this.Class = HardwareClass.CONTROLLER;
            // Name is assigned before any presence check, so an instance without Name still sets
            // the device name from whatever GetString returns, while the Name parameter below is
            // skipped for that instance.
            this.Name = Instance.GetString("Name");

            // Every block creates a fresh parameter holding one value and adds it straight away,
            // so the order of these blocks is the order in which the parameters appear on the
            // entry.
            if (Properties.ContainsKey("Manufacturer"))
            {
                HardwareParameter Parameter = new HardwareParameter("Manufacturer");
                Parameter.AddValue(Instance.GetString("Manufacturer"));
                this.AddParameter(Parameter);
            }

            // When Name is present, the same text appears twice: once as the device name and once
            // as a parameter labelled Name.
            if (Properties.ContainsKey("Name"))
            {
                // The label matches the property name here, unlike the CD-ROM entry, which files
                // Name under Model.
                HardwareParameter Parameter = new HardwareParameter("Name");
                Parameter.AddValue(Instance.GetString("Name"));
                this.AddParameter(Parameter);
            }

            // ProtocolSupported is a single code, not an array, so at most one protocol text is
            // added.
            if (Properties.ContainsKey("ProtocolSupported"))
            {
                // The parameter is labelled Protocol rather than ProtocolSupported, so anything
                // that looks it up by label has to use Protocol.
                HardwareParameter Parameter = new HardwareParameter("Protocol");

                // The ushort is widened to int for the switch; codes 0 to 2 and above 47 all
                // report Unknown.
                int Value = Instance.GetUShort("ProtocolSupported");
                // Each listed code from 3 to 47 maps to exactly one text, with no gaps. For
                // example, a value of 37 adds IDE and a value of 42 adds Enhanced ATA/IDE, while a
                // value of 2 reaches the default branch.
                switch (Value)
                {
                    case 3:
                        Parameter.AddValue("EISA");
                        break;
                    case 4:
                        Parameter.AddValue("ISA");
                        break;
                    case 5:
                        Parameter.AddValue("PCI");
                        break;
                    case 6:
                        // Three codes carry IDE-related text: 6 gives ATA/ATAPI, 37 gives IDE and
                        // 42 gives Enhanced ATA/IDE. A filter that matches controllers by exact
                        // text has to allow for all three.
                        Parameter.AddValue("ATA/ATAPI");
                        break;
                    case 7:
                        Parameter.AddValue("Flexible Diskette");
                        break;
                    case 8:
                        Parameter.AddValue("1496");
                        break;
                    case 9:
                        Parameter.AddValue("SCSI Parallel Interface");
                        break;
                    case 10:
                        Parameter.AddValue("SCSI Fibre Channel Protocol");
                        break;
                    // These texts are shown exactly as written, including the leading number and
                    // leading spaces, so matching on them elsewhere must use the same spelling.
                    case 11:
                        // Codes 11 to 13 are the only texts with extra characters at the start, so
                        // trimming or comparing them needs care to avoid treating them as
                        // different protocols.
                        Parameter.AddValue("11 SCSI Serial Bus Protocol");
                        break;
                    case 12:
                        Parameter.AddValue(" SCSI Serial Bus Protocol-2 (1394)");
                        break;
                    case 13:
                        Parameter.AddValue(" SCSI Serial Storage Architecture");
                        break;
                    case 14:
                        Parameter.AddValue("VESA");
                        break;
                    case 15:
                        Parameter.AddValue("PCMCIA");
                        break;
                    case 16:
                        Parameter.AddValue("Universal Serial Bus");
                        break;
                    case 17:
                        Parameter.AddValue("Parallel Protocol");
                        break;
                    case 18:
                        Parameter.AddValue("ESCON");
                        break;
                    case 19:
                        Parameter.AddValue("Diagnostic");
                        break;
                    case 20:
                        Parameter.AddValue("I2C");
                        break;
                    case 21:
                        Parameter.AddValue("Power");
                        break;
                    case 22:
                        Parameter.AddValue("HIPPI");
                        break;
                    case 23:
                        Parameter.AddValue("MultiBus");
                        break;
                    case 24:
                        Parameter.AddValue("VME");
                        break;
                    case 25:
                        Parameter.AddValue("IPI");
                        break;
                    case 26:
                        Parameter.AddValue("IEEE-488");
                        break;
                    case 27:
                        Parameter.AddValue("RS232");
                        break;
                    case 28:
                        // Codes 28 to 32 share the IEEE 802.3 prefix and differ only in their
                        // suffix, so a comparison on the prefix alone would merge five distinct
                        // codes.
                        Parameter.AddValue("IEEE 802.3 10BASE5");
                        break;
                    case 29:
                        Parameter.AddValue("IEEE 802.3 10BASE2");
                        break;
                    case 30:
                        Parameter.AddValue("IEEE 802.3 1BASE5");
                        break;
                    case 31:
                        Parameter.AddValue("IEEE 802.3 10BROAD36");
                        break;
                    case 32:
                        Parameter.AddValue("IEEE 802.3 100BASEVG");
                        break;
                    case 33:
                        Parameter.AddValue("IEEE 802.5 Token-Ring");
                        break;
                    case 34:
                        Parameter.AddValue("ANSI X3T9.5 FDDI");
                        break;
                    case 35:
                        Parameter.AddValue("MCA");
                        break;
                    case 36:
                        Parameter.AddValue("ESD");
                        break;
                    case 37:
                        Parameter.AddValue("IDE");
                        break;
                    case 38:
                        Parameter.AddValue("CMD");
                        break;
                    case 39:
                        Parameter.AddValue("ST506");
                        break;
                    case 40:
                        Parameter.AddValue("DSSI");
                        break;
                    case 41:
                        Parameter.AddValue("QIC2");
                        break;
                    case 42:
                        Parameter.AddValue("Enhanced ATA/IDE");
                        break;
                    case 43:
                        Parameter.AddValue("AGP");
                        break;
                    case 44:
                        Parameter.AddValue("TWIRP (two-way infrared)");
                        break;
                    case 45:
                        Parameter.AddValue("FIR (fast infrared)");
                        break;
                    case 46:
                        Parameter.AddValue("SIR (serial infrared)");
                        break;
                    case 47:
                        Parameter.AddValue("IrBus");
                        break;
                    // Because the default branch also adds a value, a controller with an unlisted
                    // code still gets a Protocol row reading Unknown rather than no row at all.
                    default:
                        Parameter.AddValue("Unknown");
                        break;
                }

                // The parameter is always added once the property exists, and always holds exactly
                // one value because every branch, including default, adds one.
                this.AddParameter(Parameter);
            }
        }
    }
}
