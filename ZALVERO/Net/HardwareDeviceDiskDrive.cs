/*
 * Builds a storage-class hardware device description for a disk drive from one instance object's
 * properties. The constructor fetches the property list once and takes the device name from the
 * Model value. For each recognised property present in the list, it adds a labelled parameter,
 * mostly by copying the value as a string. Two properties are transformed: Size is converted from
 * bytes into a megabyte figure, and the Capabilities code array is turned into descriptive labels.
 */
using ZALVERO.Objects;
using System.Collections;

namespace ZALVERO.Net
{
    [System.Serializable()]
    public class HardwareDeviceDiskDrive : HardwareDevice
    {
        /// <summary>
        /// Parameters are added in the order of the checks below, so identity comes first, then
        /// size and interface, then SCSI location, geometry, partition count and capabilities.
        /// </summary>
        public HardwareDeviceDiskDrive(WMIInstance Instance)
        {
            SortedList Properties = Instance.GetProperties();

            this.Class = HardwareClass.STORAGE;
            // The name comes from Model and is read without checking the property list, unlike
            // every guarded parameter below.
            this.Name = Instance.GetString("Model");

            if (Properties.ContainsKey("Manufacturer"))
            {
                HardwareParameter Parameter = new HardwareParameter("Manufacturer");
                Parameter.AddValue(Instance.GetString("Manufacturer"));
                this.AddParameter(Parameter);
            }

            // Model is read twice, once for the device name and again for this parameter, so both
            // carry the same text.
            if (Properties.ContainsKey("Model"))
            {
                HardwareParameter Parameter = new HardwareParameter("Model");
                Parameter.AddValue(Instance.GetString("Model"));
                this.AddParameter(Parameter);
            }

            if (Properties.ContainsKey("Signature"))
            {
                HardwareParameter Parameter = new HardwareParameter("Signature");
                Parameter.AddValue(Instance.GetString("Signature"));
                this.AddParameter(Parameter);
            }

            // Size is divided by 1024 twice and suffixed with "MB"; for example, 2147483648 bytes
            // becomes 2048 and is shown as "2048MB".
            if (Properties.ContainsKey("Size"))
            {
                HardwareParameter Parameter = new HardwareParameter("Size");
                Parameter.AddValue((Instance.GetULong("Size") / 1024 / 1024) + "MB");
                this.AddParameter(Parameter);
            }

            // Labels do not always match the property keys: InterfaceType is shown as "Interface"
            // and, further down, Partitions as "Partition Count".
            if (Properties.ContainsKey("InterfaceType"))
            {
                HardwareParameter Parameter = new HardwareParameter("Interface");
                Parameter.AddValue(Instance.GetString("InterfaceType"));
                this.AddParameter(Parameter);
            }

            // The SCSI location values use the same labels as the CD-ROM drive, so the two device
            // types list these details identically.
            if (Properties.ContainsKey("SCSILogicalUnit"))
            {
                HardwareParameter Parameter = new HardwareParameter("SCSI Logical Unit");
                Parameter.AddValue(Instance.GetString("SCSILogicalUnit"));
                this.AddParameter(Parameter);
            }

            if (Properties.ContainsKey("SCSIBus"))
            {
                HardwareParameter Parameter = new HardwareParameter("SCSI Bus");
                Parameter.AddValue(Instance.GetString("SCSIBus"));
                this.AddParameter(Parameter);
            }

            if (Properties.ContainsKey("SCSIPort"))
            {
                HardwareParameter Parameter = new HardwareParameter("SCSI Port");
                Parameter.AddValue(Instance.GetString("SCSIPort"));
                this.AddParameter(Parameter);
            }

            if (Properties.ContainsKey("SCSITargetId"))
            {
                HardwareParameter Parameter = new HardwareParameter("SCSI Target ID");
                Parameter.AddValue(Instance.GetString("SCSITargetId"));
                this.AddParameter(Parameter);
            }

            // The geometry values (cylinders, heads, tracks, sectors and their ratios) are copied
            // unchanged as strings. No arithmetic is done on them here, so they are never checked
            // against the Size figure.
            if (Properties.ContainsKey("TotalCylinders"))
            {
                HardwareParameter Parameter = new HardwareParameter("Total Cylinders");
                Parameter.AddValue(Instance.GetString("TotalCylinders"));
                this.AddParameter(Parameter);
            }

            if (Properties.ContainsKey("TotalHeads"))
            {
                HardwareParameter Parameter = new HardwareParameter("Total Heads");
                Parameter.AddValue(Instance.GetString("TotalHeads"));
                this.AddParameter(Parameter);
            }

            if (Properties.ContainsKey("TotalTracks"))
            {
                HardwareParameter Parameter = new HardwareParameter("Total Tracks");
                Parameter.AddValue(Instance.GetString("TotalTracks"));
                this.AddParameter(Parameter);
            }

            if (Properties.ContainsKey("TotalSectors"))
            {
                HardwareParameter Parameter = new HardwareParameter("Total Sectors");
                Parameter.AddValue(Instance.GetString("TotalSectors"));
                this.AddParameter(Parameter);
            }

            if (Properties.ContainsKey("TracksPerCylinder"))
            {
                HardwareParameter Parameter = new HardwareParameter("Tracks Per Cylinder");
                Parameter.AddValue(Instance.GetString("TracksPerCylinder"));
                this.AddParameter(Parameter);
            }

            if (Properties.ContainsKey("SectorsPerTrack"))
            {
                HardwareParameter Parameter = new HardwareParameter("Sectors Per Track");
                Parameter.AddValue(Instance.GetString("SectorsPerTrack"));
                this.AddParameter(Parameter);
            }

            if (Properties.ContainsKey("BytesPerSector"))
            {
                HardwareParameter Parameter = new HardwareParameter("Bytes Per Sector");
                Parameter.AddValue(Instance.GetString("BytesPerSector"));
                this.AddParameter(Parameter);
            }

            // The partition count is copied as text like the other plain values, and it appears
            // only when the property is listed.
            if (Properties.ContainsKey("Partitions"))
            {
                HardwareParameter Parameter = new HardwareParameter("Partition Count");
                Parameter.AddValue(Instance.GetString("Partitions"));
                this.AddParameter(Parameter);
            }

            // Each capability code adds one value to a single parameter, in array order. Codes 2
            // to 12 get descriptive labels, and any other code, such as 0, 1 or 13, is added as
            // "Unknown"; for example, [3, 4, 10] gives "Random Access", "Supports Writing", "SMART
            // Notification".
            if (Properties.ContainsKey("Capabilities"))
            {
                HardwareParameter Parameter = new HardwareParameter("Capabilities");

                foreach (ushort Capability in Instance.GetUShortArray("Capabilities"))
                {
                    // This is the same code-to-label table as in the CD-ROM drive, so a change to
                    // one has to be made in the other to keep the two device types consistent.
                    switch (System.Convert.ToInt32(Capability))
                    {
                        case 2:
                            Parameter.AddValue("Sequential Access");
                            break;
                        case 3:
                            Parameter.AddValue("Random Access");
                            break;
                        case 4:
                            Parameter.AddValue("Supports Writing");
                            break;
                        case 5:
                            Parameter.AddValue("Encryption");
                            break;
                        case 6:
                            Parameter.AddValue("Compression");
                            break;
                        case 7:
                            Parameter.AddValue("Supports Removable Media");
                            break;
                        case 8:
                            Parameter.AddValue("Manual Cleaning");
                            break;
                        case 9:
                            Parameter.AddValue("Automatic Cleaning");
                            break;
                        case 10:
                            Parameter.AddValue("SMART Notification");
                            break;
                        case 11:
                            Parameter.AddValue("Supports Dual Sided Media");
                            break;
                        case 12:
                            Parameter.AddValue("Ejection Prior to Drive Dismount Not Required");
                            break;
                        default:
                            Parameter.AddValue("Unknown");
                            break;
                    }
                }

                // The parameter is attached only when its Values is not null; the CD-ROM
                // constructor attaches its capabilities parameter without this check.
                if (Parameter.Values != null)
                    this.AddParameter(Parameter);
            }
        }
    }
}
