/*
 * Reads Outlook appointments over late-bound COM and turns them into timeline activities, and
 * separately lists the calendar folders a user can pick from. GetEvents attaches to a running
 * Outlook or starts one, and builds one group per MAPI category. For each requested calendar it
 * walks the filtered, start-sorted items, keeps those that fall in the requested window and clips
 * them to it. Activities are grouped either by their first Outlook category, falling back to the
 * calendar's own group, or by case-insensitive subject. GetAllCalendarFolders walks the folder
 * tree through GetCalendarFoldersRecursive and collects calendar folders with backslash-joined
 * paths; member calls on COM objects go by reflection through InvokeComMember.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    #region usings
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.InteropServices;

    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Common.Win32.COM;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.DayStartShifting;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Logging;
    using Finkit.ManicTime.Shared.Reporting.ActivityReport;

    #endregion

    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one activity per kept appointment across all the given calendars, in calendar
        /// order and then in start order within each calendar.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Starts as null so the finally block releases Outlook only when an instance was
            // actually obtained.
            object outlook = null;
            try
            {
                try
                {
                    // A FileNotFoundException whose message contains the quoted text is logged and
                    // the attach is tried once more; any other FileNotFoundException is rethrown.
                    try
                    {
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException ex)
                    {
                        if (!ex.Message.Contains("Cannot find file"))
                        {
                            throw;
                        }

                        ApplicationLog.WriteError(ex);
                        outlook = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    // A COMException from either attach attempt, including the retry above, ends
                    // up here, and a new Outlook instance is created from the ProgID instead.
                    ApplicationLog.WriteError(ex);
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // The session object is used only to open calendars chosen by id, and it is
                // released after all calendars are processed.
                object session = InvokeComMember(outlook, Strings.GetString(34029), BindingFlags.GetProperty);
                var toReturn = new List<Activity>();
                // One OutlookGroups list is shared by every calendar: category groups are added
                // once, and the default group is swapped for each calendar.
                var groups = new OutlookGroups();
                object mapi = InvokeComMember(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");

                // A COMException while reading categories is swallowed, so the import goes on with
                // whatever categories were added so far, and GetGroup falls back to the default
                // group for the rest.
                try
                {
                    var categories = (IEnumerable)InvokeComMember(mapi, "Categories", BindingFlags.GetProperty);
                    foreach (var outlookCategory in categories)
                    {
                        Group category = getNewGroup();

                        // Name, DisplayKey and SourceId all carry the category name, because
                        // GetGroup later matches appointments to groups on DisplayName.
                        category.DisplayName = InvokeComMember(outlookCategory, "Name", BindingFlags.GetProperty).ToString();
                        category.DisplayKey = category.DisplayName;
                        // An unknown color index throws ArgumentOutOfRangeException, which is not
                        // a COMException, so it escapes this catch and GetEvents.
                        category.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeComMember(outlookCategory, "Color", BindingFlags.GetProperty));
                        category.SourceId = category.DisplayName;
                        groups.Add(category);
                    }

                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                }

                // The filter selects appointments overlapping from..to. Each appointment is checked
                // again below against from, to and the all-day rule, so the final selection is
                // decided in code.
                string restriction =
                    $"[Start] < '{to:g}' AND [End] > '{from:g}'";

                foreach (var item in outlookCalendars)
                {
                    object calendarFolder;
                    if (item.OutlookCalendarId == null)
                    {
                        // Open the default calendar
                        calendarFolder = InvokeComMember(mapi, "GetDefaultFolder", BindingFlags.InvokeMethod, 9);
                    }
                    else
                    {
                        calendarFolder = InvokeComMember(session, "GetFolderFromID", BindingFlags.InvokeMethod, item.OutlookCalendarId);
                    }

                    object items = InvokeComMember(calendarFolder, "Items", BindingFlags.InvokeMethod);

                    // A fresh default group is made for each calendar, with that calendar's name
                    // and color. Appointments from this calendar that have no category, or an
                    // unmatched one, land in it.
                    Group defaultGroup = getNewGroup();
                    defaultGroup.Color = item.Color;
                    defaultGroup.DisplayName = item.Name;
                    defaultGroup.DisplayKey = defaultGroup.DisplayName;
                    defaultGroup.SourceId = item.OutlookCalendarId;
                    groups.SetDefaultGroup(defaultGroup);

                    // Sorting on [Start] comes before setting IncludeRecurrences, which is the
                    // order Outlook needs to expand recurring occurrences within the restricted
                    // set.
                    InvokeComMember(items, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    InvokeComMember(items, "IncludeRecurrences", BindingFlags.SetProperty, true);
                    object restrictedItems = InvokeComMember(items, Strings.GetString(34799), BindingFlags.InvokeMethod, restriction);
                    // The loop walks the restricted set from this first item and stops when the
                    // next-item call returns null.
                    object appointment = InvokeComMember(restrictedItems, Strings.GetString(34809), BindingFlags.InvokeMethod);
                    // Subject groups are keyed per calendar, so the same subject in two calendars
                    // yields two separate groups.
                    var subjectGroups = new Dictionary<string, Group>();

                    while (appointment != null)
                    {
                        var activityStartTime = (DateTime)InvokeComMember(appointment, "Start", BindingFlags.GetProperty);
                        var activityEndTime = (DateTime)InvokeComMember(appointment, "End", BindingFlags.GetProperty);
                        bool allDayEvent = (bool)InvokeComMember(appointment, "AllDayEvent", BindingFlags.GetProperty);

                        // A timed appointment is kept when it overlaps from..to (both bounds
                        // inclusive) and has positive length. An all-day appointment is kept only
                        // when its unshifted start is on or before the shifted start date of from.
                        if ((!allDayEvent && activityStartTime <= to && activityEndTime >= from && activityStartTime < activityEndTime) ||
                            (allDayEvent && activityStartTime.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)))
                        {
                            string subject = InvokeComMember(appointment, "Subject", BindingFlags.GetProperty).ToString();
                            string location = InvokeComMember(appointment, "Location", BindingFlags.GetProperty).ToString();
                            string displaySuffix = InvokeComMember(appointment, Strings.GetString(34733), BindingFlags.GetProperty).ToString();
                            string sourceId = InvokeComMember(appointment, Strings.GetString(34742), BindingFlags.GetProperty).ToString();
                            string description = InvokeComMember(appointment, "Body", BindingFlags.GetProperty).ToString();

                            Activity activity = getNewActivity();
                            activity.SourceId = sourceId;
                            // For example, subject "Review" with suffix "x" gives "Review [x]"; an
                            // empty suffix leaves just "Review".
                            activity.DisplayName = subject + (string.IsNullOrEmpty(displaySuffix) ? "" : " [" + displaySuffix + "]");

                            // Categories are read even when useCategories is false, though only
                            // the categories branch uses the value.
                            string categoryStr = InvokeComMember(appointment, "Categories", BindingFlags.GetProperty).ToString();
                            if (useCategories)
                            {
                                // Only the first listed category picks the group; with no
                                // categories, or no matching group, the calendar's default group
                                // is used.
                                activity.Group = groups.GetGroup(categoryStr);
                            }
                            else
                            {
                                // Keys are lowercased, so "Standup" and later "standup" share one
                                // group, whose display name and color come from the first spelling
                                // seen.
                                if (!subjectGroups.ContainsKey(subject.ToLower()))
                                {
                                    Group newGroup = getNewGroup();
                                    newGroup.DisplayName = subject;
                                    newGroup.DisplayKey = newGroup.DisplayName;
                                    newGroup.Color = RandomColorGenerator.GetRandomColor(subject);
                                    newGroup.SourceId = subject;
                                    subjectGroups.Add(subject.ToLower(), newGroup);
                                }

                                activity.Group = subjectGroups[subject.ToLower()];
                            }

                            // With location "Room 1" and an empty body this gives "Location: Room
                            // 1". With both present it gives the location line, a newline, then
                            // the body. With no location it gives the body alone.
                            string tooltipText = string.IsNullOrEmpty(location) && string.IsNullOrEmpty(description)
                                ? ""
                                : (!string.IsNullOrEmpty(location)
                                    ? (!string.IsNullOrEmpty(description)
                                        ? "Location: " + location + Environment.NewLine + description
                                        : "Location: " + location)
                                    : description);
                            activity.TooltipDescription = tooltipText;

                            // Both descriptions are built from the display name and the tooltip
                            // text, so TooltipDescription ends up holding the formatted value from
                            // the next line.
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltipText);
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltipText);

                            if (allDayEvent)
                            {
                                // An all-day event covers the whole requested window and is marked
                                // inactive.
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Clipping example: with from 09:00, to 17:00 and an appointment
                                // from 08:00 to 10:00, the activity runs from 09:00 to 10:00.
                                activity.StartTime = from > activityStartTime ? from : activityStartTime;
                                activity.EndTime = to < activityEndTime ? to : activityEndTime;
                            }
                            toReturn.Add(activity);
                        }

                        // Each appointment is released whether or not it was kept, before the next
                        // one is fetched.
                        Marshal.ReleaseComObject(appointment);
                        appointment = InvokeComMember(restrictedItems, Strings.GetString(34695), BindingFlags.InvokeMethod);
                    }

                    // The items collection and the folder are released at the end of each
                    // calendar's loop.
                    Marshal.ReleaseComObject(items);
                    Marshal.ReleaseComObject(calendarFolder);
                }

                Marshal.ReleaseComObject(mapi);
                Marshal.ReleaseComObject(session);

                return toReturn.ToArray();
            }
            finally
            {
                // Runs on success and on exceptions alike, so the Outlook reference is always
                // released when one was obtained.
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Always creates a new Outlook instance rather than attaching, and returns calendar
        /// folders in depth-first order.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookApp = null;
            try
            {
                // Create an Outlook Application instance using late binding
                Type outlookType = Type.GetTypeFromProgID("Outlook.Application");
                // GetTypeFromProgID returns null when the ProgID is not registered, which is
                // reported as an InvalidOperationException.
                if (outlookType == null)
                {
                    throw new InvalidOperationException("Outlook is not installed or not accessible.");
                }

                // Create a new instance of the Outlook Application
                outlookApp = Activator.CreateInstance(outlookType);

                object ns = InvokeComMember(outlookApp, Strings.GetString(33209), BindingFlags.GetProperty);

                object rootFolders = InvokeComMember(ns, Strings.GetString(33185), BindingFlags.GetProperty);

                // List to store the final calendar folder list
                var calendarFolders = new List<OutlookCalendarFolder>();

                // Call the method to collect all calendar folders
                GetCalendarFoldersRecursive(calendarFolders, "", rootFolders, 0);

                // Release the final COM objects to prevent memory leaks
                Marshal.ReleaseComObject(ns);
                Marshal.ReleaseComObject(rootFolders);

                return calendarFolders;
            }
            finally
            {
                if (outlookApp != null)
                {
                    Marshal.ReleaseComObject(outlookApp);
                }
            }
        }

        /// <summary>
        /// Adds each calendar folder below the given collection to result, with its path built from
        /// parentPath; depth is 0 for the top-level folders.
        /// </summary>
        private static void GetCalendarFoldersRecursive(List<OutlookCalendarFolder> result, string parentPath,
            object folders, int depth)
        {
            // Iterates a folder collection through its first-item and next-item calls, and stops
            // when null is returned.
            object currentFolder = InvokeComMember(folders, Strings.GetString(33193), BindingFlags.InvokeMethod);
            while (currentFolder != null)
            {
                try
                {
                    var currentFolderDefaultMessageClass = InvokeComMember(currentFolder, "DefaultMessageClass", BindingFlags.GetProperty);
                    var currentFolderName = InvokeComMember(currentFolder, "Name", BindingFlags.GetProperty);

                    // Check for calendar folders
                    if ((int)currentFolderDefaultMessageClass == 1)
                    {
                        var currentFolderId = InvokeComMember(currentFolder, "EntryID", BindingFlags.GetProperty);
                        // The path joins ancestor names with backslashes, for example
                        // "Mailbox\Calendar\Team" for a Team calendar under Calendar.
                        result.Add(new OutlookCalendarFolder
                        {
                            Name = string.IsNullOrEmpty(parentPath)
                                ? currentFolderName.ToString()
                                : parentPath + "\\" + (currentFolderName == null ? null : currentFolderName.ToString()),
                            Id = currentFolderId.ToString()
                        });
                    }

                    // Subfolders are fetched for every folder and released below even when the
                    // code does not descend into them.
                    var nextFolders = InvokeComMember(currentFolder, "Folders", BindingFlags.GetProperty);

                    // Recurse into subfolders
                    if ((int)currentFolderDefaultMessageClass == 1 || depth <= 1)
                    {
                        GetCalendarFoldersRecursive(result,
                            string.IsNullOrEmpty(parentPath)
                                ? currentFolderName.ToString()
                                : parentPath + "\\" + (currentFolderName == null ? null : currentFolderName.ToString()),
                            nextFolders, depth + 1);
                    }

                    Marshal.ReleaseComObject(nextFolders);
                }
                catch (Exception ex)
                {
                    // Any error on one folder is logged and that folder, with its subtree, is
                    // skipped; the loop carries on with its siblings.
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Releasing the folder and advancing sit in finally, so the walk moves on even
                    // after a logged error.
                    Marshal.ReleaseComObject(currentFolder);
                    currentFolder = InvokeComMember(folders, Strings.GetString(32891), BindingFlags.InvokeMethod);
                }
            }
        }

        private static object InvokeComMember(object target, string memberName, BindingFlags flags, params object[] args)
        {
            // Late-bound call through Type.InvokeMember; the flags choose between a property get,
            // a property set or a method call, and args are passed as they are.
            return target.GetType().InvokeMember(memberName, flags, null, target, args);
        }
    }
}
