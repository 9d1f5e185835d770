// Stand-in for the host program: the start. Reads one command a line from standard input.
using Host;

var dataDir = args.Length >= 2 && args[0] == "--data"
    ? Path.GetFullPath(args[1])
    : Path.Combine(Path.GetTempPath(), "host-data");
Directory.CreateDirectory(dataDir);
using var host = new PluginHost(dataDir, Console.Out);
Console.WriteLine($"host started, data in {dataDir}; commands: list, timeline, load, fetch, document, status, set, quit");
string line;
while ((line = Console.ReadLine()) != null && host.Execute(line))
{
}
