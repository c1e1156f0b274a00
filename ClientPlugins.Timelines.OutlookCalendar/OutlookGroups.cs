/*
 * Keeps the groups an item can be assigned to, one per Outlook category plus a single default, and
 * chooses a group from an item's category string. SetDefaultGroup replaces the default within the
 * list, and GetGroup requires a default to be set first. MapOutlookColorToColor turns Outlook's
 * category colour index into the application's colour value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// The default group is also stored as an element of the list, so it takes part in lookups
        /// by DisplayName like any category group.
        /// </summary>
        private Group defaultGroup;
        public Group DefaultGroup => defaultGroup;

        public void SetDefaultGroup(Group defaultGroup)
        {
            // The previous default is removed before the new one is added, so calling this once
            // per calendar keeps exactly one default in the list. Category groups added earlier
            // come first, so they win in GetGroup when names collide.
            if(Contains(this.defaultGroup))
                Remove(this.defaultGroup);

            this.defaultGroup = defaultGroup;
            Add(this.defaultGroup);
        }

        // https://docs.microsoft.com/en-us/office/vba/api/outlook.olcategorycolor
        public static int MapOutlookColorToColor(int outlookColor)
        {
            // Indexes 0 through 25 map to fixed RGB values through ColorHelper; any other index
            // throws ArgumentOutOfRangeException.
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(217, 81, 81);
                case 1:
                    return ColorHelper.RgbValuesToColor(224, 162, 47);
                case 2:
                    return ColorHelper.RgbValuesToColor(250, 155, 53);
                case 3:
                    return ColorHelper.RgbValuesToColor(159, 98, 215);
                case 4:
                    return ColorHelper.RgbValuesToColor(225, 125, 196);
                case 5:
                    return ColorHelper.RgbValuesToColor(110, 148, 196);
                case 6:
                    return ColorHelper.RgbValuesToColor(251, 183, 39);
                case 7:
                    return ColorHelper.RgbValuesToColor(86, 137, 206);
                case 8:
                    return ColorHelper.RgbValuesToColor(90, 177, 112);
                case 9:
                    return ColorHelper.RgbValuesToColor(190, 177, 90);
                case 10:
                    return ColorHelper.RgbValuesToColor(92, 153, 162);
                case 11:
                    return ColorHelper.RgbValuesToColor(92, 188, 251);
                case 12:
                    return ColorHelper.RgbValuesToColor(206, 134, 150);
                case 13:
                    return ColorHelper.RgbValuesToColor(159, 159, 159);
                case 14:
                    return ColorHelper.RgbValuesToColor(184, 184, 184);
                case 15:
                    return ColorHelper.RgbValuesToColor(100, 100, 100);
                case 16:
                    return ColorHelper.RgbValuesToColor(224, 160, 160);
                case 17:
                    return ColorHelper.RgbValuesToColor(158, 230, 161);
                case 18:
                    return ColorHelper.RgbValuesToColor(230, 230, 158);
                case 19:
                    return ColorHelper.RgbValuesToColor(64, 8, 159);
                case 20:
                    return ColorHelper.RgbValuesToColor(247, 66, 137);
                case 21:
                    return ColorHelper.RgbValuesToColor(49, 154, 239);
                case 22:
                    return ColorHelper.RgbValuesToColor(251, 186, 113);
                case 23:
                    return ColorHelper.RgbValuesToColor(34, 203, 113);
                case 24:
                    return ColorHelper.RgbValuesToColor(211, 214, 67);
                case 25:
                    return ColorHelper.RgbValuesToColor(137, 203, 214);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Only the first entry of the semicolon-separated list counts, trimmed and matched against
        /// DisplayName exactly and case-sensitively; for example, "Red; Blue" looks up "Red". A
        /// null or empty string, or no match, returns the default group, and a call made before
        /// SetDefaultGroup throws.
        /// </summary>
        public Group GetGroup(string categories)
        {
            if (DefaultGroup == null)
                throw new Exception("Default group is not initialized!");

            if (string.IsNullOrEmpty(categories))
                return DefaultGroup;

            var category = categories.Split(';').First().Trim();
            var group = this.FirstOrDefault(g => g.DisplayName == category);

            if (group == null)
                group = DefaultGroup;

            return group;
        }
    }
}
