using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;

namespace Valrovio.Framework.Diagnostics
{
    public class Management
    {
        public static string GetManagementValue(string TableName, string MethodName)
        {
            ManagementObjectSearcher systemClass = new ManagementObjectSearcher("SELECT * FROM Win32_" + TableName);

            string str = string.Empty;
            ManagementObjectCollection objCol = systemClass.Get();
            foreach (ManagementObject manObj in objCol)
            {
                if (str != string.Empty)
                {
                    break;

                }

                str = manObj.Properties[MethodName].Value.ToString();

            }

            return str;
        }

        public static List<PropertyData> GetManagementPropertyDataList(string TableName)
        {
            ManagementObjectSearcher systemClass;

            int counter = 0;

            List<PropertyData> list = new List<PropertyData>();

            systemClass = new ManagementObjectSearcher("SELECT * FROM " + TableName);
            
            foreach (ManagementObject each in systemClass.Get())
            {
                counter++;

                PropertyDataCollection propcol = each.Properties;

                foreach (PropertyData dataItem in propcol)
                {
                    list.Add(dataItem);
                }
            }

            return list;
        }
    }
}
