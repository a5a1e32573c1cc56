/*
 * Checks how WindowsTimeZones handles its zone list and converts between UTC and local time, using
 * small zones built here, each with one rule that adds an hour from 2000 through 2099. The zones
 * cover daylight time inside one year and daylight that spans the new year, with transitions
 * traced to the minute. WindowsTimeZones keeps its list in static state, so the tests that use the
 * list reset it with InitializeList first; the conversion tests pass their zones in directly.
 */
using System;
using System.Collections.Generic;
using Valrovio.Framework.Helper.DateTimeHelper.TimeZoneHelper;
using Xunit;

namespace Valrovio.Framework.Tests
{
    public class WindowsTimeZonesTests
    {
        /// <summary>
        /// Names come from the id: the standard name is id + " Standard", as StandardTimeZonesList
        /// shows, and the daylight name is id + " Daylight". Any year before 2000 finds no rule.
        /// </summary>
        static TimeZoneItem Zone(string id, double baseHours, TransitionTimeItem start, TransitionTimeItem end)
        {
            AdjustmentRuleItem rule = new AdjustmentRuleItem(start, end, TimeSpan.FromHours(1), new DateTime(2000, 1, 1), new DateTime(2099, 12, 31));
            return new TimeZoneItem(id, id, id + " Standard", TimeSpan.FromHours(baseHours), true, id + " Daylight", new List<AdjustmentRuleItem> { rule });
        }

        /// <summary>
        /// A Sunday transition in the given month and week at the given hour; the hour is carried
        /// in the time part of a year-1 DateTime.
        /// </summary>
        static TransitionTimeItem Floating(int month, int week, int hour)
        {
            return new TransitionTimeItem(1, DayOfWeek.Sunday, false, month, new DateTime(1, 1, 1, hour, 0, 0), week);
        }

        // +01:00, daylight from the last Sunday of March 02:00 to the last Sunday of October 03:00.
        static readonly TimeZoneItem Europe = Zone("Europe", 1, Floating(3, 5, 2), Floating(10, 5, 3));
        // +10:00, daylight from the first Sunday of October to the first Sunday of April.
        static readonly TimeZoneItem South = Zone("South", 10, Floating(10, 1, 2), Floating(4, 1, 3));

        [Fact]
        public void HardCodedList_LookupsAndNames()
        {
            // Clears the static list first. Calling the cached loader twice still gives 84 zones,
            // so the second call doesn't add the list again.
            WindowsTimeZones.InitializeList(new List<TimeZoneItem>());
            WindowsTimeZones.InitializeHardCodedListCached();
            WindowsTimeZones.InitializeHardCodedListCached();

            Assert.Equal(84, WindowsTimeZones.TimeZones.Count);
            Assert.Equal(TimeSpan.FromHours(-11), WindowsTimeZones.FindSystemTimeZoneByStandardName("Samoa Standard Time").BaseUtcOffset);
            Assert.Equal("(GMT+02:00) Beirut-Middle East Standard Time", WindowsTimeZones.FindSystemTimeZoneById("Middle East Standard Time").ToString());
            // An unknown id gives null instead of throwing.
            Assert.Null(WindowsTimeZones.FindSystemTimeZoneById("Mars Standard Time"));
            Assert.Contains("Dateline Standard Time", WindowsTimeZones.StandardTimeZonesList);

            TimeZoneItem gtb = WindowsTimeZones.FindSystemTimeZoneById("GTB Standard Time");
            DateTime summer = new DateTime(2024, 7, 1, 12, 0, 0);
            // For the hard-coded GTB entry, noon in July gives +02:00 whether it is read as UTC or
            // as local time, and converting that UTC noon adds two hours.
            Assert.Equal(TimeSpan.FromHours(2), WindowsTimeZones.GetUTCOffset(summer, gtb));
            Assert.Equal(TimeSpan.FromHours(2), WindowsTimeZones.GetUTCOffsetByLocal(summer, gtb));
            Assert.Equal(new DateTime(2024, 7, 1, 14, 0, 0), WindowsTimeZones.UTCtoLocal(summer, gtb));
        }

        [Fact]
        public void DaylightWithinTheYear()
        {
            Assert.Equal(TimeSpan.FromHours(2), WindowsTimeZones.GetUTCOffset(new DateTime(2024, 7, 1, 12, 0, 0), Europe));
            Assert.Equal(TimeSpan.FromHours(1), WindowsTimeZones.GetUTCOffset(new DateTime(2024, 1, 15, 12, 0, 0), Europe));
            // Daylight starts on Sunday 31 March 2024 at 02:00 local standard time, which is 01:00
            // UTC, so 00:59 UTC is still +1 and 01:00 UTC is already +2.
            Assert.Equal(TimeSpan.FromHours(1), WindowsTimeZones.GetUTCOffset(new DateTime(2024, 3, 31, 0, 59, 0), Europe));
            Assert.Equal(TimeSpan.FromHours(2), WindowsTimeZones.GetUTCOffset(new DateTime(2024, 3, 31, 1, 0, 0), Europe));
            Assert.Equal(new DateTime(2024, 7, 1, 14, 0, 0), WindowsTimeZones.UTCtoLocal(new DateTime(2024, 7, 1, 12, 0, 0), Europe));
            // GetUTCOffsetByLocal takes a local time: 1 July falls in daylight time, and 1
            // December comes after daylight ends on 27 October.
            Assert.Equal(TimeSpan.FromHours(2), WindowsTimeZones.GetUTCOffsetByLocal(new DateTime(2024, 7, 1), Europe));
            Assert.Equal(TimeSpan.FromHours(1), WindowsTimeZones.GetUTCOffsetByLocal(new DateTime(2024, 12, 1), Europe));

            // Daylight runs from the second Sunday of March to the first Sunday of November, so
            // July reads -4 and January reads -5.
            TimeZoneItem west = Zone("West", -5, Floating(3, 2, 2), Floating(11, 1, 2));
            Assert.Equal(TimeSpan.FromHours(-4), WindowsTimeZones.GetUTCOffset(new DateTime(2024, 7, 1, 12, 0, 0), west));
            Assert.Equal(TimeSpan.FromHours(-5), WindowsTimeZones.GetUTCOffset(new DateTime(2024, 1, 15, 12, 0, 0), west));
            // 1999 lies before the rule's start in 2000, so no rule is found and null comes back.
            Assert.Null(WindowsTimeZones.GetRuleByYear(1999, west));
        }

