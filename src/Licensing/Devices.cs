using System;
using System.Collections.Generic;

namespace Valrovio.Framework.Licensing
{
    //############################################################################
    //####
    //####     Device structures
    //####
    //############################################################################
    public class Devices
    {
        /// <summary>
        /// Holds devices and serializes them as tab-separated entries of the form name|identifier.
        /// </summary>
        private List<Device> m_arrDevice = new List<Device>();


        /// <summary>
        /// Construct a collection of device structures
        /// </summary>
        public Devices()
        {
        }

        public void Add(Device Device)
        {
            // Contains uses Device.Equals, so a duplicate means the same unique identifier.
            if (m_arrDevice.Contains(Device))
                throw new Exception("Device duplicated.");

            m_arrDevice.Add(Device);
        }

        public void Remove(Device Device)
        {
            if (!m_arrDevice.Contains(Device))
                throw new Exception("Device does not exist.");

            m_arrDevice.Remove(Device);
        }

        public void Swap(Device DeviceToOverwrite, Device DeviceToWrite)
        {
            // IndexOf matches by identifier. If the device is not found, IndexOf returns -1 and
            // the assignment throws.
            m_arrDevice[m_arrDevice.IndexOf(DeviceToOverwrite)] = DeviceToWrite; //--use this only for backup and compatiblity, purchased information upgrades only
        }

        /// <summary>
        /// Decodes an encoded license file segment with encoded device data into an unencoded in-memory device structures
        /// </summary>
        public void Decode(string strDevices)
        {
            // A null or empty input leaves the collection unchanged.
            if (string.IsNullOrEmpty(strDevices))
                return;

            string[] arrDevices = strDevices.Split('\t');
            string[] arrData;
            Device dev;

            foreach (string strDevice in arrDevices)
            {
                arrData = strDevice.Split('|');
                // Each entry needs at least one '|'. An entry without one throws
                // IndexOutOfRangeException, and a '|' inside the name shifts the fields. Decode
                // does not check for duplicates, unlike Add.
                dev = new Device(arrData[0], arrData[1]);
                m_arrDevice.Add(dev);
            }
        }

        /// <summary>
        /// Encodes a collection of devices within a tab-delinieted string
        /// </summary>
        /// <returns>Encoded string of all the devices within the collection</returns>
        public string Encode()
        {
            string[] arrDevices = new string[m_arrDevice.Count];
            int idx = 0;

            foreach (Device dev in m_arrDevice)
            {
                // The entry format must stay name|identifier to round-trip through Decode.
                arrDevices[idx++] = dev.DeviceName + @"|" + dev.UniqueIdentifier;
            }

            return string.Join("\t", arrDevices);
        }

        /// <summary>
        /// Get all the devices within the devices structure
        /// </summary>
        public List<Device> AllDevices
        {
            get { return m_arrDevice; }
        }

        /// <summary>
        /// Get the total number of devices in the device structure.
        /// </summary>
        public int GetTotalNumberofDevices()
        {
            return m_arrDevice.Count;
        }
    }

}
