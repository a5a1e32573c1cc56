using System;

namespace Valrovio.Framework.Licensing
{
    /// <summary>
    /// Combines purchased registration keys with registered devices to decide whether the license
    /// is valid and whether another device may be added.
    /// </summary>
    public class LicenseManager
    {
        private Devices m_Devices;
        private MultiKeyRegistration m_MultiKeyRegistration;

        #region Constructors
        /// <summary>
        /// Creates a License manager object with no devices or keys.
        /// </summary>
        /// <param name="KeyCode">The key code that matches the encryption key used to generate the multi key registration that is used for this product.  This key code is 8 to 16 bytes.</param>
        public LicenseManager(byte[] KeyCode)
        {
            m_Devices = new Devices();
            m_MultiKeyRegistration = new MultiKeyRegistration(KeyCode);
        }

        /// <summary>
        /// Creates a License manager using a Devices object and a multi key registration object.  This is used if the devices and registration
        /// keys are already decoded.
        /// </summary>
        /// <param name="devices">Devices object.</param>
        /// <param name="MultiKeyRegistration">Multi key registration object.</param>
        public LicenseManager(Devices devices, MultiKeyRegistration MultiKeyRegistration)
        {
            m_Devices = devices;
            m_MultiKeyRegistration = MultiKeyRegistration;
        }

        /// <summary>
        /// Creates a License manager using encoded devices, registration keys and a key code.
        /// </summary>
        /// <param name="Devices">Coded devices.</param>
        /// <param name="RegistrationKeys">Coded registration keys.</param>
        /// <param name="KeyCode">The key code that matches the encryption key used to generate the multi key registration that is used for this product.  This key code is 8 to 16 bytes.</param>
        public LicenseManager(string Devices, string RegistrationKeys, byte[] KeyCode)
        {
            m_Devices = new Devices();
            m_Devices.Decode(Devices);

            m_MultiKeyRegistration = new MultiKeyRegistration(KeyCode);
            m_MultiKeyRegistration.Decode(RegistrationKeys);
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Checks to see if the given device is registered.
        /// </summary>
        /// <param name="device">Device object we are checking to see if it is registered.</param>
        /// <returns>True if the device is registered, Fales is the device is not registered.</returns>
        public bool DeviceRegistered(Device device)
        {
            // An empty list means nothing is registered, so the lookup is skipped.
            if (m_Devices.AllDevices.Count == 0)
            {
                return false;
            }
            else
            {
                int count = m_Devices.AllDevices.Count;
                // IndexOf relies on Device equality; without value equality only the same instance
                // is found.
                int index = m_Devices.AllDevices.IndexOf(device, 0, count);
                if (index == -1)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Registers a device if it is not already registered.
        /// </summary>
        /// <param name="device">Device we want to register.</param>
        /// <returns>True if device is successfully registered, false if it is not.</returns>
        public bool RegisterDevice(Device device)
        {
            // Computed before the already-registered check so that re-registering an existing
            // device succeeds even when no licenses remain.
            int remainingCoreLicenses = GetRemainingLicenses();
            if (DeviceRegistered(device))
            {
                // device is already registered
                return true;
            }
            else
            {
                // -10000 marks trial and -10001 unlimited; both allow adding a device without
                // counting.
                if (remainingCoreLicenses == -10000 || remainingCoreLicenses == -10001 || remainingCoreLicenses > 0)
                {
                    // unlimited licenses purchased or we are in trial mode or we have remaining licenses.
                    m_Devices.Add(device);
                }
                else
                {
                    // no remaining devices
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Determines whether or not the license is valid.
        /// </summary>
        /// <returns>Return true if license is valid, return false if the license is not valid.</returns>
        public bool ValidLicense()
        {
            // Checks only the purchased total, not devices registered, so a license stays valid
            // even when every seat is taken.
            int remainingCoreLicenses = m_MultiKeyRegistration.GetTotalNumberofLicenses(true);
            if (remainingCoreLicenses == -10000 || remainingCoreLicenses == -10001 || remainingCoreLicenses > 0)
            {
                // unlimited licenses purchased or we are in trial mode or we have remaining licenses.
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Determines if the application is in trial mode.
        /// </summary>
        /// <returns>returns true if the application is in trial mode.</returns>
        public bool TrialMode()
        {
            // Trial holds only when exactly one key exists and it is a trial key; any added key
            // ends trial here.
            if (m_MultiKeyRegistration.RegistrationKeys.Count == 1 && m_MultiKeyRegistration.RegistrationKeys[0].GetKeyType() == KeyType.Trial)
            {
                // registered only one key and the key is a trial key.
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true or false if ther are remaining licenses.
        /// </summary>
        public bool HasRemainingLicenses()
        {
            // Trial (-10000) and unlimited (-10001) are negative, so this returns false for them
            // even though registration is still allowed.
            if (GetRemainingLicenses() > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the number of remaining licenses.
        /// </summary>
        /// <returns>If the user has a trial, returns -10000.  If the user has 
        /// unlimited licenses, returns -10001.  Otherwise, returns the number of 
        /// licenses the user has remaining.</returns>
        public int GetRemainingLicenses()
        {
            // The sentinels are tested before subtracting so they never mix with device counts;
            // for example 5 purchased and 3 devices gives 2.
            int totalLicensesPurchased = m_MultiKeyRegistration.GetTotalNumberofLicenses(true);
            int totalDevicesRegistered = m_Devices.GetTotalNumberofDevices();

            if (totalLicensesPurchased == -10000)
            {
                // trial mode
                return -10000;
            }
            else if (totalLicensesPurchased == -10001)
            {
                //unlimited licenses
                return -10001;
            }
            else
            {
                // Can go negative if more devices were decoded than licenses bought, for example 2
                // purchased and 4 devices gives -2.
                return totalLicensesPurchased - totalDevicesRegistered;
            }
        }

        #endregion

        #region Public Properties
        /// <summary>
        /// returns the Devices object for this License Manager
        /// </summary>
        public Devices Devices
        {
            get
            {
                return m_Devices;
            }
        }

        /// <summary>
        /// Returns the MultiKeyRegistration object for this License Manager.
        /// </summary>
        public MultiKeyRegistration MultiKeyRegistration
        {
            get
            {
                return m_MultiKeyRegistration;
            }
        }
        #endregion
    }
}
