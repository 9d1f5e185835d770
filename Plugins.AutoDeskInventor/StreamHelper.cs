using System.IO;

/// <summary>
/// The stream step of StringTable: it decodes nothing and no resource ships, so what reads it
/// fails at run time.
/// </summary>
internal static class StreamHelper
{
    public static Stream Transform(Stream stream) => stream;
}
