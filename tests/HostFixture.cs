using Host;
using Xunit;

namespace Tests;

/// <summary>One host, with every plug-in loaded, over a data folder of its own.</summary>
public sealed class HostFixture : IDisposable
{
    private readonly StringWriter output = new StringWriter();

    public HostFixture()
    {
        DataDir = Directory.CreateTempSubdirectory("host-tests").FullName;
        Host = new PluginHost(DataDir, output);
    }

    public string DataDir { get; }
    public PluginHost Host { get; }

    /// <summary>Runs commands on the host and returns what it printed.</summary>
    public string Run(params string[] commands)
    {
        output.GetStringBuilder().Clear();
        foreach (var command in commands)
            Host.Execute(command);
        return output.ToString();
    }

    public void Dispose()
    {
        Host.Dispose();
        Directory.Delete(DataDir, true);
    }
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}
