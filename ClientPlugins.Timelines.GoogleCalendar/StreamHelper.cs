using System.IO;

/// <summary>
/// The stream step of the hidden strings: it decodes nothing and hands the stream back, and no
/// resource ships, so what reads the hidden strings fails at run time.
/// </summary>
internal static class StreamHelper
{
  public static Stream Transform(Stream stream) => stream;
}
