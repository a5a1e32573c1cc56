/*
 * Writes license keys into a database-backed settings store. Every public path ends in
 * SetLicenseKey, which has Registration build a key string from an expiration date and a quantity
 * using the given byte key. It then saves that string through DBAppSettings under a setting name.
 * Instance methods reuse the connection string and key captured at construction and forward to the
 * static methods. Device-based keys go under one setting name and user-based keys under another;
 * Expire variants set the expiration to today and Activate variants to today plus a number of
 * days.
 */
using Valrovio.Framework.Configuration;
using Valrovio.Framework.Licensing;
using System;

namespace Valrovio.Framework
{
    public class DatabaseLicensing
    {
        private string _ConnectionString;
        private byte[] _key;

        public DatabaseLicensing(string hostedDatabaseConnectionString, byte[] key)
        {
            _ConnectionString = hostedDatabaseConnectionString;
            _key = key;
        }


        public void ExpireDeviceBasedKeysToToday(int licenseQuantity)
        {
            ExpireDeviceBasedKeysToToday(_ConnectionString, _key, licenseQuantity);
        }

        public void ExpireUserBasedKeysToToday(int licenseQuantity)
        {
            ExpireUserBasedKeysToToday(_ConnectionString, _key, licenseQuantity);
        }


        public void ActivateDeviceBasedKeys(int licenseQuantity, int days)
        {
            ActivateDeviceBasedKeys(_ConnectionString, _key, licenseQuantity, days);
        }

        public void ActivateUserBasedKeys(int licenseQuantity, int days)
        {
            ActivateUserBasedKeys(_ConnectionString, _key, licenseQuantity, days);
        }

        public static void ExpireDeviceBasedKeysToToday(string hostedDatabaseConnectionString, byte[] key, int licenseQuantity)
        {
            SetDeviceBasedLicenseKey(hostedDatabaseConnectionString, key, DateTime.Today, licenseQuantity);
        }

        public static void ExpireUserBasedKeysToToday(string hostedDatabaseConnectionString, byte[] key, int licenseQuantity)
        {
            SetUserBasedLicenseKey(hostedDatabaseConnectionString, key, DateTime.Today, licenseQuantity);
        }

        public static void ActivateUserBasedKeys(string hostedDatabaseConnectionString, byte[] key, int licenseQuantity, int days)
        {
            // DateTime.Today has no time part, so days = 30 gives midnight thirty days from today.
            // A negative days gives a past date.
            SetUserBasedLicenseKey(hostedDatabaseConnectionString, key, DateTime.Today.AddDays(days), licenseQuantity);
        }

        public static void ActivateDeviceBasedKeys(string hostedDatabaseConnectionString, byte[] key, int licenseQuantity, int days)
        {
            SetDeviceBasedLicenseKey(hostedDatabaseConnectionString, key, DateTime.Today.AddDays(days), licenseQuantity);
        }

        public static void SetDeviceBasedLicenseKey(string hostedDatabaseConnectionString, byte[] key, DateTime expiration, int licenseQuantity)
        {
            SetLicenseKey(hostedDatabaseConnectionString, key, "RegistrationKey", expiration, licenseQuantity);
        }

        public static void SetUserBasedLicenseKey(string hostedDatabaseConnectionString, byte[] key, DateTime expiration, int licenseQuantity)
        {
            SetLicenseKey(hostedDatabaseConnectionString, key, "UsersRegistrationKey", expiration, licenseQuantity);
        }

        /// <summary>
        /// databaseConfigKey picks which setting receives the key. The two callers pass
        /// RegistrationKey or UsersRegistrationKey.
        /// </summary>
        public static void SetLicenseKey(string hostedDatabaseConnectionString, byte[] key, string databaseConfigKey, DateTime expiration, int licenseQuantity)
        {
            // A new Registration is built on each call from the supplied key bytes.
            Registration reg = new Registration(key);
            string licenseKey = reg.CreateKey(expiration, licenseQuantity);

            DBAppSettings configuration = new DBAppSettings(hostedDatabaseConnectionString);
            configuration.SaveSetting(databaseConfigKey, licenseKey);
        }
    }
}
