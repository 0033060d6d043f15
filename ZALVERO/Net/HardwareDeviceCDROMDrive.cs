/*
 * Turns one instance object into a storage-class hardware device description. The constructor
 * fetches the instance's property list once and sets the device name. Then, for each known
 * property found in that list, it adds a parameter with a readable label and the property's value
 * as a string. The Capabilities property, an array of numeric codes, is translated code by code
 * into descriptive labels and added as one multi-valued parameter.
 */
using ZALVERO.Objects;
using System.Collections;

namespace ZALVERO.Net
{
    [System.Serializable()]
    public class HardwareDeviceCDROMDrive : HardwareDevice
    {
        /// <summary>
        /// All the work happens in the constructor, and parameters are added in the same order as
        /// the checks below.
        /// </summary>
        public HardwareDeviceCDROMDrive(WMIInstance Instance)
        {
            // The list is used only to decide which parameters exist; the values are still read
            // through the instance's typed getters.
            SortedList Properties = Instance.GetProperties();

            this.Class = HardwareClass.STORAGE;
            // Unlike the parameters below, the name is read without first checking the property
            // list.
            this.Name = Instance.GetString("Name");

            if (Properties.ContainsKey("Manufacturer"))
            {
                HardwareParameter Parameter = new HardwareParameter("Manufacturer");
                Parameter.AddValue(Instance.GetString("Manufacturer"));
                this.AddParameter(Parameter);
            }

            // The drive's Name property is reused as the Model parameter, so the device name and
            // this parameter carry the same text.
            if (Properties.ContainsKey("Name"))
            {
                HardwareParameter Parameter = new HardwareParameter("Model");
                Parameter.AddValue(Instance.GetString("Name"));
                this.AddParameter(Parameter);
            }

            // Each SCSI location value is copied as a string under its own label, and any value
            // absent from the property list is left out.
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

            // Each code becomes one value of a single Capabilities parameter, in array order; for
            // example, codes 3 and 7 give "Random Access" then "Supports Removable Media".
            if (Properties.ContainsKey("Capabilities"))
            {
                ushort[] Values = Instance.GetUShortArray("Capabilities");

                HardwareParameter Parameter = new HardwareParameter("Capabilities");

                for (int i = 0; i < Values.Length; i++)
                {
                    switch (System.Convert.ToInt32(Values[i]))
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
                        // Codes outside 2 to 12, including 0 and 1, are recorded as "Unknown"
                        // rather than skipped, so every code in the array still contributes a
                        // value.
                        default:
                            Parameter.AddValue("Unknown");
                            break;
                    }
                }

                // The parameter is added even when the array is empty; the disk drive constructor
                // checks the parameter's Values before adding it.
                this.AddParameter(Parameter);
            }
        }
    }
}
