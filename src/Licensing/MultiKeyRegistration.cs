/*
 * Holds a list of Registration objects and converts it to and from one tab-separated string. Every
 * Registration it creates, in Add(string) and Decode, gets the byte array given to the
 * constructor. Add and Remove test membership with the list's Contains, so what counts as a
 * duplicate follows Registration's own equality. Decode adds to the existing list instead of
 * replacing it, and Encode writes the keys back in list order.
 */
using System.Collections.Generic;
using System;

namespace Valrovio.Framework.Licensing
{

    public class MultiKeyRegistration
    {
        private byte[] m_Keycode;


        public List<Registration> RegistrationKeys
        {
            // Returns the field itself, so changes a caller makes to this list show up in Encode
            // and in the license totals.
            get { return m_arrRegistration; }
        }

        private List<Registration> m_arrRegistration = new List<Registration>();

        public MultiKeyRegistration(byte[] Keycode)
        {
            m_Keycode = Keycode;
        }

        public void Add(Registration registration)
        {
            if (m_arrRegistration.Contains(registration))
                throw new Exception("Registration key duplicated.");

            m_arrRegistration.Add(registration);
        }

        public void Add(string RegistrationKey)
        {
            Registration regKey = new Registration(m_Keycode, RegistrationKey);
            if (m_arrRegistration.Contains(regKey))
                throw new Exception("Registration key duplicated.");

            m_arrRegistration.Add(regKey);
        }

        public void Remove(Registration registration)
        {
            if (!m_arrRegistration.Contains(registration))
                throw new Exception("Registration key does not exist.");

            m_arrRegistration.Remove(registration);
        }

        public bool Decode(string strMultiKeyRegistration)
        {
            if (string.IsNullOrEmpty(strMultiKeyRegistration))
                return false;

            // Each tab-separated piece becomes one key; for example, "A\tB" yields two. A trailing
            // tab produces an empty piece, which is handled like any other key.
            string[] arrRegistrationKey = strMultiKeyRegistration.Split('\t');

            Registration regKey;

            foreach (string strRegKey in arrRegistrationKey)
            {
                regKey = new Registration(m_Keycode, strRegKey);
                if (regKey.IsValid())
                    m_arrRegistration.Add(regKey);
                else
                {
                    // Keys added earlier in the same call stay in the list when this throws.
                    throw new Exception("Invalid registration key: " + strRegKey);
                }
            }

            return true;
        }

        public string Encode()
        {
            string[] arrRegKeys = new string[m_arrRegistration.Count];
            int idx = 0;

            foreach (Registration reg in m_arrRegistration)
            {
                arrRegKeys[idx++] = reg.RegistrationKey;
            }

            // This uses the same tab separator that Decode splits on.
            return string.Join("\t", arrRegKeys);
        }

        /// <summary>
        /// Gets the total cumulative number of licenses allowed by all registration keys in this multi-key collection.  The first
        /// key found with -10000 or -10001 licenses returns that value, otherwise the sum total of all keys' total license
        /// numbers is returned.
        /// </summary>
        public int GetTotalNumberofLicenses(bool excludeexpired)
        {
            int numlicense = 0;

            foreach (Registration regkey in this.RegistrationKeys)
            {
                // When excludeexpired is false, expired keys are counted too.
                if(excludeexpired && regkey.IsExpired)
                {
                    //--skip expired keys
                }
                else
                {
                    // The two special values are checked before anything is added. For example,
                    // counts 5 then -10000 return -10000, not -9995, while counts 5 and 3 return
                    // 8.
                    if (regkey.GetNumberofLicenses() == -10000)
                        return -10000;

                    if (regkey.GetNumberofLicenses() == -10001)
                        return -10001;

                    numlicense += regkey.GetNumberofLicenses();
                }
            }

            return numlicense;
        }
    }
}
