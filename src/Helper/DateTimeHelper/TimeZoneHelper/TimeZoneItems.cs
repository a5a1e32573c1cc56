using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Valrovio.Framework.Helper.DateTimeHelper.TimeZoneHelper
{
    /// <summary>
    /// This cless represents a time zone item
    /// </summary>
    [Serializable]
    public class TimeZoneItem
    {
        /// <summary>
        /// Every field type is included in BinaryFormatter output, and each must also be on the
        /// loader's allowed-type list.
        /// </summary>
        string m_strID;
        string m_strDisplayName;
        TimeSpan m_tsBaseUtcOffset;
        string m_strStandardName;
        bool m_bSupportsDST;
        string m_strDaylightName;

        /// <summary>
        /// This stays null unless the seven-argument constructor supplied a list. Null means the
        /// zone has no daylight rules.
        /// </summary>
        List<AdjustmentRuleItem> m_lstAdjustmentRuleItems;

        // The ID of the time zone item
        public string ID
        {
            get { return m_strID; }
        }

        /// <summary>
        /// The displayed name of the time zone item
        /// </summary>
        public string DisplayName
        {
            get { return m_strDisplayName; }
        }

        /// <summary>
        /// The standard name of the time zone item. 
        /// This is the universal name of the object and it the one used for retrieving the specific time zone
        /// </summary>
        public string StandardName
        {
            get { return m_strStandardName; }
        }

        /// <summary>
        /// The UTC offset of the time zone in the standard time (if DST is not in use)
        /// </summary>
        public TimeSpan BaseUtcOffset
        {
            get { return m_tsBaseUtcOffset; }
        }

        /// <summary>
        /// The standard Day light name of the local timezone
        /// </summary>
        public string DaylightName
        {
            get { return m_strDaylightName; }
        }

        /// <summary>
        /// Contains the full name of the Time zone (Display Name-Standard Name)
        /// </summary>
        public string FullName
        {
            // For example, a DisplayName of "(GMT-01:00) Azores" gives "(GMT-01:00) Azores-Azores
            // Standard Time".
            get { return m_strDisplayName + "-" + m_strStandardName; }
        }

        /// <summary>
        /// Contains true if the given time zone supports daylight savings time (DST)
        /// </summary>
        public bool SupportsDaylightSavingsTime
        {
            get { return m_bSupportsDST; }
        }
        

        /// <summary>
        /// The basic constructor of the class
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="DisplayName"></param>
        /// <param name="StandardName"></param>
        /// <param name="BaseUtcOffset"></param>
        /// <param name="SupportsDaylightSavingsTime"></param>
        /// <param name="DaylightName"></param>
        /// <param name="AdjustmentRules"></param>
        public TimeZoneItem(string ID, string DisplayName, string StandardName, TimeSpan BaseUtcOffset, bool SupportsDaylightSavingsTime, string DaylightName, List<AdjustmentRuleItem> AdjustmentRules)
        {
            m_strID = ID;
            m_strDisplayName = DisplayName;
            m_tsBaseUtcOffset = BaseUtcOffset;
            m_strStandardName = StandardName;
            m_strDaylightName = DaylightName;
            m_bSupportsDST = SupportsDaylightSavingsTime;
            // The caller's list is kept by reference, not copied.
            m_lstAdjustmentRuleItems = AdjustmentRules;
        }

        /// <summary>
        /// Creates an instance of timezone item 
        /// </summary>
        /// <param name="ID">TimeZone item identifier (TimeZoneItem.ID)</param>
        /// <param name="DisplayName">The display name of the time zone item</param>
        /// <param name="StandardName">The standard name of the time zone item</param>
        /// <param name="BaseUtcOffsetInStringFormat">The base UTC offset in standard string format (e.g. "00:00:00")</param>
        public TimeZoneItem(string ID, string DisplayName, string StandardName, string BaseUtcOffsetInStringFormat) :
            this(ID, DisplayName, StandardName, BaseUtcOffsetInStringFormat, false, String.Empty)
        {

        }
        /// <summary>
        /// Creates an instance of timezone item 
        /// </summary>
        /// <param name="ID">TimeZone item identifier (TimeZoneItem.ID)</param>
        /// <param name="DisplayName">The display name of the time zone item</param>
        /// <param name="StandardName">The standard name of the time zone item</param>
        /// <param name="BaseUtcOffsetInStringFormat">The base UTC offset in standard string format (e.g. "00:00:00")</param>
        public TimeZoneItem(string ID, string DisplayName, string StandardName, string BaseUtcOffsetInStringFormat, bool SupportsDaylightSavingsTime, string DaylightName)
        {
            m_strID = ID;
            m_strDisplayName = DisplayName;
            // TimeSpan.Parse throws FormatException on malformed text and OverflowException on
            // values out of range. A leading minus gives a negative offset.
            m_tsBaseUtcOffset = TimeSpan.Parse(BaseUtcOffsetInStringFormat);
            m_strStandardName = StandardName;
            m_strDaylightName = DaylightName;
            m_bSupportsDST = SupportsDaylightSavingsTime;
        }

        /// <summary>
        /// Returns the list of the time zone item adjustment rules
        /// </summary>
        /// <returns></returns>
        public List<AdjustmentRuleItem> GetAdjustmentRules()
        {
            return m_lstAdjustmentRuleItems;
        }

        /// <summary>
        /// Returns the full time zone string name
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return FullName;
        }
    }

    /// <summary>
    /// Only the year parts of DateStart and DateEnd are used when a rule is picked for a year.
    /// </summary>
    [Serializable]
    /// <summary>
    /// Contains the time zone item adjustment rule properties
    /// </summary>
    public class AdjustmentRuleItem
    {
        DateTime m_DateStart;
        DateTime m_DateEnd;
        TimeSpan m_DaylightDelta;
        TransitionTimeItem m_TransitionStart;
        TransitionTimeItem m_TransitionEnd;
        public AdjustmentRuleItem(TransitionTimeItem TransitionStart, TransitionTimeItem TransitionEnd, TimeSpan DaylightDelta, DateTime DateStart, DateTime DateEnd)
        {
            m_DateStart = DateStart;
            m_DateEnd = DateEnd;
            m_TransitionStart = TransitionStart;
            m_TransitionEnd = TransitionEnd;
            m_DaylightDelta = DaylightDelta;
        }

        public DateTime DateEnd
        {
            get { return m_DateEnd; }
        }
        public DateTime DateStart
        {
            get { return m_DateStart; }
        }
        /// <summary>
        /// This is added to the base offset while daylight time is in effect. For example, +01:00
        /// with a delta of 1h gives +02:00.
        /// </summary>
        public TimeSpan DaylightDelta
        {
            get { return m_DaylightDelta; }
        }
        public TransitionTimeItem TransitionStart
        {
            get { return m_TransitionStart; }
        }
        public TransitionTimeItem TransitionEnd
        {
            get { return m_TransitionEnd; }
        }
    }
    /// <summary>
    /// This describes either a fixed date (Month and Day) or a floating one (Month, Week and
    /// DayOfWeek). Week 5 means the last such weekday of the month.
    /// </summary>
    [Serializable]
    /// <summary>
    /// The transition time item
    /// </summary>
    public class TransitionTimeItem
    {
        int _Day;
        DayOfWeek _DayOfWeek;
        bool _IsFixedDateRule;
        int _Month;
        /// <summary>
        /// Only the hour, minute and second of this value are read. Its date part is ignored.
        /// </summary>
        DateTime _TimeOfDay;
        int _Week;
        public TransitionTimeItem(int Day, DayOfWeek dayofweek, bool IsFixedDateRule, int Month, DateTime TimeOfDay, int Week)
        {
            _Day = Day;
            _DayOfWeek = dayofweek;
            _IsFixedDateRule = IsFixedDateRule;
            _Month = Month;
            _TimeOfDay = TimeOfDay;
            _Week = Week;
        }
        public int Day
        {
            get { return _Day; }
        }
        public DayOfWeek DayOfWeek
        {
            get { return _DayOfWeek; }
        }
        public bool IsFixedDateRule
        {
            get { return _IsFixedDateRule; }
        }
        public int Month
        {
            get { return _Month; }
        }
        public DateTime TimeOfDay
        {
            get { return _TimeOfDay; }
        }
        public int Week
        {
            get { return _Week; }
        }
    }
}
