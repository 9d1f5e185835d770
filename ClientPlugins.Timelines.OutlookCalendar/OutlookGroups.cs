/*
 * Holds the groups an import can assign activities to: one group per Outlook category plus a
 * single default group that can be replaced. SetDefaultGroup swaps out the previous default before
 * adding the new one. GetGroup resolves an Outlook categories string to a group by its first
 * category name and falls back to the default. MapOutlookColorToColor turns an Outlook category
 * color index into the color value a group stores.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    #region usings
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Shared.Helpers;
    #endregion

    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Null until SetDefaultGroup is first called, and GetGroup throws while it is null.
        /// </summary>
        private Group _defaultGroup;

        public Group DefaultGroup
        {
            get { return this._defaultGroup; }
        }

        /// <summary>
        /// On the first call the field is null, Contains finds nothing and nothing is removed. Each
        /// later call removes the previous default and appends the new one, so category groups keep
        /// their places ahead of the newest default.
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            if (this.Contains(this._defaultGroup))
            {
                this.Remove(this._defaultGroup);
            }

            this._defaultGroup = defaultGroup;

            this.Add(this._defaultGroup);
        }

        /// <summary>
        /// Only indices 0 to 25 are mapped, each to a fixed RGB triple taken from ConstantPool and
        /// cast to bytes before packing.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(4), (byte)ConstantPool.GetInt(5), (byte)ConstantPool.GetInt(6));
                case 1:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(7), (byte)ConstantPool.GetInt(8), (byte)ConstantPool.GetInt(9));
                case 2:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(10), (byte)ConstantPool.GetInt(11), (byte)ConstantPool.GetInt(12));
                case 3:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(13), (byte)ConstantPool.GetInt(14), (byte)ConstantPool.GetInt(15));
                case 4:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(16), (byte)ConstantPool.GetInt(17), (byte)ConstantPool.GetInt(18));
                case 5:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(19), (byte)ConstantPool.GetInt(20), (byte)ConstantPool.GetInt(21));
                case 6:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(22), (byte)ConstantPool.GetInt(23), (byte)ConstantPool.GetInt(24));
                case 7:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(25), (byte)ConstantPool.GetInt(26), (byte)ConstantPool.GetInt(27));
                case 8:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(28), (byte)ConstantPool.GetInt(29), (byte)ConstantPool.GetInt(30));
                case 9:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(31), (byte)ConstantPool.GetInt(8), (byte)ConstantPool.GetInt(32));
                case 10:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(33), (byte)ConstantPool.GetInt(34), (byte)ConstantPool.GetInt(35));
                case 11:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(33), (byte)ConstantPool.GetInt(36), (byte)ConstantPool.GetInt(23));
                case 12:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(37), (byte)ConstantPool.GetInt(38), (byte)ConstantPool.GetInt(39));
                case 13:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(40), (byte)ConstantPool.GetInt(40), (byte)ConstantPool.GetInt(40));
                case 14:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(41), (byte)ConstantPool.GetInt(41), (byte)ConstantPool.GetInt(41));
                case 15:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(42), (byte)ConstantPool.GetInt(42), (byte)ConstantPool.GetInt(42));
                case 16:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(43), (byte)ConstantPool.GetInt(44), (byte)ConstantPool.GetInt(45));
                case 17:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(32), (byte)ConstantPool.GetInt(46), (byte)ConstantPool.GetInt(47));
                case 18:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(48), (byte)ConstantPool.GetInt(49), (byte)ConstantPool.GetInt(50));
                case 19:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(51), (byte)ConstantPool.GetInt(52), (byte)ConstantPool.GetInt(3));
                case 20:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(53), (byte)ConstantPool.GetInt(15), (byte)ConstantPool.GetInt(54));
                case 21:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(55), (byte)ConstantPool.GetInt(56), (byte)ConstantPool.GetInt(57));
                case 22:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(58), (byte)ConstantPool.GetInt(59), (byte)ConstantPool.GetInt(60));
                case 23:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(61), (byte)ConstantPool.GetInt(62), (byte)ConstantPool.GetInt(63));
                case 24:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(64), (byte)ConstantPool.GetInt(65), (byte)ConstantPool.GetInt(66));
                case 25:
                    return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(67), (byte)ConstantPool.GetInt(68), (byte)ConstantPool.GetInt(37));
                default:
                    // Any index outside 0 to 25 throws instead of falling back to some color, and
                    // the importer does not catch it.
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Returns the group for an Outlook categories string: the default group for null or empty
        /// input, otherwise the first group whose DisplayName equals the first category.
        /// </summary>
        public Group GetGroup(string categories)
        {
            // This check comes before the empty test, so the call throws even for an empty string
            // when no default has been set.
            if (this.DefaultGroup == null)
            {
                throw new Exception("Default group is null");
            }

            if (string.IsNullOrEmpty(categories))
            {
                return this.DefaultGroup;
            }

            // For "Work; Personal", splitting on ';' and trimming yields "Work"; a leading space
            // as in " Work" is trimmed away too.
            var categoryName = categories.Split(';').First().Trim();
            // The comparison is exact and case-sensitive, and it returns the first match in list
            // order. When nothing matches, the default group is returned.
            return this.FirstOrDefault(x => x.DisplayName == categoryName) ?? this.DefaultGroup;
        }
    }
}
