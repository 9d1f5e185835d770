using System.IO;

/// <summary>
/// The stream step of Strings and ConstantPool: it decodes nothing and no resource ships, so what
/// reads them fails at run time.
/// </summary>
internal static class StreamHelper
{
    public static Stream Transform(Stream stream) => stream;
}