        [Fact]
        public void DaylightSpanningTheNewYear()
        {
            // South's daylight runs from October into April, so mid-January and 1 December both
            // read +11 while July reads +10; the check has to cope with a start that falls later
            // in the year than the end.
            Assert.Equal(TimeSpan.FromHours(11), WindowsTimeZones.GetUTCOffset(new DateTime(2024, 1, 15, 12, 0, 0), South));
            Assert.Equal(TimeSpan.FromHours(10), WindowsTimeZones.GetUTCOffset(new DateTime(2024, 7, 1, 12, 0, 0), South));
            Assert.Equal(TimeSpan.FromHours(11), WindowsTimeZones.GetUTCOffset(new DateTime(2024, 12, 1, 12, 0, 0), South));
            // 12:00 UTC plus 11 hours is 23:00 on the same day.
            Assert.Equal(new DateTime(2024, 1, 15, 23, 0, 0), WindowsTimeZones.UTCtoLocal(new DateTime(2024, 1, 15, 12, 0, 0), South));
            Assert.Equal(TimeSpan.FromHours(11), WindowsTimeZones.GetUTCOffsetByLocal(new DateTime(2024, 1, 15), South));
            Assert.Equal(TimeSpan.FromHours(10), WindowsTimeZones.GetUTCOffsetByLocal(new DateTime(2024, 7, 1), South));

            // -04:00, daylight from the first Sunday of October to the fourth Sunday of March, both at 00:00;
            // in 2021 daylight time ends at 00:00 local daylight time on 28 March, that is 03:00 UTC.
            TimeZoneItem westSouth = Zone("WestSouth", -4, Floating(10, 1, 0), Floating(3, 4, 0));
            Assert.Equal(TimeSpan.FromHours(-3), WindowsTimeZones.GetUTCOffset(new DateTime(2021, 3, 27, 23, 0, 0), westSouth));
            Assert.Equal(TimeSpan.FromHours(-3), WindowsTimeZones.GetUTCOffset(new DateTime(2021, 3, 28, 0, 0, 0), westSouth));
            // 02:45 UTC is 23:45 on 27 March in daylight time, a quarter hour before the end, so
            // the offset is still -3; measuring the end in standard time would move it to 04:00
            // UTC.
            Assert.Equal(TimeSpan.FromHours(-3), WindowsTimeZones.GetUTCOffset(new DateTime(2021, 3, 28, 2, 45, 0), westSouth));
            // 01:45 UTC minus three hours falls on the previous local day, 22:45 on 27 March.
            Assert.Equal(new DateTime(2021, 3, 27, 22, 45, 0), WindowsTimeZones.UTCtoLocal(new DateTime(2021, 3, 28, 1, 45, 0), westSouth));
            // From 03:00 UTC on, daylight is over and the offset is back to -4.
            Assert.Equal(TimeSpan.FromHours(-4), WindowsTimeZones.GetUTCOffset(new DateTime(2021, 3, 28, 3, 0, 0), westSouth));
            Assert.Equal(TimeSpan.FromHours(-4), WindowsTimeZones.GetUTCOffset(new DateTime(2021, 3, 28, 5, 0, 0), westSouth));
        }

        [Fact]
        public void SerializedListRoundTrips()
        {
            // Saves a two-zone list and then clears it, so only the load can bring the zones back.
            WindowsTimeZones.InitializeList(new List<TimeZoneItem> { Europe, South });
            string saved = WindowsTimeZones.SaveTimeZoneListToBase64SerializedString();
            WindowsTimeZones.InitializeList(new List<TimeZoneItem>());

            WindowsTimeZones.LoadTimeZoneListFromBase64SerializedString(saved);
            // The standard-name list keeps the saved order.
            Assert.Equal(new List<string> { "Europe Standard", "South Standard" }, WindowsTimeZones.StandardTimeZonesList);
            Assert.Equal(TimeSpan.FromHours(11), WindowsTimeZones.GetUTCOffset(new DateTime(2024, 1, 15, 12, 0, 0), WindowsTimeZones.FindSystemTimeZoneById("South")));
            Assert.Throws<ArgumentException>(() => WindowsTimeZones.LoadTimeZoneListFromBase64SerializedString(""));
        }
    }
}
