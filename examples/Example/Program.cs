/*
 * Runs the licensing library from end to end. One Registration built from the key code creates a
 * two-seat key and a one-seat key with a unique id, and new Registration objects built from each
 * key read back its expiry date or its id. Both keys go into one LicenseManager, which then
 * receives four generated devices, and the program prints after each one whether it was accepted
 * and how many seats remain. The manager's device list and key list are each encoded to a string
 * and saved under their own names in an XML settings file. Those strings are then passed, with the
 * same key code, into a second manager, whose counts and validity are printed.
 */
using System;
using System.IO;
using Valrovio.Framework.Configuration;
using Valrovio.Framework.Licensing;

namespace Example
{
    /// <summary>
    /// A caller of the library: makes keys under its own key code, registers devices until the
    /// seats run out, keeps the licence in an XML settings file and reads it back.
    /// </summary>
    class Program
    {
        // The example program's own key code; a real program keeps its own secret.
        static readonly byte[] s_KeyCode = { 0x4B, 0x17, 0xA2, 0x6E, 0x90, 0x3C, 0xD5, 0x08, 0x71, 0xFE, 0x2B, 0xC6, 0x5D, 0x84, 0x39, 0xE0 };

        static void Main(string[] args)
        {
            Registration maker = new Registration(s_KeyCode);
            string twoSeats = maker.CreateKey(DateTime.Today.AddDays(365), 2);
            string oneSeat = maker.CreateUniqueKeyFromToday(DateTime.Today.AddDays(30), 1, "order-1001");
            Console.WriteLine("Made a 2-seat key expiring " + new Registration(s_KeyCode, twoSeats).GetExpirationDate().ToShortDateString());
            Console.WriteLine("Made a 1-seat key for " + new Registration(s_KeyCode, oneSeat).GetUniqueId());

            LicenseManager manager = new LicenseManager(s_KeyCode);
            manager.MultiKeyRegistration.Add(twoSeats);
            manager.MultiKeyRegistration.Add(oneSeat);

            // The keys carry 2 and 1 seats, 3 in total, so the four attempts go past that total.
            for (int i = 1; i <= 4; i++)
            {
                Device device = Device.GenerateRandomDevice("workstation-" + i);
                bool registered = manager.RegisterDevice(device);
                Console.WriteLine("Register " + device + ": " + (registered ? "registered" : "refused, no seats left") + " (" + manager.GetRemainingLicenses() + " remaining)");
            }

            string folder = Path.Combine(Path.GetTempPath(), "ValrovioExample");
            XMLAppSettings settings = new XMLAppSettings(folder, "license.config");
            settings.SaveSetting("Devices", manager.Devices.Encode());
            settings.SaveSetting("RegistrationKeys", manager.MultiKeyRegistration.Encode());
            Console.WriteLine("Saved the licence to " + settings.GetConfigFileLocation());

            XMLAppSettings reread = new XMLAppSettings(folder, "license.config");
            LicenseManager restored = new LicenseManager(reread.GetSetting("Devices", ""), reread.GetSetting("RegistrationKeys", ""), s_KeyCode);
            Console.WriteLine("Read back " + restored.Devices.GetTotalNumberofDevices() + " devices and "
                + restored.MultiKeyRegistration.RegistrationKeys.Count + " keys; licence valid: " + restored.ValidLicense()
                + ", seats left: " + restored.GetRemainingLicenses());
        }
    }
}
