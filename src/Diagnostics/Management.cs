/*
 * Queries Windows Management Instrumentation with WQL SELECT statements through System.Management.
 * GetManagementValue reads one property from the first suitable object of a Win32_ class.
 * GetManagementPropertyDataList collects every property of every object in a named class into one
 * flat list.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;

namespace Valrovio.Framework.Diagnostics
{
    public class Management
    {
        public static string GetManagementValue(string TableName, string MethodName)
        {
            // TableName gets the Win32_ prefix here, so pass a name such as Processor. The list
            // method below takes the full class name instead.
            using (ManagementObjectSearcher systemClass = new ManagementObjectSearcher("SELECT * FROM Win32_" + TableName))
            {
                string str = string.Empty;
                using (ManagementObjectCollection objCol = systemClass.Get())
                {
                    foreach (ManagementObject manObj in objCol)
                    {
                        // Stops after the first object that produced a non-empty value. A null
                        // property converts to an empty string, so the next object is tried.
                        if (str != string.Empty)
                        {
                            break;

                        }

                        str = Convert.ToString(manObj.Properties[MethodName].Value);

                    }
                }

                return str;
            }
        }

        public static List<PropertyData> GetManagementPropertyDataList(string TableName)
        {
            ManagementObjectSearcher systemClass;

            List<PropertyData> list = new List<PropertyData>();

            using (systemClass = new ManagementObjectSearcher("SELECT * FROM " + TableName))
            using (ManagementObjectCollection objCol = systemClass.Get())
            {
                foreach (ManagementObject each in objCol)
                {
                    PropertyDataCollection propcol = each.Properties;

                    foreach (PropertyData dataItem in propcol)
                    {
                        list.Add(dataItem);
                    }
                }
            }

            return list;
        }
    }
}
