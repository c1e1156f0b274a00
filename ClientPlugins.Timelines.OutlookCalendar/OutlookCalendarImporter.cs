/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into timeline
 * activities, and also lists the calendar folders that can be chosen. GetEvents first attaches to
 * a running Outlook or starts one. It then builds one group per Outlook category. For each
 * requested calendar it narrows the items to the time window and maps each matching item to an
 * activity, whose group comes from either its first category or its subject. GetAllCalendarFolders
 * walks the folder tree recursively through CollectCalendarFolders, every COM property read and
 * method call goes through Invoke, and COM objects are released with Marshal.ReleaseComObject once
 * used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        #region Methods

        /// <summary>
        /// Returns activities for items in the listed calendars that overlap [from, to]; timed
        /// items are clipped to that window, while all-day items span the whole window and are
        /// marked inactive. getNewGroup and getNewActivity are caller-supplied factories for every
        /// group and activity created here. dayStartShift is used only to compare the start of an
        /// all-day item with the start date derived from from.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories,
            Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to,
            TimeSpan dayStartShift)
        {
            // Declared outside the try so the finally block can release whichever Outlook object
            // was obtained, whether by attaching or by creating one.
            dynamic outlookApp = null;
            try
            {
                try
                {
                    try
                    {
                        // Attaching to an already running instance comes first; a COMException
                        // from either attach attempt falls through to the outer catch, which
                        // starts a new instance.
                        outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException exception) when (exception.Message.Contains("Retrieving the COM class factory for component with CLSID {0006F03A-0000-0000-C000-000000000046} failed"))
                    {
                        // Only a FileNotFoundException with this class-factory message is logged
                        // and followed by another attach attempt; any other FileNotFoundException
                        // propagates out of GetEvents.
                        ApplicationLog.WriteError(exception);
                        outlookApp = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException exception)
                {
                    ApplicationLog.WriteError(exception);
                    // No active instance could be reached, so Outlook is created from its ProgID.
                    outlookApp = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // Calendars chosen by ID are resolved through Session, and the default calendar
                // through the MAPI namespace, so both objects are kept until every calendar has
                // been read.
                var session = Invoke(outlookApp, "Session", BindingFlags.GetProperty, new object[0]);
                var allActivities = new List<Activity>();
                var allCategories = new OutlookGroups();
                // Per-calendar groups replace the default on each pass, so category groups are
                // shared across calendars while the fallback changes.
                // The MAPI namespace holds the categories and the default folders.
                dynamic mapiNamespace = Invoke(outlookApp, "GetNamespace", BindingFlags.InvokeMethod | BindingFlags.GetProperty, new[] {(object) "MAPI"});
                // Categories are read once, before any calendar, so items from every calendar are
                // matched against the same groups; a COMException here leaves only the
                // per-calendar default groups, and the import continues.
                try
                {
                    IEnumerable categoryItems = Invoke(mapiNamespace, "Categories", BindingFlags.GetProperty, new object[0]);
                    foreach (var category in categoryItems)
                    {
                        var group = getNewGroup();
                        // The numeric category colour goes through
                        // OutlookGroups.MapOutlookColorToColor, which throws
                        // ArgumentOutOfRangeException for an index outside its table; that
                        // exception is not a COMException, so the catch below does not absorb it.
                        group.Color =
                            OutlookGroups.MapOutlookColorToColor((int) Invoke(category, "Color", BindingFlags.GetProperty, new object[0]));
                        // SourceId and DisplayKey take the category name.
                        group.DisplayName = Invoke(category, "Name", BindingFlags.GetProperty, new object[0]).ToString();
                        group.SourceId = group.DisplayName;
                        group.DisplayKey = group.DisplayName;
                        allCategories.Add(group);
                    }

                    Marshal.ReleaseComObject(categoryItems);
                }
                catch (COMException)
                {
                }

                // The Restrict filter keeps items that start no later than to and end no earlier
                // than from, at minute precision. Example: with from 09:00 and to 17:00 on one
                // day, an item from 08:00 to 09:30 passes, and one from 17:30 to 18:00 does not.
                var query = "[Start] <= '" + to.ToString("yyyy-MM-dd HH:mm") + "' AND [End] >= '" + from.ToString("yyyy-MM-dd HH:mm") + "'";

                foreach (var outlookCalendar in outlookCalendars)
                {
                    dynamic calendar;
                    // A calendar with no OutlookCalendarId stands for the profile's default
                    // calendar folder.
                    if (outlookCalendar.OutlookCalendarId != null)
                        calendar = Invoke(session, "GetFolderFromID", BindingFlags.InvokeMethod | BindingFlags.GetProperty, new object[]
                        {
                            outlookCalendar.OutlookCalendarId
                        });
                    else
                        calendar = Invoke(mapiNamespace, "GetDefaultFolder", BindingFlags.InvokeMethod | BindingFlags.GetProperty, new object[]
                            {
                                9 // olFolderCalendar
                            }
                        );

                    // The item collection includes recurring occurrences and is sorted ascending
                    // by Start before Restrict is applied, so GetFirst and GetNext walk the
                    // filtered items in start order.
                    var calendarItems = Invoke(calendar, "Items", BindingFlags.InvokeMethod | BindingFlags.GetProperty);
                    Invoke(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, new object[] {true});
                    Invoke(calendarItems, "Sort", BindingFlags.InvokeMethod | BindingFlags.GetProperty, new object[] {"[Start]", false});
                    dynamic filteredItems = Invoke(calendarItems, "Restrict", BindingFlags.InvokeMethod | BindingFlags.GetProperty, new object[] {query});
                    dynamic item = Invoke(filteredItems, "GetFirst", BindingFlags.InvokeMethod | BindingFlags.GetProperty);

                    // This calendar's group becomes the fallback for items with no matching
                    // category; for the default calendar its SourceId is null.
                    var group = getNewGroup();
                    group.DisplayName = outlookCalendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.Color = outlookCalendar.Color;
                    group.SourceId = outlookCalendar.OutlookCalendarId;
                    allCategories.SetDefaultGroup(group);

                    // Subject groups are keyed by lower-cased subject and rebuilt for each
                    // calendar, so one subject appearing in two calendars yields two separate
                    // group objects.
                    var groups = new Dictionary<string, Group>();
                    while (item != null)
                    {
                        var start = (DateTime) Invoke(item, "Start", BindingFlags.GetProperty, new object[0]);
                        var end = (DateTime) Invoke(item, "End", BindingFlags.GetProperty, new object[0]);
                        var isAllDay = (bool) Invoke(item, "AllDayEvent", BindingFlags.GetProperty, new object[0]);
                        // Timed items must overlap the window and have a positive length, so
                        // zero-length items are dropped. All-day items are kept when their
                        // unshifted start is no later than from.AsStartDate(dayStartShift).
                        if (!isAllDay && start <= to && end >= from && start < end
                            || isAllDay && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift))
                        {
                            string subject = Invoke(item, "Subject", BindingFlags.GetProperty, new object[0]).ToString();
                            string sourceId = Invoke(item, "EntryID", BindingFlags.GetProperty, new object[0]).ToString();
                            string location = Invoke(item, "Location", BindingFlags.GetProperty, new object[0]).ToString();
                            string organizer = Invoke(item, "Organizer", BindingFlags.GetProperty, new object[0]).ToString();
                            string recipients = Invoke(item, "RequiredAttendees", BindingFlags.GetProperty, new object[0]).ToString();
                            var activity = getNewActivity();
                            activity.SourceId = sourceId;
                            // The subject is followed by the location in brackets when one is set;
                            // for example, subject Standup with location Room 2 gives "Standup
                            // [Room 2]".
                            activity.DisplayName = $"{subject}{(string.IsNullOrEmpty(location) ? "" : " [" + location + "]")}";
                            string itemCategories = Invoke(item, "Categories", BindingFlags.GetProperty, new object[0]).ToString();
                            // With categories on, the group is chosen from the item's category
                            // string in allCategories; otherwise the subject decides it.
                            if (useCategories)
                                activity.Group = allCategories.GetGroup(itemCategories);
                            else
                            {
                                var fallbackKey = subject;
                                // The lookup ignores case through ToLower, but the first spelling
                                // seen becomes the group's name and SourceId, and its colour is
                                // derived from that text by RandomColorGenerator.
                                if (!groups.ContainsKey(fallbackKey.ToLower()))
                                {
                                    var auxGroup = getNewGroup();
                                    auxGroup.DisplayName = fallbackKey;
                                    auxGroup.DisplayKey = auxGroup.DisplayName;
                                    auxGroup.Color = RandomColorGenerator.GetRandomColor(fallbackKey);
                                    auxGroup.SourceId = fallbackKey;
                                    groups.Add(fallbackKey.ToLower(), auxGroup);
                                }

                                activity.Group = groups[fallbackKey.ToLower()];
                            }

                            // Organizer and attendees combine as follows: both give "Organizer:
                            // X", a new line, then the attendees; only one gives that part alone;
                            // neither gives an empty string.
                            activity.TooltipDescription = !string.IsNullOrEmpty(organizer)
                                ? !string.IsNullOrEmpty(recipients)
                                    ? "Organizer: " + organizer + Environment.NewLine + recipients
                                    : "Organizer: " + organizer
                                : !string.IsNullOrEmpty(recipients) ? recipients : "";

                            // The raw text is kept before TooltipDescription is overwritten,
                            // because both the details and the final tooltip are built from it
                            // together with the display name.
                            var details = activity.TooltipDescription;
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(details);
                            activity.TooltipDescription =
                                activity.DisplayName.GetPluginTooltipDescription(details);

                            if (isAllDay)
                            {
                                // All-day items cover the whole requested window rather than their
                                // own dates.
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed items are clipped to the window: an item from 08:00 to
                                // 09:30 with from at 09:00 yields 09:00 to 09:30.
                                activity.StartTime = from > start ? from : start;
                                activity.EndTime = to < end ? to : end;
                            }

                            allActivities.Add(activity);
                        }

                        // Each item is released before GetNext fetches the next; the loop ends
                        // when GetNext returns null.
                        Marshal.ReleaseComObject(item);
                        item = Invoke(filteredItems, "GetNext", BindingFlags.InvokeMethod | BindingFlags.GetProperty);
                    }

                    // The per-calendar COM objects are released here, inside the loop, whereas the
                    // namespace and session are released once after all calendars.
                    Marshal.ReleaseComObject(filteredItems);
                    Marshal.ReleaseComObject(calendarItems);
                    Marshal.ReleaseComObject(calendar);
                }
                Marshal.ReleaseComObject(mapiNamespace);
                Marshal.ReleaseComObject(session);

                return allActivities.ToArray();
            }
            finally
            {
                if (outlookApp != null)
                    Marshal.ReleaseComObject(outlookApp);
            }
        }

        /// <summary>
        /// Always creates Outlook through Activator, with no attach attempt, and returns every
        /// folder whose DefaultItemType is 1, together with its backslash-joined path and EntryID.
        /// Throws InvalidOperationException when the ProgID is not registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            dynamic outlookApp = null;

            try
            {
                var outlookType = Type.GetTypeFromProgID("Outlook.Application");
                if (outlookType == null)
                    throw new InvalidOperationException("Outlook.Application COM type is not registered on this machine.");

                outlookApp = Activator.CreateInstance(outlookType);
                var session = Invoke(outlookApp, "Session", BindingFlags.GetProperty, new object[0]);
                var folders = Invoke(session, "Folders", BindingFlags.GetProperty, new object[0]);

                var result = new List<OutlookCalendarFolder>();
                // The recursion starts on the session's top-level folders with an empty parent
                // name and depth 0.
                CollectCalendarFolders(result, "", folders, 0);

                Marshal.ReleaseComObject(session);
                Marshal.ReleaseComObject(folders);

                return result;
            }
            finally
            {
                if (outlookApp != null)
                    Marshal.ReleaseComObject(outlookApp);
            }
        }

        /// <summary>
        /// Walks one folder collection with GetFirst and GetNext, adding matching folders and
        /// recursing into child collections. Children of type-1 folders are walked at any depth,
        /// but other folders are expanded only at depth 0 and 1, so folders at depth 2 are visited
        /// yet not descended into unless they are type 1. An exception on a single folder is
        /// logged, and the walk goes on to its sibling.
        /// </summary>
        private static void CollectCalendarFolders(List<OutlookCalendarFolder> result, string parentName, dynamic folders,
            int depth)
        {
            var folder = Invoke(folders, "GetFirst", BindingFlags.InvokeMethod | BindingFlags.GetProperty);
            while (folder != null)
            {
                try
                {
                    var defaultItemType = Invoke(folder, "DefaultItemType", BindingFlags.GetProperty, new object[0]);
                    var name = Invoke(folder, "Name", BindingFlags.GetProperty, new object[0]);
                    var id = Invoke(folder, "EntryID", BindingFlags.GetProperty, new object[0]);

                    // The parent path, a backslash and this folder's name are joined; for example,
                    // parent "Mailbox" and name "Calendar" give "Mailbox\Calendar", and at the top
                    // level the result is just the name.
                    string fullName = string.IsNullOrEmpty(parentName) ? name.ToString() : parentName + @"\" + (name == null ? string.Empty : name.ToString());
                    if ((int) defaultItemType == 1)
                    {
                        result.Add(new OutlookCalendarFolder { Name = fullName, Id = id.ToString() });
                    }
                    var childFolders = Invoke(folder, "Folders", BindingFlags.GetProperty, new object[0]);
                    if ((int) defaultItemType == 1 || depth <= 1)
                    {
                        CollectCalendarFolders(result, fullName, childFolders, depth + 1);
                    }

                    Marshal.ReleaseComObject(childFolders);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
                finally
                {
                    // Release and advance sit in finally, so a folder that throws is still
                    // released and the loop still moves on.
                    Marshal.ReleaseComObject(folder);
                    folder = Invoke(folders, "GetNext", BindingFlags.InvokeMethod | BindingFlags.GetProperty);
                }
            }
        }

        /// <summary>
        /// Calls InvokeMember on the object's runtime type, so for COM objects the property or
        /// method is bound by name at run time; args are passed positionally, and an empty args
        /// array reads a plain property.
        /// </summary>
        private static object Invoke(object item, string method, BindingFlags flags, params object[] args)
        {
            return item.GetType().InvokeMember(method,
                flags,
                null, item, args);
        }
        #endregion
    }
}
