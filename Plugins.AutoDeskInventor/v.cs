using System.IO;

/// <summary>
/// The stream step of StringTable: it decodes nothing and no resource ships, so what reads it
/// fails at run time.
/// </summary>
internal static class v
{
    public static Stream ep(Stream stream) => stream;
}
