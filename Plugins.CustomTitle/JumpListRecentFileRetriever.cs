using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds, in the jump lists of the user's recent-items folder, the most recently modified entry
/// whose file name is a name read from a window title. Each loaded list is kept with its file's
/// timestamp and loaded again only when that file changes.
/// </summary>
public class JumpListRecentFileRetriever
{
    private const int RetryLimit = 3;

    private readonly object syncLock = new object();
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new Dictionary<string, AutomaticDestinationWithTimestamp>();
    private string lastLookupKey;
    private int lookupTries;

    public bool IsEnabled { get; private set; }

    public void SetIsEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// Gives the full path of the newest matching entry (null if none), and whether the lookups
    /// for this name in this process have passed their limit, so that the answer may be kept.
    /// </summary>
    public (string lastModifiedFullName, bool jumpListFoundExceedRetryLimit) GetRecentFilePathDocument(string name, int processId)
    {
        lock (syncLock)
        {
            string key = processId + "\t" + name;
            lookupTries = key == lastLookupKey ? lookupTries + 1 : 1;
            lastLookupKey = key;

            DestListEntry lastModified = null;
            foreach (var entry in LoadJumpLists().SelectMany(q => q.DestListEntries))
            {
                if (string.Equals(GetFileName(entry.Path), name, StringComparison.OrdinalIgnoreCase)
                    && (lastModified == null || entry.LastModified > lastModified.LastModified))
                    lastModified = entry;
            }
            return (lastModified?.Path, lookupTries > RetryLimit);
        }
    }

    /// <summary>
    /// The folder Windows keeps automatic destinations in, under the user's application data
    /// folder (APPDATA on Windows, XDG_CONFIG_HOME or HOME/.config elsewhere).
    /// </summary>
    private static string GetAutomaticDestinationsDir()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Microsoft", "Windows", "Recent", "AutomaticDestinations");
    }

    private IEnumerable<AutomaticDestination> LoadJumpLists()
    {
        string dir = GetAutomaticDestinationsDir();
        string[] files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.automaticDestinations-ms") : new string[0];
        foreach (var removed in jumpLists.Keys.Except(files).ToList())
            jumpLists.Remove(removed);

        foreach (var file in files)
        {
            try
            {
                DateTime timestamp = File.GetLastWriteTimeUtc(file);
                if (!jumpLists.TryGetValue(file, out var loaded) || loaded.Timestamp != timestamp)
                    jumpLists[file] = new AutomaticDestinationWithTimestamp(new AutomaticDestination(File.ReadAllBytes(file)), timestamp);
            }
            catch (Exception e)
            {
                // A list that cannot be read is left out; the others are still searched.
                ApplicationLog.WriteError(e);
            }
        }
        return jumpLists.Values.Select(q => q.AutomaticDestination);
    }

    /// <summary>Jump lists hold Windows paths, so both separators end a folder name.</summary>
    private static string GetFileName(string path)
    {
        return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
    }
}
