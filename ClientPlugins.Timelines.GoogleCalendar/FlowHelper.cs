/*
 * Serves typed constants and rebuilt arrays from binary data. The nested DataStore singleton is
 * built on first use: it takes the embedded resource whose name DecodeText returns, passes that
 * stream through StreamHelper.Transform, and Load fills four count-prefixed arrays of ints, longs,
 * floats and doubles that the Get* methods index into. LoadArray takes a separate path: it
 * transforms a caller's byte buffer and ReadArray rebuilds one typed array from it.
 */
using System;
using System.Reflection;
using System.IO;

internal class FlowHelper
{
  /// <summary>
  /// The first call to any getter loads DataStore; a section whose decoded count was not positive
  /// leaves its array null, so indexing it throws NullReferenceException.
  /// </summary>
  public static int GetInt(int index)
  {
    return DataStore.Instance.Ints[index];
  }

  public static long GetLong(int index)
  {
    return DataStore.Instance.Longs[index];
  }

  public static float GetFloat(int index)
  {
    return DataStore.Instance.Floats[index];
  }

  public static double GetDouble(int index)
  {
    return DataStore.Instance.Doubles[index];
  }

  public static System.Array LoadArray(byte[] data)
  {
    // The transformed stream is disposed once ReadArray has read the array from it.
    using var input = StreamHelper.Transform(new MemoryStream(data));
    return DataStore.ReadArray(input);
  }

  public static string DecodeText()
  {
    // Each character is XORed with 135 independently, so walking from the last index to the first
    // gives the same result as walking forwards.
    char[] chars = "îÍÄïÞ".ToCharArray();
    int index = chars.Length;
    while ((index -= 1) >= 0)
    {
      chars[index] = (char)(chars[index] ^ 135);
    }

    return new string(chars);
  }

  internal static int ComputeCode(int value)
  {
    // Only the listed inputs have codes; any other value, such as 43, falls to the default and
    // returns -1.
    switch (value)
    {
      case 42:
        return -7;
      case 48:
        return -29;
      case 49:
        return -27;
      case 50:
        return -16;
      case 52:
        return -25;
      case 54:
        return -3;
      case 55:
        return -26;
      case 56:
        return -32;
      case 59:
        return -114;
      case 61:
        return -11;
      case 63:
        return -120;
      case 65:
        return -115;
      case 67:
        return -30;
      default:
        return -1;
    }
  }

  private sealed class DataStore
  {
    /// <summary>
    /// Static fields initialize in textual order, so this provider is assigned before Instance runs
    /// the constructor; swapping the two would leave it null there.
    /// </summary>
    private static readonly NameProvider resourceNameProvider = new NameProvider(FlowHelper.DecodeText);

    public static readonly DataStore Instance = new DataStore();

    internal int[] Ints;
    internal long[] Longs;
    internal float[] Floats;
    internal double[] Doubles;

    /// <summary>
    /// An explicit static constructor, even an empty one, removes beforefieldinit, so the resource
    /// loads on first access rather than at some earlier point.
    /// </summary>
    static DataStore()
    {
    }

    private DataStore()
    {
      var input = StreamHelper.Transform(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameProvider()));
      Load(input);
    }

    private void Load(Stream input)
    {
      int count;
      var reader = new BinaryReader(input);

      // Each count is XORed with its own key; elements fill from the end, so with count 3 the
      // first value read lands at index 2. Ints and longs are also XORed, while floats and doubles
      // are read unchanged.
      if ((count = reader.ReadInt32() ^ 1199052506) > 0)
      {
        Ints = new int[count];
        while ((count -= 1) >= 0)
        {
          Ints[count] = reader.ReadInt32() ^ 488643007;
        }
      }

      if ((count = reader.ReadInt32() ^ 2040836482) > 0)
      {
        Longs = new long[count];
        while ((count -= 1) >= 0)
        {
          Longs[count] = reader.ReadInt64() ^ 784538057L;
        }
      }

      if ((count = reader.ReadInt32() ^ 1579678213) > 0)
      {
        Floats = new float[count];
        while ((count -= 1) >= 0)
        {
          Floats[count] = reader.ReadSingle();
        }
      }

      if ((count = reader.ReadInt32() ^ 1702088945) > 0)
      {
        Doubles = new double[count];
        while ((count -= 1) >= 0)
        {
          Doubles[count] = reader.ReadDouble();
        }
      }
    }

    internal static System.Array ReadArray(Stream input)
    {
      var reader = new BinaryReader(input);

      int count;
      string typeName;
      byte typeCode;
      byte[] bytes;

      // Layout is a keyed count, a length-prefixed type name and a type code; codes 1 and 2 return
      // raw bytes or chars without using the name.
      count = reader.ReadInt32() ^ 1898406849;
      typeName = reader.ReadString();
      typeCode = reader.ReadByte();
      if (typeCode == 1)
      {
        bytes = new byte[count];
        reader.Read(bytes, 0, count);

        return bytes;
      }

      if (typeCode == 2)
        return reader.ReadChars(count);

      // Type.GetType is called with throwOnError true, so an unresolved name throws instead of
      // returning null.
      Array array = Array.CreateInstance(Type.GetType(typeName, true), count);
      FillArray(typeCode, array, count, reader);

      return array;
    }

    private static void FillArray(byte typeCode, Array array, int count, BinaryReader reader)
    {
      // Codes 3 to 13 pick a BinaryReader primitive, and SetValue needs the named element type to
      // accept the boxed value; an unknown code throws only if count is above zero.
      for (int index = 0; index < count; index++)
      {
        object value;
        switch (typeCode)
        {
          case 3:
            value = reader.ReadBoolean();
            break;

          case 4:
            value = reader.ReadDouble();
            break;

          case 5:
            value = reader.ReadInt16();
            break;

          case 6:
            value = reader.ReadInt32();
            break;

          case 7:
            value = reader.ReadInt64();
            break;

          case 8:
            value = reader.ReadSByte();
            break;

          case 9:
            value = reader.ReadSingle();
            break;

          case 10:
            value = reader.ReadUInt16();
            break;

          case 11:
            value = reader.ReadUInt32();
            break;

          case 12:
            value = reader.ReadUInt64();
            break;

          case 13:
            value = reader.ReadDecimal();
            break;

          default:
            throw new InvalidOperationException();
        }
        array.SetValue(value, index);
      }
    }
  }

  private delegate string NameProvider();
}
