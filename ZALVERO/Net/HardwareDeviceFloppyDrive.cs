/*
 * Builds a storage-class hardware device from one instance object's properties. It sets the name
 * from the Name value and adds only manufacturer and model parameters, each when that property is
 * present.
 */
using ZALVERO.Objects;
using System.Collections;

namespace ZALVERO.Net
{
    [System.Serializable()]
    public class HardwareDeviceFloppyDrive : HardwareDevice
    {
        public HardwareDeviceFloppyDrive(WMIInstance Instance)
        {
            SortedList Properties = Instance.GetProperties();

            this.Class = HardwareClass.STORAGE;
            this.Name = Instance.GetString("Name");

            if (Properties.ContainsKey("Manufacturer"))
            {
                HardwareParameter Parameter = new HardwareParameter("Manufacturer");
                Parameter.AddValue(Instance.GetString("Manufacturer"));
                this.AddParameter(Parameter);
            }

            // The Model value is stored under the label "Name", whereas the disk and CD-ROM drives
            // use the label "Model".
            if (Properties.ContainsKey("Model"))
            {
                HardwareParameter Parameter = new HardwareParameter("Name");
                Parameter.AddValue(Instance.GetString("Model"));
                this.AddParameter(Parameter);
            }
        }
    }
}
