/*
 * Drives a wizard page where the user picks Outlook calendar folders, a title, an update interval
 * in seconds and a categories option, then creates or updates an OutlookCalendarTimeline from
 * those choices. OnViewLoaded fills the folder list and, when State.EditedTimeline is set,
 * preloads the selection and fields from that timeline. CanMoveToNextPage validates on the WPF
 * dispatcher and calls TrySaveTimeline, which imports events and then passes the timeline to the
 * wizard state. Property names, default texts and numeric settings come from two lazily loaded
 * lookup classes, Strings and ConstantPool, which read embedded assembly resources through
 * StreamHelper.Transform on first use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// Supplies a new timeline when no timeline is being edited; the Group and Activity
        /// entities built during the import come from timelineEntityFactory.
        /// </summary>
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        /// <summary>
        /// Read only to take a settings snapshot whose day-start shift is passed to the event
        /// import.
        /// </summary>
        private readonly GlobalAppSettings globalAppSettings;
        /// <summary>
        /// Kept as text so the bound field can hold anything the user types; Validate replaces it
        /// when it is empty or not an integer.
        /// </summary>
        private string updateInterval;
        private string title;
        private List<OutlookCalendarModelItem> outlookCalendars;
        private bool connectionStatusVisible;
        private Exception error;
        private bool useCategories;
        /// <summary>
        /// Each setter below returns early when the value is unchanged, so PropertyChanged fires
        /// only on real changes, using a property name looked up in the string table.
        /// </summary>
        public string UpdateInterval
        {
            get
            {
                return updateInterval;
            }
            set
            {
                if (updateInterval == value)
                {
                    return;
                }
                updateInterval = value;
                base.OnPropertyChanged(Strings.GetString(34077));
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                if (title == value)
                {
                    return;
                }
                title = value;
                base.OnPropertyChanged(Strings.GetString(34703));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get
            {
                return outlookCalendars;
            }
            set
            {
                if (outlookCalendars == value)
                {
                    return;
                }
                outlookCalendars = value;
                base.OnPropertyChanged(Strings.GetString(34338));
            }
        }

        public bool ConnectionStatusVisible
        {
            get
            {
                return connectionStatusVisible;
            }
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }
                connectionStatusVisible = value;
                base.OnPropertyChanged(Strings.GetString(34305));
            }
        }

        public Exception Error
        {
            get
            {
                return error;
            }
            set
            {
                if (error == value)
                {
                    return;
                }
                error = value;
                base.OnPropertyChanged(Strings.GetString(34478));
            }
        }

        /// <summary>
        /// Read-only and never raised through PropertyChanged by its own setter; a null list gives
        /// the pooled default, otherwise the count is compared with a pooled integer.
        /// </summary>
        public bool MultipleCalendars
        {
            get
            {
                if (OutlookCalendars == null)
                {
                    return ConstantPool.GetInt(3) != 0;
                }
                return OutlookCalendars.Count > ConstantPool.GetInt(2);
            }
        }

        public bool UseCategories
        {
            get
            {
                return useCategories;
            }
            set
            {
                if (useCategories == value)
                {
                    return;
                }
                useCategories = value;
                base.OnPropertyChanged(Strings.GetString(34452));
            }
        }

        /// <summary>
        /// Title starts from the same translated text as the page Name and is overwritten in
        /// OnViewLoaded when a timeline is being edited.
        /// </summary>
        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
            base.Name = Translation.Current[Strings.GetString(34434)];
            Title = Translation.Current[Strings.GetString(34434)];
            UpdateInterval = Strings.GetString(33128);
            base.HelpTopic = WebTopics.HelpAddOutlookTimeline;
            UseCategories = ConstantPool.GetInt(2) != 0;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            // The base call runs first so the page's host and state are ready before folders are
            // read.
            base.OnViewLoaded(isReloaded);
            try
            {
                // Any failure reading Outlook folders shows the error in the page's window, asks
                // the wizard to close with Cancel and returns before the rest runs, because the
                // code below dereferences OutlookCalendars.
                List<OutlookCalendarFolder> allCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
                OutlookCalendars = allCalendarFolders.Select(folder => new OutlookCalendarModelItem { OutlookCalendarFolder = folder }).ToList();
            }
            catch (Exception e)
            {
                ViewHelper.ShowError(base.WindowHost, e);
                base.OnCloseRequested(MessageButtons.Cancel);
                return;
            }
            // When the folder count equals a pooled integer, the item at a pooled index gets a
            // pooled check state; pre-checking the sole entry is decided here, before any
            // edited-timeline selections are applied.
            if (OutlookCalendars.Count == ConstantPool.GetInt(2))
            {
                OutlookCalendars[ConstantPool.GetInt(3)].IsChecked = ConstantPool.GetInt(2) != 0;
            }
            if (base.State.EditedTimeline != null)
            {
                // Folders are matched to the edited timeline by folder Id against the stored
                // OutlookCalendarId and checked; folders that no longer exist in Outlook are
                // simply not shown.
                EnumerableHelper.Each(from d in OutlookCalendars
                                      where IsInEditedTimeline(d)
                                      select d, d => d.IsChecked = ConstantPool.GetInt(2) != 0);
                // An empty stored DisplayName falls back to a translated default title.
                Title = (string.IsNullOrEmpty(base.State.EditedTimeline.DisplayName) ? Translation.Current[Strings.GetString(33131)] : base.State.EditedTimeline.DisplayName);
                // TotalSeconds is a double, so a 300-second interval becomes the text "300", which
                // int.TryParse in Validate accepts.
                UpdateInterval = base.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                // The cast assumes the edited timeline is an OutlookCalendarTimeline; any other
                // type throws InvalidCastException here.
                UseCategories = ((OutlookCalendarTimeline)base.State.EditedTimeline).UseCategories;
            }
            // Raised last so bindings see the property named by this string-table entry after the
            // list and fields are all set.
            base.OnPropertyChanged(Strings.GetString(33073));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Validation starts on a thread-pool task but immediately marshals back to the UI
            // thread, because it writes bound properties.
            return Task.Run<bool>(ValidateOnDispatcher);
        }

        /// <summary>
        /// Keeps the color already stored for a calendar in the edited timeline so re-saving does
        /// not recolor it; SingleOrDefault throws if two stored calendars share one id.
        /// </summary>
        private int GetCalendarColor(string calendarId)
        {
            if (base.State.EditedTimeline != null)
            {
                OutlookCalendar outlookCalendar = ((OutlookCalendarTimeline)base.State.EditedTimeline).OutlookCalendars.SingleOrDefault(c => c.OutlookCalendarId == calendarId);
                if (outlookCalendar != null)
                {
                    return outlookCalendar.Color;
                }
            }
            // New calendars all get the same color built from three pooled byte values.
            return ColorHelper.RgbValuesToColor((byte)ConstantPool.GetInt(4), (byte)ConstantPool.GetInt(5), (byte)ConstantPool.GetInt(6));
        }

        private bool TrySaveTimeline()
        {
            try
            {
                {
                    OutlookCalendarTimeline outlookCalendarTimeline;
                    // CreateCalendar runs only for checked items, and each call may look up the
                    // edited timeline's existing color.
                    List<OutlookCalendar> list = (from d in OutlookCalendars
                                                  where d.IsChecked
                                                  select CreateCalendar(d)).ToList();
                    // With no calendars selected the method returns before any timeline is created
                    // or changed.
                    if (list.Count() == 0)
                    {
                        return ConstantPool.GetInt(3) != 0;
                    }
                    if (base.State.EditedTimeline == null)
                    {
                        // The same string-table entry is passed as both arguments and reused as
                        // SourceTypeName.
                        outlookCalendarTimeline = (OutlookCalendarTimeline)timelineFactory.Create(Strings.GetString(33059), Strings.GetString(33059));
                        outlookCalendarTimeline.SourceTypeName = Strings.GetString(33059);
                    }
                    else
                    {
                        outlookCalendarTimeline = (OutlookCalendarTimeline)base.State.EditedTimeline;
                    }
                    // As in OnViewLoaded, an empty title is replaced by a translated default,
                    // though through a different string-table entry.
                    outlookCalendarTimeline.DisplayName = (string.IsNullOrEmpty(Title) ? Translation.Current[Strings.GetString(33053)] : Title);
                    // An empty interval uses a pooled number of seconds; otherwise int.Parse is
                    // used, so "600" gives a ten-minute interval and non-numeric text throws a
                    // FormatException that the catch below stores in Error.
                    outlookCalendarTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? ConstantPool.GetInt(78) : int.Parse(UpdateInterval));
                    outlookCalendarTimeline.SourceAddress = Strings.GetString(33021);
                    outlookCalendarTimeline.OutlookCalendars = list;
                    outlookCalendarTimeline.UseCategories = UseCategories;
                    // Events are fetched from today's date up to the date a pooled number of days
                    // later, using the day-start shift from a settings snapshot; the factory
                    // lambdas tie every created Group and Activity to this timeline.
                    OutlookCalendarImporter.GetEvents(list, UseCategories, () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline), () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), Clock.Now().Date, Clock.Now().AddDays(ConstantPool.GetDouble(0)).Date, globalAppSettings.GetSnapshot(null, ConstantPool.GetInt(3) != 0).GetDayStartShift());
                    // The state is updated only after the import succeeds, so an exception in
                    // GetEvents skips both AddTimeline and UpdateTimeline.
                    if (base.State.EditedTimeline == null)
                    {
                        base.State.AddTimeline(outlookCalendarTimeline);
                    }
                    else
                    {
                        base.State.UpdateTimeline(outlookCalendarTimeline);
                    }
                }
                return ConstantPool.GetInt(2) != 0;
            }
            catch (Exception error)
            {
                // Storing the exception raises PropertyChanged so the view can show what went
                // wrong instead of the wizard advancing.
                Error = error;
            }
            return ConstantPool.GetInt(3) != 0;
        }

        /// <summary>
        /// Returning null together with IsLastPage marks this as the final wizard page.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get
            {
                return ConstantPool.GetInt(2) != 0;
            }
        }

        private bool IsInEditedTimeline(OutlookCalendarModelItem d)
        {
            // Same cast assumption as OnViewLoaded; called only after EditedTimeline has been
            // checked for null.
            return ((OutlookCalendarTimeline)base.State.EditedTimeline).OutlookCalendars.Any(c => c.OutlookCalendarId == d.OutlookCalendarFolder.Id);
        }

        private bool ValidateOnDispatcher()
        {
            // Invoke blocks the calling task until Validate finishes on the UI thread and returns
            // its result.
            return Application.Current.Dispatcher.Invoke<bool>(Validate);
        }

        private bool Validate()
        {
            // An invalid interval is replaced by a string-table value before saving, so the
            // int.Parse in TrySaveTimeline reads that replacement rather than the rejected text.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var _))
            {
                UpdateInterval = Strings.GetString(33251);
            }
            if (!TrySaveTimeline())
            {
                // Shown only when saving failed, together with any Error set by TrySaveTimeline.
                ConnectionStatusVisible = ConstantPool.GetInt(2) != 0;
                return ConstantPool.GetInt(3) != 0;
            }
            return ConstantPool.GetInt(2) != 0;
        }

        /// <summary>
        /// Name and id are copied from the Outlook folder; the id is also the key later used by
        /// IsInEditedTimeline and GetCalendarColor.
        /// </summary>
        private OutlookCalendar CreateCalendar(OutlookCalendarModelItem d)
        {
            return new OutlookCalendar
            {
                Name = d.OutlookCalendarFolder.Name,
                OutlookCalendarId = d.OutlookCalendarFolder.Id,
                Color = GetCalendarColor(d.OutlookCalendarFolder.Id)
            };
        }
    }
}

internal sealed class Strings
{
    /// <summary>
    /// Looks up a prebuilt dictionary entry; an id not present in the resource throws
    /// KeyNotFoundException.
    /// </summary>
    public static string GetString(int id)
    {
        return StringTable.Instance.GetEntry(id);
    }

    /// <summary>
    /// XORs every character of the literal with 128 and with key, walking from the last index to
    /// the first; StringTable calls it with key 0 to get its resource name.
    /// </summary>
    public static string DecodeString(int key)
    {
        char[] array = "òÓùã".ToCharArray();
        int num = array.Length;
        while (--num >= 0)
        {
            array[num] = (char)(array[num] ^ 128 ^ key);
        }
        return new string(array);
    }

    private sealed class StringTable
    {
        /// <summary>
        /// Declared before Instance because static initializers run in textual order, and the
        /// Instance constructor needs this delegate.
        /// </summary>
        private static readonly StringDecoder decoder = new StringDecoder(DecodeString);

        public static readonly StringTable Instance = new StringTable();

        private readonly Dictionary<int, string> entries;

        private StringTable()
        {
            // The resource stream is passed through StreamHelper.Transform before reading, and its
            // length is captured once for the loop bound.
            Stream stream = StreamHelper.Transform(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder(0)));
            long length = stream.Length;
            BinaryReader reader = new BinaryReader(stream);
            entries = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // Each key comes from the stream position before the string is read, so the first
                // entry at position 0 gets (0+96)^34160 = 34064; positions strictly increase and
                // XOR with a constant is one-to-one, so Add never meets a duplicate key.
                entries.Add(((int)stream.Position + 96) ^ 34160, reader.ReadString());
            }
        }

        public string GetEntry(int id)
        {
            return entries[id];
        }
    }

    private delegate string StringDecoder(int key);
}

internal class ConstantPool
{
    /// <summary>
    /// Every getter indexes an array filled once by the singleton loader; an out-of-range index
    /// throws IndexOutOfRangeException.
    /// </summary>
    public static int GetInt(int index)
    {
        return ConstantPoolLoader.Instance.intValues[index];
    }

    public static long GetLong(int index)
    {
        return ConstantPoolLoader.Instance.longValues[index];
    }

    public static float GetFloat(int index)
    {
        return ConstantPoolLoader.Instance.floatValues[index];
    }

    public static double GetDouble(int index)
    {
        return ConstantPoolLoader.Instance.doubleValues[index];
    }

    /// <summary>
    /// Reads one array from the given bytes after the same stream transform; the using declaration
    /// disposes the transformed stream when the method returns.
    /// </summary>
    public static Array LoadArray(byte[] data)
    {
        using Stream stream = StreamHelper.Transform(new MemoryStream(data));
        return ConstantPoolLoader.ReadArray(stream);
    }

    /// <summary>
    /// XORs every character of the literal with 0x99 to produce the resource name used by
    /// ConstantPoolLoader.
    /// </summary>
    public static string DecodeResourceName()
    {
        char[] array = "ÌÈòÎé".ToCharArray();
        int num = array.Length;
        while (--num >= 0)
        {
            array[num] = (char)(array[num] ^ 0x99);
        }
        return new string(array);
    }

    private sealed class ConstantPoolLoader
    {
        /// <summary>
        /// Declared before Instance so the delegate exists when the static constructor call to
        /// ConstantPoolLoader runs.
        /// </summary>
        private static readonly ResourceNameProvider resourceNameProvider = new ResourceNameProvider(DecodeResourceName);

        public static readonly ConstantPoolLoader Instance = new ConstantPoolLoader();

        internal int[] intValues;

        internal long[] longValues;

        internal float[] floatValues;

        internal double[] doubleValues;

        private ConstantPoolLoader()
        {
            Stream input = StreamHelper.Transform(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameProvider()));
            Load(input);
        }

        /// <summary>
        /// The resource holds four sections in a fixed order (int, long, float, double), each a
        /// masked count followed by its values; reading out of that order would misalign every
        /// later value.
        /// </summary>
        private void Load(Stream input)
        {
            BinaryReader reader = new BinaryReader(input);
            int count = reader.ReadInt32() ^ 0x390F7ECB;
            // A count of zero or less leaves that array null, so any getter for that kind then
            // throws NullReferenceException.
            if (count > 0)
            {
                intValues = new int[count];
                // Values are stored from the last index down to the first, matching the order they
                // appear in the stream.
                while (--count >= 0)
                {
                    intValues[count] = reader.ReadInt32() ^ 846552766;
                }
            }
            count = reader.ReadInt32() ^ 981487002;
            if (count > 0)
            {
                longValues = new long[count];
                while (--count >= 0)
                {
                    // The int mask is widened to long before XOR, and because it is positive only
                    // the low 32 bits of each value change.
                    longValues[count] = reader.ReadInt64() ^ 902812935;
                }
            }
            count = reader.ReadInt32() ^ 609766598;
            if (count > 0)
            {
                floatValues = new float[count];
                while (--count >= 0)
                {
                    // Float and double values are stored unmasked; only their counts are XORed.
                    floatValues[count] = reader.ReadSingle();
                }
            }
            count = reader.ReadInt32() ^ 54958359;
            if (count > 0)
            {
                doubleValues = new double[count];
                while (--count >= 0)
                {
                    doubleValues[count] = reader.ReadDouble();
                }
            }
        }

        internal static Array ReadArray(Stream input)
        {
            BinaryReader reader = new BinaryReader(input);
            // The layout is a masked element count, a type name, then a one-byte type code; codes
            // 1 and 2 return byte and char arrays directly without resolving the type name.
            int count = reader.ReadInt32() ^ 684272142;
            string typeName = reader.ReadString();
            byte typeCode = reader.ReadByte();
            if (typeCode == 1)
            {
                byte[] bytes = new byte[count];
                reader.Read(bytes, 0, count);
                return bytes;
            }
            if (typeCode == 2)
            {
                // ReadChars counts characters, not bytes, using the reader's default UTF-8
                // decoding.
                return reader.ReadChars(count);
            }
            // Type.GetType with throwOnError true throws when the name cannot be resolved, rather
            // than returning null.
            Array array = Array.CreateInstance(Type.GetType(typeName, true), count);
            FillArray(typeCode, array, count, reader);
            return array;
        }

        private static void FillArray(byte typeCode, Array array, int count, BinaryReader reader)
        {
            // The type code picks the BinaryReader method for every element; SetValue throws if
            // the value read does not fit the array's element type.
            for (int index = 0; index < count; index++)
            {
                object value;
                switch (typeCode)
                {
                    case 3:
                        value = reader.ReadBoolean();
                        break;
                    case 4:
                        value = reader.ReadDouble();
                        break;
                    case 5:
                        value = reader.ReadInt16();
                        break;
                    case 6:
                        value = reader.ReadInt32();
                        break;
                    case 7:
                        value = reader.ReadInt64();
                        break;
                    case 8:
                        value = reader.ReadSByte();
                        break;
                    case 9:
                        value = reader.ReadSingle();
                        break;
                    case 10:
                        value = reader.ReadUInt16();
                        break;
                    case 11:
                        value = reader.ReadUInt32();
                        break;
                    case 12:
                        value = reader.ReadUInt64();
                        break;
                    case 13:
                        value = reader.ReadDecimal();
                        break;
                    default:
                        // Codes outside 3 to 13 are rejected here, since 1 and 2 are handled
                        // before FillArray is called.
                        throw new InvalidOperationException();
                }
                array.SetValue(value, index);
            }
        }
    }

    private delegate string ResourceNameProvider();
}
