/*
 * Keeps one static list of time zone entries, shared by every caller, and computes UTC offsets
 * from an entry's base offset and its daylight saving adjustment rules. The list is filled either
 * from the built-in table (InitializeHardCodedListCached), from a caller's list (InitializeList),
 * or from a Base64 BinaryFormatter payload that a type-restricting binder checks while it is read.
 * Lookups by ID or standard name then return entries from that list. The offset methods use
 * GetRuleByYear to pick a rule for the year, turn its two transitions into concrete dates of that
 * year with GetTransitionDateFromDateTime, and compare the given date against them. Entries from
 * the built-in table carry no rules, so they always get their base offset.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Valrovio.Framework.Helper.DateTimeHelper.TimeZoneHelper
{
    /// <summary>
    /// Every member is static, so the class is used through its type name and the shared list
    /// below, not through instances.
    /// </summary>
    [Serializable]
    public class WindowsTimeZones
    {
        /// <summary>
        /// Starts empty. Until something fills it, both Find methods return null and
        /// StandardTimeZonesList returns an empty list.
        /// </summary>
        static List<TimeZoneItem> s_listTimeZones;
        /// <summary>
        /// Runs before any static member is used, so the list is never null until
        /// InitializeList(List) stores a caller's reference.
        /// </summary>
        static WindowsTimeZones()
        {
            s_listTimeZones = new List<TimeZoneItem>();
        }

        /// <summary>
        /// In case the time zone list not intiatelized using serialized content calling this
        /// method will intiatialze this list with the current hardcoded list (hard coded into the application)
        /// </summary>
        public static void InitializeHardCodedListCached()
        {
            // A non-empty list, whether built-in or loaded, is kept as it is. An empty one,
            // including an empty list passed to InitializeList, is filled with the built-in table.
            if (s_listTimeZones.Count == 0)
            {
                InitializeList();
            }
        }

        /// <summary>
        /// This method intialize the current list with all available time zones (the list that hard coded into the application)
        /// </summary>
        static void InitializeList()
        {
            // Clearing before adding means the table is never appended twice. If the current list
            // is a caller's object stored by InitializeList(List), that same object is the one
            // filled here.
            s_listTimeZones.Clear();
            // Each entry uses the four-argument constructor. It gets no daylight saving support,
            // an empty daylight name and no adjustment rules, and TimeSpan.Parse turns the last
            // string into the base offset, for example "00:00:00" into zero.
            s_listTimeZones.Add(new TimeZoneItem("Greenwich Standard Time", "(GMT) Casablanca, Monrovia, Reykjavik", "Greenwich Standard Time", "00:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("GMT Standard Time", "(GMT) Greenwich Mean Time : Dublin, Edinburgh, Lisbon, London", "GMT Standard Time", "00:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("W. Europe Standard Time", "(GMT+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna", "W. Europe Standard Time", "01:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Central Europe Standard Time", "(GMT+01:00) Belgrade, Bratislava, Budapest, Ljubljana, Prague", "Central Europe Standard Time", "01:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Romance Standard Time", "(GMT+01:00) Brussels, Copenhagen, Madrid, Paris", "Romance Standard Time", "01:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Central European Standard Time", "(GMT+01:00) Sarajevo, Skopje, Warsaw, Zagreb", "Central European Standard Time", "01:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("W. Central Africa Standard Time", "(GMT+01:00) West Central Africa", "W. Central Africa Standard Time", "01:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Jordan Standard Time", "(GMT+02:00) Amman", "Jordan Standard Time", "02:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("GTB Standard Time", "(GMT+02:00) Athens, Bucharest, Istanbul", "GTB Standard Time", "02:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Middle East Standard Time", "(GMT+02:00) Beirut", "Middle East Standard Time", "02:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Egypt Standard Time", "(GMT+02:00) Cairo", "Egypt Standard Time", "02:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("South Africa Standard Time", "(GMT+02:00) Harare, Pretoria", "South Africa Standard Time", "02:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("FLE Standard Time", "(GMT+02:00) Helsinki, Kyiv, Riga, Sofia, Tallinn, Vilnius", "FLE Standard Time", "02:00:00"));
            // Here the ID and the standard name differ, so FindSystemTimeZoneById needs the first
            // string and FindSystemTimeZoneByStandardName needs the third.
            s_listTimeZones.Add(new TimeZoneItem("Israel Standard Time", "(GMT+02:00) Jerusalem", "Jerusalem Standard Time", "02:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("E. Europe Standard Time", "(GMT+02:00) Minsk", "E. Europe Standard Time", "02:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Namibia Standard Time", "(GMT+02:00) Windhoek", "Namibia Standard Time", "02:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Arabic Standard Time", "(GMT+03:00) Baghdad", "Arabic Standard Time", "03:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Arab Standard Time", "(GMT+03:00) Kuwait, Riyadh", "Arab Standard Time", "03:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Russian Standard Time", "(GMT+03:00) Moscow, St. Petersburg, Volgograd", "Russian Standard Time", "03:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("E. Africa Standard Time", "(GMT+03:00) Nairobi", "E. Africa Standard Time", "03:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Georgian Standard Time", "(GMT+03:00) Tbilisi", "Georgian Standard Time", "03:00:00"));
            // TimeSpan.Parse keeps fractional hours: "03:30:00" becomes 3 h 30 min, which is 3.5
            // in TotalHours when GetUTCOffset calls AddHours.
            s_listTimeZones.Add(new TimeZoneItem("Iran Standard Time", "(GMT+03:30) Tehran", "Iran Standard Time", "03:30:00"));
            s_listTimeZones.Add(new TimeZoneItem("Arabian Standard Time", "(GMT+04:00) Abu Dhabi, Muscat", "Arabian Standard Time", "04:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Azerbaijan Standard Time", "(GMT+04:00) Baku", "Azerbaijan Standard Time", "04:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Caucasus Standard Time", "(GMT+04:00) Yerevan", "Caucasus Standard Time", "04:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Afghanistan Standard Time", "(GMT+04:30) Kabul", "Afghanistan Standard Time", "04:30:00"));
            s_listTimeZones.Add(new TimeZoneItem("Ekaterinburg Standard Time", "(GMT+05:00) Ekaterinburg", "Ekaterinburg Standard Time", "05:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("West Asia Standard Time", "(GMT+05:00) Islamabad, Karachi, Tashkent", "West Asia Standard Time", "05:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("India Standard Time", "(GMT+05:30) Chennai, Kolkata, Mumbai, New Delhi", "India Standard Time", "05:30:00"));
            s_listTimeZones.Add(new TimeZoneItem("Sri Lanka Standard Time", "(GMT+05:30) Sri Jayawardenepura", "Sri Lanka Standard Time", "05:30:00"));
            // A quarter-hour offset: "05:45:00" parses to 5 h 45 min, which is 5.75 in TotalHours.
            s_listTimeZones.Add(new TimeZoneItem("Nepal Standard Time", "(GMT+05:45) Kathmandu", "Nepal Standard Time", "05:45:00"));
            s_listTimeZones.Add(new TimeZoneItem("N. Central Asia Standard Time", "(GMT+06:00) Almaty, Novosibirsk", "N. Central Asia Standard Time", "06:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Central Asia Standard Time", "(GMT+06:00) Astana, Dhaka", "Central Asia Standard Time", "06:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Myanmar Standard Time", "(GMT+06:30) Yangon (Rangoon)", "Myanmar Standard Time", "06:30:00"));
            s_listTimeZones.Add(new TimeZoneItem("SE Asia Standard Time", "(GMT+07:00) Bangkok, Hanoi, Jakarta", "SE Asia Standard Time", "07:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("North Asia Standard Time", "(GMT+07:00) Krasnoyarsk", "North Asia Standard Time", "07:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("China Standard Time", "(GMT+08:00) Beijing, Chongqing, Hong Kong, Urumqi", "China Standard Time", "08:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("North Asia East Standard Time", "(GMT+08:00) Irkutsk, Ulaan Bataar", "North Asia East Standard Time", "08:00:00"));
            // As with the Israel entry, the ID and the standard name differ.
            s_listTimeZones.Add(new TimeZoneItem("Singapore Standard Time", "(GMT+08:00) Kuala Lumpur, Singapore", "Malay Peninsula Standard Time", "08:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("W. Australia Standard Time", "(GMT+08:00) Perth", "W. Australia Standard Time", "08:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Taipei Standard Time", "(GMT+08:00) Taipei", "Taipei Standard Time", "08:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Tokyo Standard Time", "(GMT+09:00) Osaka, Sapporo, Tokyo", "Tokyo Standard Time", "09:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Korea Standard Time", "(GMT+09:00) Seoul", "Korea Standard Time", "09:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Yakutsk Standard Time", "(GMT+09:00) Yakutsk", "Yakutsk Standard Time", "09:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Cen. Australia Standard Time", "(GMT+09:30) Adelaide", "Cen. Australia Standard Time", "09:30:00"));
            s_listTimeZones.Add(new TimeZoneItem("AUS Central Standard Time", "(GMT+09:30) Darwin", "AUS Central Standard Time", "09:30:00"));
            s_listTimeZones.Add(new TimeZoneItem("E. Australia Standard Time", "(GMT+10:00) Brisbane", "E. Australia Standard Time", "10:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("AUS Eastern Standard Time", "(GMT+10:00) Canberra, Melbourne, Sydney", "AUS Eastern Standard Time", "10:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("West Pacific Standard Time", "(GMT+10:00) Guam, Port Moresby", "West Pacific Standard Time", "10:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Tasmania Standard Time", "(GMT+10:00) Hobart", "Tasmania Standard Time", "10:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Vladivostok Standard Time", "(GMT+10:00) Vladivostok", "Vladivostok Standard Time", "10:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Central Pacific Standard Time", "(GMT+11:00) Magadan, Solomon Is., New Caledonia", "Central Pacific Standard Time", "11:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("New Zealand Standard Time", "(GMT+12:00) Auckland, Wellington", "New Zealand Standard Time", "12:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Fiji Standard Time", "(GMT+12:00) Fiji, Kamchatka, Marshall Is.", "Fiji Standard Time", "12:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Tonga Standard Time", "(GMT+13:00) Nuku'alofa", "Tonga Standard Time", "13:00:00"));
            // A leading minus gives a negative TimeSpan, so "-01:00:00" becomes minus one hour. A
            // negative base offset is what makes GetUTCOffset take its useutctime path.
            s_listTimeZones.Add(new TimeZoneItem("Azores Standard Time", "(GMT-01:00) Azores", "Azores Standard Time", "-01:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Cape Verde Standard Time", "(GMT-01:00) Cape Verde Is.", "Cape Verde Standard Time", "-01:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Mid-Atlantic Standard Time", "(GMT-02:00) Mid-Atlantic", "Mid-Atlantic Standard Time", "-02:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("E. South America Standard Time", "(GMT-03:00) Brasilia", "E. South America Standard Time", "-03:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("SA Eastern Standard Time", "(GMT-03:00) Buenos Aires, Georgetown", "SA Eastern Standard Time", "-03:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Greenland Standard Time", "(GMT-03:00) Greenland", "Greenland Standard Time", "-03:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Montevideo Standard Time", "(GMT-03:00) Montevideo", "Montevideo Standard Time", "-03:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Newfoundland Standard Time", "(GMT-03:30) Newfoundland", "Newfoundland Standard Time", "-03:30:00"));
            s_listTimeZones.Add(new TimeZoneItem("Atlantic Standard Time", "(GMT-04:00) Atlantic Time (Canada)", "Atlantic Standard Time", "-04:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("SA Western Standard Time", "(GMT-04:00) La Paz", "SA Western Standard Time", "-04:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Central Brazilian Standard Time", "(GMT-04:00) Manaus", "Central Brazilian Standard Time", "-04:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Pacific SA Standard Time", "(GMT-04:00) Santiago", "Pacific SA Standard Time", "-04:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Venezuela Standard Time", "(GMT-04:30) Caracas", "Venezuela Standard Time", "-04:30:00"));
            s_listTimeZones.Add(new TimeZoneItem("SA Pacific Standard Time", "(GMT-05:00) Bogota, Lima, Quito, Rio Branco", "SA Pacific Standard Time", "-05:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Eastern Standard Time", "(GMT-05:00) Eastern Time (US & Canada)", "Eastern Standard Time", "-05:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("US Eastern Standard Time", "(GMT-05:00) Indiana (East)", "US Eastern Standard Time", "-05:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Central America Standard Time", "(GMT-06:00) Central America", "Central America Standard Time", "-06:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Central Standard Time", "(GMT-06:00) Central Time (US & Canada)", "Central Standard Time", "-06:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Central Standard Time (Mexico)", "(GMT-06:00) Guadalajara, Mexico City, Monterrey", "Central Standard Time (Mexico)", "-06:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Canada Central Standard Time", "(GMT-06:00) Saskatchewan", "Canada Central Standard Time", "-06:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("US Mountain Standard Time", "(GMT-07:00) Arizona", "US Mountain Standard Time", "-07:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Mountain Standard Time (Mexico)", "(GMT-07:00) Chihuahua, La Paz, Mazatlan", "Mountain Standard Time (Mexico)", "-07:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Mountain Standard Time", "(GMT-07:00) Mountain Time (US & Canada)", "Mountain Standard Time", "-07:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Pacific Standard Time", "(GMT-08:00) Pacific Time (US & Canada)", "Pacific Standard Time", "-08:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Pacific Standard Time (Mexico)", "(GMT-08:00) Tijuana, Baja California", "Pacific Standard Time (Mexico)", "-08:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Alaskan Standard Time", "(GMT-09:00) Alaska", "Alaskan Standard Time", "-09:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Hawaiian Standard Time", "(GMT-10:00) Hawaii", "Hawaiian Standard Time", "-10:00:00"));
            s_listTimeZones.Add(new TimeZoneItem("Samoa Standard Time", "(GMT-11:00) Midway Island, Samoa", "Samoa Standard Time", "-11:00:00"));
            // Last of the 84 table entries, which fits within the capacity of 100 that
            // StandardTimeZonesList preallocates.
            s_listTimeZones.Add(new TimeZoneItem("Dateline Standard Time", "(GMT-12:00) International Date Line West", "Dateline Standard Time", "-12:00:00"));

        }

        /// <summary>
        /// Intializes the list with a new given buffer
        /// </summary>
        /// <param name="TimeZoneList">The new list to load to the time zone class</param>
        public static void InitializeList(List<TimeZoneItem> TimeZoneList)
        {
            // Only the reference is stored, with no copy. Later changes the caller makes to that
            // list show up in every lookup, and any earlier list, the built-in one included, is
            // dropped.
            s_listTimeZones = TimeZoneList;
        }

        /// <summary>
        /// Return the UTC offset of the given Time zone according to the given local date
        /// </summary>
        /// <param name="datelocal"></param>
        /// <param name="timezone"></param>
        /// <returns></returns>
        public static TimeSpan GetUTCOffsetByLocal(DateTime datelocal, TimeZoneItem timezone)
        {
            // The rule is chosen by the calendar year of the local date, so a date in a year with
            // no rule falls back to the base offset.
            AdjustmentRuleItem rule = GetRuleByYear(datelocal.Year, timezone);
            if (rule == null)
            {
                // Reached when the entry has no rule list at all, as with every built-in entry, or
                // when no rule's year range covers the year.
                return timezone.BaseUtcOffset;
            }
            // Both transitions become wall-clock dates in the year of datelocal, so they are
            // compared directly with the local value.
            DateTime startdaylightsavingstime = GetTransitionDateFromDateTime(datelocal, rule.TransitionStart);
            DateTime enddaylightsavingstime = GetTransitionDateFromDateTime(datelocal, rule.TransitionEnd);
            // A start later than the end means the daylight period wraps the year boundary. It
            // runs from start to year end and from year start to end.
            if (startdaylightsavingstime > enddaylightsavingstime)
            {
                // In the wrapped case only the gap [end, start) is standard time. For example,
                // with start Oct 6 02:00 and end Apr 7 03:00, Jul 1 is standard and Jan 15 gets
                // BaseUtcOffset + DaylightDelta.
                if (datelocal < startdaylightsavingstime && datelocal >= enddaylightsavingstime)
                {
                    return timezone.BaseUtcOffset;
                }
                return timezone.BaseUtcOffset + rule.DaylightDelta;
            }
            // The interval is half-open: the start instant already counts as daylight time, and
            // the end instant is back on standard time.
            if (datelocal >= startdaylightsavingstime && datelocal < enddaylightsavingstime)
            {
                return timezone.BaseUtcOffset + rule.DaylightDelta;
            }
            return timezone.BaseUtcOffset;
        }

        /// <summary>
        /// Return the UTC offset for the given UTC date
        /// </summary>
        /// <param name="dateutc"></param>
        /// <param name="timezone"></param>
        /// <returns></returns>
        public static TimeSpan GetUTCOffset(DateTime dateutc, TimeZoneItem timezone)
        {
            // The first rule check uses the UTC year. If no rule exists, the base offset is
            // returned before any candidate local time is built.
            AdjustmentRuleItem rule = GetRuleByYear(dateutc.Year, timezone);
            if (rule == null)
            {
                return timezone.BaseUtcOffset;
            }
            DateTime startdaylightsavingstime = GetTransitionDateFromDateTime(dateutc, rule.TransitionStart);
            DateTime enddaylightsavingstime = GetTransitionDateFromDateTime(dateutc, rule.TransitionEnd);

            DateTime utcdatewithdaylightsavings;
            TimeSpan timespanwithdaylightsavings;
            DateTime utcdatewithoutdaylightsavings;
            TimeSpan timespanwithoutdaylightsavings;
            bool useutctime = false;
            // Holds the candidate local time whose year decides which rule and which transition
            // dates are used below.
            DateTime localdatetouse;

            // Despite the utc in their names, these two are local wall-clock candidates: dateutc
            // plus the daylight offset, and dateutc plus the standard offset. For example, with a
            // base of -5 h and a delta of 1 h, 08:00 UTC gives 04:00 and 03:00.
            utcdatewithdaylightsavings = dateutc.AddHours(timezone.BaseUtcOffset.TotalHours + rule.DaylightDelta.TotalHours);
            timespanwithdaylightsavings = timezone.BaseUtcOffset + rule.DaylightDelta;
            utcdatewithoutdaylightsavings = dateutc.AddHours(timezone.BaseUtcOffset.TotalHours);
            timespanwithoutdaylightsavings = timezone.BaseUtcOffset;
            // dateutc is later than its standard-time local value exactly when BaseUtcOffset is
            // negative. The same comparison is repeated in the branches below as the test for a
            // zone west of UTC.
            if (dateutc > utcdatewithoutdaylightsavings)
            {
                useutctime = true;
            }

            if (useutctime)
            {
                // The rule is looked up again by the year of the candidate local time, because
                // near New Year it can differ from the UTC year. For example, 2024-01-01 03:00 UTC
                // with a -5 h base gives 2023-12-31 22:00, so the 2023 rule applies.
                rule = GetRuleByYear(utcdatewithoutdaylightsavings.Year, timezone);
                localdatetouse = utcdatewithoutdaylightsavings;
            }
            else
            {
                rule = GetRuleByYear(utcdatewithdaylightsavings.Year, timezone);
                localdatetouse = utcdatewithdaylightsavings;
            }
            // Transition dates are rebuilt in the candidate's year. The rule from the lookup above
            // is dereferenced here directly.
            startdaylightsavingstime = GetTransitionDateFromDateTime(localdatetouse, rule.TransitionStart);
            enddaylightsavingstime = GetTransitionDateFromDateTime(localdatetouse, rule.TransitionEnd);

            // In this wrapped case, the three branches below split dateutc into after start,
            // between end and start, and before end. Because start is later than end, every value
            // falls into one of them.
            if (startdaylightsavingstime > enddaylightsavingstime)
            {
                // dateutc is compared with the transition wall-clock times, and the inner checks
                // on the candidate local times then settle the offset.
                if (dateutc >= startdaylightsavingstime)
                {
                    // West of UTC, the local standard time lags dateutc, so it may not have
                    // reached the start transition yet.
                    if (dateutc > utcdatewithoutdaylightsavings)
                    {
                        // The standard-time local value is still before the start, so daylight
                        // time has not begun locally.
                        if (utcdatewithoutdaylightsavings < startdaylightsavingstime)
                        {
                            return timespanwithoutdaylightsavings;
                        }
                        return timespanwithdaylightsavings;
                    }
                    // With a zero or positive base, the local time is at or after dateutc, so it
                    // is also past the start and daylight time applies.
                    return timespanwithdaylightsavings;
                }
                else if (dateutc < startdaylightsavingstime && dateutc >= enddaylightsavingstime)
                {
                    // Between end and start, west of UTC: if the daylight local value is still
                    // before the end transition, daylight time has not yet ended locally.
                    if (dateutc > utcdatewithoutdaylightsavings)
                    {
                        if (utcdatewithdaylightsavings < enddaylightsavingstime)
                        {
                            return timespanwithdaylightsavings;
                        }
                        return timespanwithoutdaylightsavings;
                    }
                    // With a zero or positive base, the standard local value may already have
                    // crossed the next start transition, which switches to daylight time.
                    if (utcdatewithoutdaylightsavings >= startdaylightsavingstime)
                    {
                        return timespanwithdaylightsavings;
                    }
                    return timespanwithoutdaylightsavings;
                }
                else if (dateutc < enddaylightsavingstime)
                {
                    // Before the end transition, west of UTC: the local time lags dateutc, so it
                    // is still inside the daylight period.
                    if (dateutc > utcdatewithoutdaylightsavings)
                    {
                        return timespanwithdaylightsavings;
                    }
                    // East of UTC or at zero offset, the daylight local value may already be past
                    // the end transition, which returns to standard time.
                    if (utcdatewithdaylightsavings >= enddaylightsavingstime)
                    {
                        return timespanwithoutdaylightsavings;
                    }
                    return timespanwithdaylightsavings;
                }
            }
            else
            {
                // Non-wrapped rule, or start equal to end, where this first interval is empty. For
                // example, a -5 h base with a 1 h delta, start Mar 10 02:00 and end Nov 3 02:00,
                // and dateutc Mar 10 08:00 lands here.
                if (dateutc >= startdaylightsavingstime && dateutc < enddaylightsavingstime)
                {
                    // Continuing the example: the base is negative, and the standard local value
                    // Mar 10 03:00 is at or after the 02:00 start, so the result is -4 h.
                    if (dateutc > utcdatewithoutdaylightsavings)
                    {
                        if (utcdatewithoutdaylightsavings >= startdaylightsavingstime)
                        {
                            return timespanwithdaylightsavings;
                        }
                        return timespanwithoutdaylightsavings;
                    }
                    // Not west of UTC: the daylight local value can already be past the end, which
                    // means standard time.
                    if (utcdatewithdaylightsavings >= enddaylightsavingstime)
                    {
                        return timespanwithoutdaylightsavings;
                    }
                    return timespanwithdaylightsavings;
                }
                else if (dateutc < startdaylightsavingstime)
                {
                    // dateutc is still before the start, but the standard local value may already
                    // have reached it when the offset is positive, for example +2 h.
                    if (utcdatewithoutdaylightsavings >= startdaylightsavingstime)
                    {
                        return timespanwithdaylightsavings;
                    }
                    return timespanwithoutdaylightsavings;
                }
                else if (dateutc >= enddaylightsavingstime)
                {
                    // The comparison is >= here rather than >, so a zero base offset takes this
                    // path together with negative ones.
                    if (dateutc >= utcdatewithoutdaylightsavings)
                    {
                        // If the daylight local value is still before the end transition, daylight
                        // time is still in force locally.
                        if (utcdatewithdaylightsavings < enddaylightsavingstime)
                        {
                            return timespanwithdaylightsavings;
                        }
                        return timespanwithoutdaylightsavings;
                    }
                    // With a positive base, the standard local value decides whether the end has
                    // been reached locally.
                    if (utcdatewithoutdaylightsavings >= enddaylightsavingstime)
                    {
                        return timespanwithoutdaylightsavings;
                    }
                    return timespanwithdaylightsavings;
                }
            }
            // Each branch above returns for every ordering of dateutc, start and end, so no input
            // reaches this line. It only closes the method.
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Converts a given UTC date to Local   date according to the given time zone
        /// </summary>
        /// <param name="dateutc"></param>
        /// <param name="timezone"></param>
        /// <returns></returns>
        public static DateTime UTCtoLocal(DateTime dateutc, TimeZoneItem timezone)
        {
            // first we need to determine the time in the given timezone of the given UTC
            TimeSpan timeoffset = GetUTCOffset(dateutc, timezone);

            // no we know the UTC offset and we can convert it easily
            return dateutc.Add(timeoffset);
        }

        /// <summary>
        /// Finds a certain time zone object using its standard name as a key
        /// </summary>
        /// <param name="standardname">Standard name of a time zone</param>
        /// <returns>A time zone object or null if not found</returns>
        public static TimeZoneItem FindSystemTimeZoneByStandardName(string standardname)
        {
            // List.Find returns the first entry whose StandardName matches by ordinal,
            // case-sensitive string equality, or null when none does. When names are duplicated,
            // the earliest entry wins.
            return s_listTimeZones.Find(timezoneitem => timezoneitem.StandardName == standardname);
        }

        /// <summary>
        /// Finds a certain time zone object using its name as a key
        /// </summary>
        /// <param name="id">the id of a time zone object</param>
        /// <returns>A time zone object or null if not found</returns>
        public static TimeZoneItem FindSystemTimeZoneById(string id)
        {
            // Same lookup keyed on ID, with the first match returned, or null when none matches.
            return s_listTimeZones.Find(timezoneitem => timezoneitem.ID == id);
        }

        /// <summary>
        /// Return the list of standard time zones names!
        /// </summary>
        public static List<string> StandardTimeZonesList
        {
            // A new list is built on every read, so callers may change it without touching the
            // shared time zone list.
            get
            {
                // Names are copied in list order. If a loaded list has more than 100 entries, the
                // list simply grows.
                List<string> listTimeZoneNames = new List<string>(100); // Pre-allocated list with capacity (100) to avoid re-size during insert

                foreach (TimeZoneItem timezoneitem in s_listTimeZones)
                {
                    listTimeZoneNames.Add(timezoneitem.StandardName);
                }

                return listTimeZoneNames;
            }
        }

        /// <summary>
        /// Returns the current loaded time zone list
        /// </summary>
        public static List<TimeZoneItem> TimeZones
        {
            // Returns the live shared list, not a copy. Adding or removing items through it
            // changes what every lookup and the serializer see.
            get { return s_listTimeZones; }
        }

        /// <summary>
        /// Saves the List of time zones to a base 64 encoded string serialization 
        /// </summary>
        /// <returns></returns>
        public static string SaveTimeZoneListToBase64SerializedString()
        {
            // Serializes whatever the list holds at the moment, so an uninitialized list produces
            // a payload for an empty list.
            BinaryFormatter binaryformatterinstance = new BinaryFormatter();
            System.IO.MemoryStream memstrmtimezonebuffer = new System.IO.MemoryStream();
            binaryformatterinstance.Serialize(memstrmtimezonebuffer, TimeZones);
            // ToArray copies the written bytes out, so the stream can be disposed before the
            // Base64 conversion.
            byte[] timezoneserializedtoreturn = memstrmtimezonebuffer.ToArray();
            memstrmtimezonebuffer.Dispose(); // Disposing the serialization stream
            return Convert.ToBase64String(timezoneserializedtoreturn);
        }

        /// <summary>
        /// Load previously saved timezone list from a base 64 encoded string serialized
        /// </summary>
        /// <param name="ListTimeZonesSerialized">The Base64 encoded string contains the serialized list of time zones</param>
        /// <example>
        /// WindowsTimeZones.LoadTimeZoneListFromBase64SerializedString(stringResult);
        /// </example>
        public static void LoadTimeZoneListFromBase64SerializedString(string ListTimeZonesSerialized)
        {
            // Null or empty input is rejected before decoding. Text that is not valid Base64 makes
            // Convert.FromBase64String throw FormatException.
            if (String.IsNullOrEmpty(ListTimeZonesSerialized))
            {
                throw new ArgumentException("A null or empty value is not allowd for LoadTimeZoneListFromString", "ListTimeZonesSerialized");
            }
            byte[] serializedtimezonestringasbytes = Convert.FromBase64String(ListTimeZonesSerialized);
            System.IO.MemoryStream memstrmtimezonebuffer = new System.IO.MemoryStream(serializedtimezonestringasbytes);
            memstrmtimezonebuffer.Position = 0;
            BinaryFormatter binaryformatterinstance = new BinaryFormatter();
            // The binder checks every type name in the payload before an object of that type is
            // created. A name outside its allowed set aborts the read with SerializationException.
            binaryformatterinstance.Binder = new TimeZoneListBinder();
            // The list is replaced only after Deserialize and the cast succeed, so a failing
            // payload leaves the current list untouched. A root object that is not a
            // List<TimeZoneItem> throws InvalidCastException.
            InitializeList((List<TimeZoneItem>)binaryformatterinstance.Deserialize(memstrmtimezonebuffer));
        }

        /// <summary>
        /// Restricts deserialization to the types that make up a time zone list
        /// </summary>
        sealed class TimeZoneListBinder : SerializationBinder
        {
            /// <summary>
            /// Covers the two list types, the three item classes, and the struct and primitive
            /// types their fields use. DayOfWeek, for example, is the type of a TransitionTimeItem
            /// field.
            /// </summary>
            static readonly Type[] s_allowedTypes = new Type[]
            {
                typeof(List<TimeZoneItem>), typeof(List<AdjustmentRuleItem>), typeof(TimeZoneItem),
                typeof(AdjustmentRuleItem), typeof(TransitionTimeItem), typeof(TimeSpan), typeof(DateTime),
                typeof(DayOfWeek), typeof(string), typeof(int), typeof(bool)
            };

            /// <summary>
            /// The formatter calls this once for each type name it meets in the stream, and the
            /// type returned is the one it instantiates.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Passing false makes Type.GetType return null instead of throwing. The second
                // attempt, with the bare type name, runs only when the assembly-qualified name
                // does not resolve.
                Type type = Type.GetType(typeName + ", " + assemblyName, false) ?? Type.GetType(typeName, false);
                // A List<T> stores its items in a T[] that is serialized with it, so arrays are
                // judged by their element type. A TimeZoneItem[] passes, while an object[] does
                // not.
                Type elementtype = (type != null && type.IsArray) ? type.GetElementType() : type;
                // A null element type means the name could not be resolved, and that is rejected
                // the same way as a type outside the list.
                if (elementtype == null || Array.IndexOf(s_allowedTypes, elementtype) < 0)
                {
                    throw new SerializationException("Unexpected type in the serialized time zone list: " + typeName);
                }
                // The resolved type itself is returned, the array type rather than its element
                // type, so the formatter builds the exact object it recorded.
                return type;
            }
        }

        /// <summary>
        /// Maps days in Monday-first order, from Monday = 1 to Sunday = 7, unlike the DayOfWeek
        /// enum where Sunday is 0. A value outside the seven named days throws.
        /// </summary>
        static int ConvertToInt32(DayOfWeek dow)
        {
            switch (dow)
            {
                case DayOfWeek.Monday: return 1;
                case DayOfWeek.Tuesday: return 2;
                case DayOfWeek.Wednesday: return 3;
                case DayOfWeek.Thursday: return 4;
                case DayOfWeek.Friday: return 5;
                case DayOfWeek.Saturday: return 6;
                case DayOfWeek.Sunday: return 7;
                default: throw new InvalidOperationException("Caught an unhandled day of the week while trying to convert it to an integer.");
            }
        }

        /// <summary>
        /// The transition date always uses the year of the date argument. TimeOfDay contributes
        /// only its hour, minute and second, and the result carries no DateTimeKind.
        /// </summary>
        static DateTime GetTransitionDateFromDateTime(DateTime date, TransitionTimeItem TransitionTime)
        {
            DateTime monthdate = new DateTime(date.Year, TransitionTime.Month, 1, 0, 0, 0, DateTimeKind.Local);
            DateTime dtDateResult;
            if (TransitionTime.IsFixedDateRule)
            {
                // A fixed-date rule uses Month and Day literally. A day that does not exist in
                // that month and year makes the DateTime constructor throw.
                dtDateResult = new DateTime(date.Year, TransitionTime.Month, TransitionTime.Day, TransitionTime.TimeOfDay.Hour, TransitionTime.TimeOfDay.Minute, TransitionTime.TimeOfDay.Second);
            }
            else if (TransitionTime.Week == 5)
            {
                // Week 5 means the last such weekday of the month. The first of the next month
                // minus one day is the month's last day, for example Oct 31 2024, a Thursday.
                DateTime dt = monthdate.AddMonths(1);
                // Stepping back from Oct 31 2024 to a Sunday gives Oct 27.
                DateTime twdt = LastDayOccurance(dt.AddDays(-1), TransitionTime.DayOfWeek);
                dtDateResult = new DateTime(twdt.Year, twdt.Month, twdt.Day, TransitionTime.TimeOfDay.Hour, TransitionTime.TimeOfDay.Minute, TransitionTime.TimeOfDay.Second);
            }
            else
            {
                // For week n the search starts on day 1 + (n-1)*7 and moves forward to the wanted
                // weekday. For week 2 of March 2024, Fri Mar 8 moves to Sunday Mar 10.
                DateTime dt = FirstDayOccurance(monthdate.AddDays((TransitionTime.Week - 1) * 7), TransitionTime.DayOfWeek);
                dtDateResult = new DateTime(dt.Year, dt.Month, dt.Day, TransitionTime.TimeOfDay.Hour, TransitionTime.TimeOfDay.Minute, TransitionTime.TimeOfDay.Second);
            }

            return dtDateResult;
        }

        /// <summary>
        /// Return the adjustment rule item of a given time zone in a certain year
        /// </summary>
        /// <param name="year"></param>
        /// <param name="timezone"></param>
        /// <returns></returns>
        public static AdjustmentRuleItem GetRuleByYear(int year, TimeZoneItem timezone)
        {
            // A null rule list, which every built-in entry has, means no rule.
            List<AdjustmentRuleItem> items = timezone.GetAdjustmentRules();
            if (items == null)
            {
                return null;
            }
            // Rules are matched by year only, ignoring the month and day of DateStart and DateEnd.
            // The first rule in list order whose inclusive year range holds the year wins.
            foreach (AdjustmentRuleItem item in items)
            {
                if (year >= item.DateStart.Year)
                {
                    if (year <= item.DateEnd.Year)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first date on or after dt that falls on dow, so the result is 0 to 6 days
        /// after dt.
        /// </summary>
        static DateTime FirstDayOccurance(DateTime dt, DayOfWeek dow)
        {
            if (dow == dt.DayOfWeek)
            {
                return dt;
            }
            int a = ConvertToInt32(dt.DayOfWeek);
            int b = ConvertToInt32(dow);
            // Forward distance in days. For Friday (a = 5) to Sunday (b = 7), b - a = 2. For
            // Sunday (a = 7) to Monday (b = 1), 7 - 6 = 1.
            dt = a > b ? dt.AddDays(7 - (a - b)) : dt.AddDays(b - a);
            return dt;
        }

        /// <summary>
        /// Returns the last date on or before dt that falls on dow, so the result is 0 to 6 days
        /// before dt.
        /// </summary>
        static DateTime LastDayOccurance(DateTime dt, DayOfWeek dow)
        {
            if (dow == dt.DayOfWeek) return dt;
            int a = ConvertToInt32(dt.DayOfWeek);
            int b = ConvertToInt32(dow);
            // Backward distance in days. For Thursday (a = 4) to Sunday (b = 7), -(4 - 7) - 7 =
            // -4, so Oct 31 becomes Oct 27. For Sunday (7) to Friday (5), the date moves back 2
            // days.
            dt = a > b
                ? dt.AddDays(-(a - b))
                : dt.AddDays(-(a - b) - 7);
            return dt;
        }
    }
}
