/*
 * Looks up strings by integer id in a table built once from an embedded resource. The first
 * GetString call creates the shared StringTable, whose constructor reads the whole stream as
 * length-prefixed strings keyed by offset; later calls are only a dictionary lookup, and an
 * unknown id throws KeyNotFoundException.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class ResourceStrings
{
    public static string GetString(int id) => StringTable.Instance.GetEntry(id);

    public static string DecodeString(int key)
    {
        char[] chArray = "þýãåÅ".ToCharArray();
        var index = chArray.Length;
        // Each char is XORed with both 147 and the key, from the last index to the first.
        while ((index -= 1) >= 0)
            chArray[index] = (char)(chArray[index] ^ 147 ^ key);
        return new string(chArray);
    }

    private delegate string StringDecoder(int key);

    private sealed class StringTable
    {
        static StringTable()
        {
        }

        /// <summary>
        /// Must stay above Instance: static initializers run in text order and the constructor
        /// calls decoder, which would otherwise still be null.
        /// </summary>
        private static readonly StringDecoder decoder = DecodeString;
        public static readonly StringTable Instance = new();

        private Dictionary<int, string> entries;

        private StringTable()
        {
            using var stream = StreamHelper.Transform(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder(0)))!;
            using var binaryReader = new BinaryReader(stream);
            var length = stream.Length;
            entries = new Dictionary<int, string>();
            // Position is read before ReadString advances it, so the key is start offset plus 19,
            // XORed with 9661; a string at offset 0 gets 19 ^ 9661 = 9646.
            while (stream.Position < length)
                entries.Add(((int)stream.Position + 19) ^ 9661, binaryReader.ReadString());
        }

        public string GetEntry(int id)
        {
            return entries[id];
        }
    }
}
