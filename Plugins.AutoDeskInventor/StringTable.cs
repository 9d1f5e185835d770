/*
 * Loads a table of strings from an embedded resource on first lookup and serves them by integer
 * key; the resource name itself comes from XorChars with key 0.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringTable
{
    private sealed class ResourceStrings
    {
        private static readonly StringDecoder decoder;
        public static readonly ResourceStrings Instance;
        private Dictionary<int, string> strings;

        static ResourceStrings()
        {
            decoder = new StringDecoder(XorChars);
            Instance = new ResourceStrings();
        }

        private ResourceStrings()
        {
            Stream stream = StreamHelper.Transform(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder(0)));
            long length = stream.Length;
            BinaryReader reader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // Each key is the string's starting offset plus 8, XORed with 25982, so the string
                // at offset 0 gets 8 ^ 25982 = 25974. Offsets only rise, so the keys never collide
                // in Add.
                strings.Add(((int)stream.Position + 8) ^ 25982, reader.ReadString());
            }
        }

        public string GetString(int key)
        {
            // A key that is not in the table throws KeyNotFoundException.
            return strings[key];
        }
    }

    private delegate string StringDecoder(int key);

    public static string LookupString(int key)
    {
        return ResourceStrings.Instance.GetString(key);
    }

    public static string XorChars(int key)
    {
        char[] chars = "ÆãàÑ".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            chars[index] = (char)(chars[index] ^ 130 ^ key);
        }
        return new string(chars);
    }
}
