using System;
using System.Management;

namespace Valrovio.Framework.Licensing
{
    /// <summary>
    /// Identifies a licensed machine by a display name and a unique identifier. Equality uses only
    /// the identifier.
    /// </summary>
    public class Device
    {
        private string m_strUniqueIdentifier;
        private string m_strDeviceName;


        public Device(string DeviceName, string UniqueIdentifier)
        {
            m_strUniqueIdentifier = UniqueIdentifier;
            m_strDeviceName = DeviceName;
        }

        public override String ToString()
        {
            // Shows the name, so two devices with the same name can look identical while still
            // being different devices.
            return DeviceName; 
        }

        public string UniqueIdentifier
        {
            get { return m_strUniqueIdentifier; }
            set { m_strUniqueIdentifier = value; }
        }

        public string DeviceName
        {
            get { return m_strDeviceName; }
            set { m_strDeviceName = value; }
        }

        /// <summary>
        /// Generates a random device structure
        /// </summary>
        public static Device GenerateRandomDevice()
        {
            Guid g = Guid.NewGuid();
            // Format "N" gives 32 hex digits with no dashes, so the result never contains '|' or a
            // tab, which Devices uses as separators.
            return new Device(g.ToString("N"), g.ToString("N"));
        }

        /// <summary>
        /// Generates a random device structure
        /// </summary>
        /// <param name="deviceName">Name of the device</param>
        public static Device GenerateRandomDevice(string deviceName)
        {
            return new Device(deviceName, Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Generates a machine specific device structure
        /// </summary>
        public static Device GenerateLocalDevice()
        {
            // The identifier is the machine name, the processor id and the baseboard product,
            // joined with ';'. Renaming the machine or replacing either part produces a different
            // device.
            return new Device(Environment.MachineName, 
                            Environment.MachineName 
                            + ";" 
                            + GetManagementValue("Processor", "ProcessorId")
                            + ";" 
                            + GetManagementValue("BaseBoard", "Product"));
        }


        /// <summary>
        /// MS WMI provider to get a complex value from the managment API
        /// </summary>
        /// <param name="TableName">Table name of the query</param>
        /// <param name="MethodName">Method name of the value to retrieve</param>
        private static string GetManagementValue(string TableName, string MethodName)
        {
            // This needs WMI access on the local machine.
            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM Win32_" + TableName);
            String temp = String.Empty;
            ManagementObjectCollection col = mos.Get();

            foreach (ManagementObject mo in col)
            {
                // Only the first object's value is used. The break runs on the next pass, after
                // temp is set.
                if (temp != String.Empty)
                    break;

                // A null property value throws here.
                temp = mo.Properties[MethodName].Value.ToString();
            }
            return temp;
        }

        /// <summary>
        /// Performs an equality operation on an object based on unique identifier only
        /// </summary>
        /// <param name="obj">Object to determine equality with</param>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // Only the identifier is compared, so two devices with different names but the same
            // identifier count as equal. GetHashCode is not overridden.
            if (((Device)obj).UniqueIdentifier == this.UniqueIdentifier)
            {
                return true;
            }

            return false;
        }
    }
}
