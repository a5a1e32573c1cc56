/*
 * Tests the licensing types built on Registration keys that are bound to a key code. Registration
 * creates a key and reads back its dates, license count, type and unique id. MultiKeyRegistration
 * collects keys and totals their licenses. Devices keeps an ordered, encodable list of machines.
 * LicenseManager combines a Devices list with a MultiKeyRegistration and admits a device only
 * while the keys are valid and seats remain.
 */
using System;
using Valrovio.Framework.Licensing;
using Xunit;

namespace Valrovio.Framework.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// Also used by DataJobsTests to read back keys stored in the database. OtherKeyCode exists
        /// only to show that a key made with one code is refused under another.
        /// </summary>
        internal static readonly byte[] KeyCode = { 0x3A, 0x91, 0x5C, 0x07, 0xE2, 0x4D, 0xB8, 0x16, 0x6F, 0xC3, 0x28, 0x9E, 0x51, 0xA4, 0x0B, 0xD7 };
        static readonly byte[] OtherKeyCode = { 0x11, 0x82, 0x33, 0xC4, 0x55, 0x06, 0x77, 0xE8, 0x99, 0x2A, 0xBB, 0x4C, 0xDD, 0x6E, 0xFF, 0x70 };

        /// <summary>
        /// Builds a key for the given license count that expires the given number of days after
        /// today.
        /// </summary>
        static string Key(int days, int licenses)
        {
            return new Registration(KeyCode).CreateKey(DateTime.Today.AddDays(days), licenses);
        }

        [Fact]
        public void CreateKey_ReadsBackDatesLicensesAndType()
        {
            // The key round-trips both dates and the count. A key created with a license count
            // reads back as KeyType.Limited.
            Registration reg = new Registration(KeyCode, new Registration(KeyCode).CreateKey(new DateTime(2020, 3, 4), new DateTime(2040, 5, 6), 7));

            Assert.True(reg.IsValid());
            Assert.Equal(new DateTime(2020, 3, 4), reg.GetRegisteredDate());
            Assert.Equal(new DateTime(2040, 5, 6), reg.GetExpirationDate());
            Assert.Equal(7, reg.GetNumberofLicenses());
            Assert.Equal(KeyType.Limited, reg.GetKeyType());
            Assert.False(reg.IsExpired);
            Assert.False(reg.IsExpirationNever);
            // The remaining time is measured from today's date, not from the current time of day.
            Assert.Equal(new DateTime(2040, 5, 6) - DateTime.Today, reg.TimeUntilExpiration());
        }

        [Fact]
        public void CreateKey_OtherOverloadsAndSpecialTypes()
        {
            Registration byDays = new Registration(KeyCode, new Registration(KeyCode).CreateKey(30));
            Assert.Equal(DateTime.Today, byDays.GetRegisteredDate());
            Assert.Equal(DateTime.Today.AddDays(30), byDays.GetExpirationDate());
            // The days-only overload gives no count; the key reads back -10001 licenses and
            // KeyType.Trial.
            Assert.Equal(-10001, byDays.GetNumberofLicenses());
            Assert.Equal(KeyType.Trial, byDays.GetKeyType());

            Registration special = new Registration(KeyCode, new Registration(KeyCode).CreateSpecialKeyType(DateTime.Today.AddDays(20000), KeyType.Unlimited));
            Assert.Equal(KeyType.Unlimited, special.GetKeyType());
            // An expiration 20000 days ahead reads as never expiring, while the Limited key in the
            // test above, with its nearer expiration, did not.
            Assert.True(special.IsExpirationNever);

            Registration dated = new Registration(KeyCode, new Registration(KeyCode).CreateSpecialKeyType(new DateTime(2019, 1, 2), new DateTime(2019, 2, 3), KeyType.Trial));
            Assert.Equal(new DateTime(2019, 1, 2), dated.GetRegisteredDate());
            Assert.Equal(KeyType.Trial, dated.GetKeyType());
        }

        [Fact]
        public void UniqueKeys_CarryTheirId()
        {
            Registration maker = new Registration(KeyCode);
            // The unique id is carried inside the key and read back unchanged.
            Assert.Equal("cust-42", new Registration(KeyCode, maker.CreateUniqueKey(DateTime.Today, DateTime.Today.AddDays(9), 3, "cust-42")).GetUniqueId());

            Registration fromToday = new Registration(KeyCode, maker.CreateUniqueKeyFromToday(DateTime.Today.AddDays(9), 4, "u1"));
            Assert.Equal(DateTime.Today, fromToday.GetRegisteredDate());
            Assert.Equal(4, fromToday.GetNumberofLicenses());
            Assert.Equal("u1", fromToday.GetUniqueId());

            Registration special = new Registration(KeyCode, maker.CreateUniqueSpecialKeyType(DateTime.Today.AddDays(9), KeyType.Unlimited, "u2"));
            Assert.Equal(KeyType.Unlimited, special.GetKeyType());
            Assert.Equal("u2", special.GetUniqueId());

            Registration specialDated = new Registration(KeyCode, maker.CreateUniqueSpecialKeyType(new DateTime(2021, 6, 7), DateTime.Today.AddDays(9), KeyType.Trial, "u3"));
            Assert.Equal(new DateTime(2021, 6, 7), specialDated.GetRegisteredDate());
            Assert.Equal("u3", specialDated.GetUniqueId());
        }

        [Fact]
        public void IsExpired_ByExpirationAndByFutureRegistration()
        {
            // A key expiring today already counts as expired, one expiring tomorrow does not, and
            // one registered tomorrow counts as expired before its registration date.
            Assert.True(new Registration(KeyCode, Key(0, 1)).IsExpired);
            Assert.False(new Registration(KeyCode, Key(1, 1)).IsExpired);
            string future = new Registration(KeyCode).CreateKey(DateTime.Today.AddDays(1), DateTime.Today.AddDays(5), 1);
            Assert.True(new Registration(KeyCode, future).IsExpired);
        }

        [Fact]
        public void KeyFromAnotherKeyCode_IsRefused()
        {
            string key = Key(10, 2);
            Registration reg = new Registration(OtherKeyCode);
            // Assigning the property does not check the key. The mismatch shows up only as IsValid
            // false and as throwing getters, whereas the two-argument constructor throws straight
            // away.
            reg.RegistrationKey = key;

            Assert.False(reg.IsValid());
            Assert.ThrowsAny<Exception>(() => reg.GetExpirationDate());
            Assert.ThrowsAny<Exception>(() => reg.GetNumberofLicenses());
            Assert.ThrowsAny<Exception>(() => new Registration(OtherKeyCode, key));
            Assert.ThrowsAny<Exception>(() => new Registration(KeyCode, ""));
            // A Registration with no key is not valid, and asking for its unique id throws.
            Assert.False(new Registration(KeyCode).IsValid());
            Assert.ThrowsAny<Exception>(() => new Registration(KeyCode).GetUniqueId());

            // LicenseManager documents key codes of 8 to 16 bytes.
            byte[] shortKeyCode = { 0x21, 0x43, 0x65, 0x87, 0xA9, 0xCB, 0xED, 0x0F };
            byte[] otherShortKeyCode = { 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC, 0xDE, 0xF0 };
            string shortKey = new Registration(shortKeyCode).CreateKey(DateTime.Today.AddDays(10), 2);
            Assert.Equal(2, new Registration(shortKeyCode, shortKey).GetNumberofLicenses());
            Assert.ThrowsAny<Exception>(() => new Registration(otherShortKeyCode, shortKey));
        }

        [Fact]
        public void MultiKey_AddRemoveEncodeDecode()
        {
            MultiKeyRegistration multi = new MultiKeyRegistration(KeyCode);
            string first = Key(10, 2);
            multi.Add(first);
            multi.Add(new Registration(KeyCode, Key(10, 3)));
            // A second Add of the same key string throws Exception itself, not a subtype.
            Assert.Throws<Exception>(() => multi.Add(first));

            MultiKeyRegistration copy = new MultiKeyRegistration(KeyCode);
            Assert.True(copy.Decode(multi.Encode()));
            Assert.Equal(2, copy.RegistrationKeys.Count);
            // The decoded copy holds both keys: 2 + 3 = 5 licenses.
            Assert.Equal(5, copy.GetTotalNumberofLicenses(true));

            // Remove matches by key value: this is a new Registration object built from the same
            // string.
            copy.Remove(new Registration(KeyCode, first));
            Assert.Equal(3, copy.GetTotalNumberofLicenses(true));
            Assert.Throws<Exception>(() => copy.Remove(new Registration(KeyCode, first)));

            Assert.False(new MultiKeyRegistration(KeyCode).Decode(""));
            // An empty string decodes to false, but an encoding made under another key code
            // throws.
            Assert.ThrowsAny<Exception>(() => new MultiKeyRegistration(OtherKeyCode).Decode(multi.Encode()));
        }

        [Fact]
        public void MultiKey_TotalsSkipExpiredAndStopAtSpecialValues()
        {
            MultiKeyRegistration multi = new MultiKeyRegistration(KeyCode);
            multi.Add(Key(10, 5));
            multi.Add(Key(0, 4));
            // With true, the key that expires today is left out (5). With false, it is counted (5
            // + 4 = 9).
            Assert.Equal(5, multi.GetTotalNumberofLicenses(true));
            Assert.Equal(9, multi.GetTotalNumberofLicenses(false));

            multi.Add(Key(10, -10001));
            multi.Add(Key(10, 3));
            // The total is -10001 rather than the sum 5 + (-10001) + 3.
            Assert.Equal(-10001, multi.GetTotalNumberofLicenses(true));

            MultiKeyRegistration other = new MultiKeyRegistration(KeyCode);
            other.Add(Key(10, 2));
            other.Add(new Registration(KeyCode).CreateSpecialKeyType(DateTime.Today.AddDays(10), KeyType.Unlimited));
            // The Unlimited key turns the total into -10000, replacing the 2 from the limited key.
            Assert.Equal(-10000, other.GetTotalNumberofLicenses(true));
        }

        [Fact]
        public void Devices_AddRemoveSwapEncodeDecode()
        {
            Devices devices = new Devices();
            Device a = Device.GenerateRandomDevice();
            Device b = Device.GenerateRandomDevice("laptop");
            // Generated identifiers are 32 characters long. Each call gives a new device, so two
            // calls never compare equal.
            Assert.Equal(32, a.UniqueIdentifier.Length);
            Assert.Equal("laptop", b.DeviceName);
            Assert.NotEqual(a, Device.GenerateRandomDevice());

            devices.Add(a);
            devices.Add(b);
            // Duplicates are found by identifier alone; a different name does not make the device
            // new.
            Assert.Throws<Exception>(() => devices.Add(new Device("other name", a.UniqueIdentifier)));

            Devices copy = new Devices();
            copy.Decode(devices.Encode());
            Assert.Equal(2, copy.GetTotalNumberofDevices());
            Assert.Equal("laptop", copy.AllDevices[1].DeviceName);
            // Encode and Decode keep the list order, and a decoded device equals the original.
            Assert.Equal(a, copy.AllDevices[0]);

            Device c = new Device("desk", "id-c");
            // Swap puts c at b's index (1) rather than at the end.
            copy.Swap(b, c);
            Assert.Equal(c, copy.AllDevices[1]);
            copy.Remove(a);
            Assert.Equal(1, copy.GetTotalNumberofDevices());
            Assert.Throws<Exception>(() => copy.Remove(a));
            // Removing an absent device throws Exception, and swapping one out throws some
            // exception.
            Assert.ThrowsAny<Exception>(() => copy.Swap(a, b));
        }

        [Fact]
        public void LicenseManager_RegistersWithinSeatsOnly()
        {
            LicenseManager manager = new LicenseManager(KeyCode);
            manager.MultiKeyRegistration.Add(Key(30, 2));
            Device first = Device.GenerateRandomDevice("one");

            Assert.True(manager.ValidLicense());
            Assert.True(manager.RegisterDevice(first));
            Assert.True(manager.DeviceRegistered(new Device("renamed", first.UniqueIdentifier)));
            Assert.True(manager.RegisterDevice(Device.GenerateRandomDevice("two")));
            // The single key gives two seats, and both are now taken.
            Assert.Equal(0, manager.GetRemainingLicenses());
            Assert.False(manager.HasRemainingLicenses());
            Assert.False(manager.RegisterDevice(Device.GenerateRandomDevice("three")));
            // Registering an already registered device succeeds without needing a free seat.
            Assert.True(manager.RegisterDevice(first));
            Assert.False(manager.DeviceRegistered(Device.GenerateRandomDevice()));

            // Rebuilds the manager from the two encoded strings. It restores both the registered
            // devices and the used-up seats.
            LicenseManager reread = new LicenseManager(manager.Devices.Encode(), manager.MultiKeyRegistration.Encode(), KeyCode);
            Assert.True(reread.DeviceRegistered(first));
            Assert.Equal(0, reread.GetRemainingLicenses());
            Assert.False(reread.TrialMode());
        }

        [Fact]
        public void LicenseManager_TrialUnlimitedAndExpired()
        {
            LicenseManager trial = new LicenseManager(new Devices(), new MultiKeyRegistration(KeyCode));
            // With no keys, the license is not valid and no device can register.
            Assert.False(trial.ValidLicense());
            Assert.False(trial.RegisterDevice(Device.GenerateRandomDevice()));

            trial.MultiKeyRegistration.Add(new Registration(KeyCode).CreateKey(DateTime.Today.AddDays(14)));
            Assert.True(trial.TrialMode());
            Assert.True(trial.ValidLicense());
            // A trial key reports -10001 remaining licenses and no remaining seats, yet the loop
            // below registers three devices.
            Assert.Equal(-10001, trial.GetRemainingLicenses());
            Assert.False(trial.HasRemainingLicenses());
            for (int i = 0; i < 3; i++)
            {
                Assert.True(trial.RegisterDevice(Device.GenerateRandomDevice()));
            }

            trial.MultiKeyRegistration.Add(Key(14, 1));
            // Adding a limited key ends trial mode even though the trial key is still present.
            Assert.False(trial.TrialMode());

            LicenseManager expired = new LicenseManager(KeyCode);
            // A key that expired yesterday makes the license invalid and blocks registration.
            expired.MultiKeyRegistration.Add(Key(-1, 5));
            Assert.False(expired.ValidLicense());
            Assert.False(expired.RegisterDevice(Device.GenerateRandomDevice()));
        }
    }
}
