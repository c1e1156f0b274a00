/*
 * A timeline type that keeps its settings in the base class's Properties dictionary under string
 * keys. Each getter fills in a default on the first read and writes it back through the setter, so
 * the stored properties hold the value explicitly from then on.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
    public OutlookCalendarTimeline(
        TimelineType timelineType,
        string typeName,
        string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }

    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
            if (outlookCalendars == null)
            {
                // The chained assignment stores the new empty list and returns that same instance
                // to the caller.
                outlookCalendars = OutlookCalendars = [];
            }

            return outlookCalendars;
        }

        set => Properties["OutlookCalendars"] = value;
    }

    public bool UseCategories
    {
        get
        {
            var value = GetPropertyValueOrDefault<bool?>("UseCategories");
            if (value == null)
            {
                // An unset value means true, and storing it records the default in Properties.
                const bool defaultValue = true;

                UseCategories = defaultValue;
                return true;
            }

            return value.GetValueOrDefault();
        }

        set => Properties["UseCategories"] = value;
    }
}
