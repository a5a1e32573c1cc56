using System;
using System.Text;
using System.Xml;
using System.IO;

namespace Valrovio.Framework.Configuration
{
    /// <summary>
    /// The XMLAppSettings class manages the data persistence of configuration settings
    /// in an XML file.
    /// </summary>
    public class XMLAppSettings
    {
        private string m_strPath;
        private string m_strFilename;
        private string m_strConfigPath;

        /// <summary>
        /// Initializes a new instance of the XMLAppSettings class
        /// </summary>
        public XMLAppSettings(string strPath, string strFilename)
        {
            // Settings live in <m_strPath>\<m_strFilename>. The directory and the file are created
            // on construction if they are missing.
            m_strPath = strPath;
            m_strFilename = strFilename;
            InitializeConfigFile();
        }



        /// <summary>
        /// Initialize the config file
        /// </summary>
        private void InitializeConfigFile()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(m_strPath);

            //--If directory doesn't exist then create it
            if (!Directory.Exists(sb.ToString()))
            {
                Directory.CreateDirectory(sb.ToString());
            }

            // The backslash is always added, so m_strPath should not end with one. If it does, the
            // path gets a double separator.
            sb.Append(@"\");
            sb.Append(m_strFilename);

            m_strConfigPath = sb.ToString();



            //--If file doesn't exist then create it
            if (!File.Exists(m_strConfigPath))
            {
                // A missing file gets an empty configuration/appSettings skeleton, so later XPath
                // lookups find the appSettings node.
                StreamWriter sw = new StreamWriter(File.Open(m_strConfigPath, FileMode.Create));
                sw.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                sw.WriteLine("<configuration>");
                sw.WriteLine("  <appSettings>");
                sw.WriteLine("  </appSettings>");
                sw.WriteLine("</configuration>");
                sw.Close();
            }
            else //--If file exists and it's empty, then add in the appsettings structure
            {
                //--Check to see if the xml document is empty (need appsettings, configuration, etc) 
                string xml = File.ReadAllText(m_strConfigPath).Trim();

                // A file that holds only whitespace is treated like a missing file and rewritten
                // with the same skeleton. A file with malformed content is left alone and will
                // throw on Load.
                if (xml == "")
                {
                    StreamWriter sw = new StreamWriter(File.Open(m_strConfigPath, FileMode.Create));
                    sw.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                    sw.WriteLine("<configuration>");
                    sw.WriteLine("  <appSettings>");
                    sw.WriteLine("  </appSettings>");
                    sw.WriteLine("</configuration>");
                    sw.Close();
                }
            }
        }


        /// <summary>
        /// Get the XML data file location
        /// </summary>
        /// <returns>String</returns>
        public string GetConfigFileLocation()
        {
            return m_strConfigPath;
        }

        /// <summary>
        /// Gets a setting from the config file based on the key
        /// </summary>
        /// <param name="strKey">The key of the setting</param>
        /// <param name="strDefault">If setting does not exist use this as the default</param>
        /// <returns>The value of the setting</returns>
        public string GetSetting(string strKey, string strDefault)
        {
            XmlDocument xmldoc = new XmlDocument();
            // With a null resolver, Load does not fetch external DTDs or entities named in the
            // file.
            xmldoc.XmlResolver = null;

            try
            {
                xmldoc.Load(m_strConfigPath);
            }
            catch (XmlException ex)
            {
                throw ex;
            }

            XmlNode val;

            try
            {
                // The key is placed inside double quotes in the XPath. A key that contains a
                // double quote makes the expression invalid, and the catch below then turns that
                // into the default value.
                val = xmldoc.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key=\"" + strKey + "\"]");
            }
            catch
            {
                val = null;
            }

            if (val != null)
            {
                // A matching add element that has no value attribute throws a
                // NullReferenceException here.
                return val.Attributes.GetNamedItem("value").Value;
            }
            else
            {
                return strDefault;
            }
        }

        /// <summary>
        /// Stores a setting to the config file
        /// </summary>
        /// <param name="key">The key of the setting</param>
        /// <param name="val">The value of the setting</param>
        public void SaveSetting(string key, string val)
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.Load(m_strConfigPath);

            // This uses the same XPath as GetSetting, but an invalid expression is not caught here
            // and reaches the caller.
            XmlElement element = (XmlElement)xmldoc.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key=\"" + key + "\"]");
            if (element != null)
            {
                // This assumes the existing element has a value attribute. It does not create one.
                element.Attributes.GetNamedItem("value").Value = val;
            }
            else
            {
                element = xmldoc.CreateElement("add");
                element.SetAttribute("key", key);
                element.SetAttribute("value", val);

                //--Add app settings node if it doesn't exist
                XmlNode appsettings = xmldoc.DocumentElement.SelectSingleNode("/configuration/appSettings");

                if (appsettings != null)
                {
                    appsettings.AppendChild(element);
                }
                else //--Add the configuration node as well as the app settings node
                {
                    // This path runs only when appSettings is missing. If the root element is not
                    // configuration either, the lookup returns null and the append fails, which is
                    // reported as "Could not set value".
                    try
                    {
                        appsettings = xmldoc.DocumentElement.SelectSingleNode("/configuration");
                        appsettings.AppendChild(xmldoc.CreateElement("appSettings"));

                        appsettings = xmldoc.DocumentElement.SelectSingleNode("/configuration/appSettings");
                        appsettings.AppendChild(element);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Could not set value", ex);
                    }
                }
            }

            // The whole document is rewritten on every save. Concurrent writers can overwrite each
            // other's changes.
            xmldoc.Save(m_strConfigPath);
        }

        /// <summary>
        /// Deletes a setting from the config file
        /// </summary>
        /// <param name="key">The key of the setting</param>
        public void DeleteSetting(string key)
        {
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.XmlResolver = null;
            xmldoc.Load(m_strConfigPath);

            XmlElement element = (XmlElement)xmldoc.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key=\"" + key + "\"]");
            if (element != null)
            {
                XmlNode appsettings = xmldoc.DocumentElement.SelectSingleNode("/configuration/appSettings");
                if (appsettings != null)
                    appsettings.RemoveChild(element);
            }

            // The file is saved even when no key matched.
            xmldoc.Save(m_strConfigPath);
        }
    }
}
