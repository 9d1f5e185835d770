using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Remembers the document found for the last window asked about (process name, process id and
/// title), and counts the jump-list lookups for that window that found no file.
/// </summary>
public class RecentFileCache
{
    private const int JumpListFileRetryLimit = 3;

    private string windowKey;
    private DocumentInfo document;
    private int jumpListFileRetries;

    /// <summary>
    /// Gives the document cached for this window; for another window, forgets the cached one and
    /// its count, and gives null.
    /// </summary>
    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        string key = GetWindowKey(application);
        if (key == windowKey)
            return document;
        windowKey = key;
        document = null;
        jumpListFileRetries = 0;
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo di)
    {
        windowKey = GetWindowKey(application);
        document = di;
    }

    /// <summary>
    /// Counts one more lookup that found no file when countRetry is set, and says whether this
    /// window's lookups have passed their limit.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool countRetry)
    {
        if (countRetry)
            jumpListFileRetries++;
        return jumpListFileRetries > JumpListFileRetryLimit;
    }

    private static string GetWindowKey(ApplicationInfo application)
    {
        return application.ProcessName + "\t" + application.ProcessId + "\t" + application.WindowTitle;
    }
}
