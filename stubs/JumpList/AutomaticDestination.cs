// Stand-in for the jump-list reader library: reads a plain form of an automatic-destinations file, UTF-8 text, one entry a line: full path TAB last-modified time (ISO 8601, e.g. 2024-05-01T10:00:00Z); other lines are skipped.
using System.Globalization;
using System.Text;

namespace JumpList.Automatic;

public class AutomaticDestination
{
    public List<DestListEntry> DestListEntries { get; } = new List<DestListEntry>();

    public AutomaticDestination(byte[] rawBytes)
    {
        foreach (var line in Encoding.UTF8.GetString(rawBytes).Split('\n'))
        {
            var items = line.TrimEnd('\r').Split('\t');
            if (items.Length == 2 && DateTimeOffset.TryParse(items[1], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var lastModified))
                DestListEntries.Add(new DestListEntry(items[0], lastModified));
        }
    }
}

public class DestListEntry
{
    public string Path { get; }
    public DateTimeOffset LastModified { get; }

    public DestListEntry(string path, DateTimeOffset lastModified)
    {
        Path = path;
        LastModified = lastModified;
    }
}
