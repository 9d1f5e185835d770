using System;
using System.Reflection;
using System.IO;

internal class FlowHelper
{
  public static int GetInt(int a)
  {
    return DataStore.Instance.Ints[a];
  }

  public static long GetLong(int a)
  {
    return DataStore.Instance.Longs[a];
  }

  public static float GetFloat(int a)
  {
    return DataStore.Instance.Floats[a];
  }

  public static double GetDouble(int a)
  {
    return DataStore.Instance.Doubles[a];
  }

  public static System.Array LoadArray(byte[] data)
  {
    using var st = StreamHelper.mh(new MemoryStream(data));
    return DataStore.ReadArray(st);
  }

  public static string DecodeText()
  {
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
    /// Must stay above Instance: static fields initialize in text order, and the DataStore
    /// constructor already calls this delegate.
    /// </summary>
    private static readonly NameProvider resourceNameProvider = new NameProvider(FlowHelper.DecodeText);

    public static readonly DataStore Instance = new DataStore();

    internal int[] Ints;
    internal long[] Longs;
    internal float[] Floats;
    internal double[] Doubles;

    /// <summary>
    /// An explicit static constructor keeps the type from being marked beforefieldinit, so loading
    /// waits until DataStore is first touched.
    /// </summary>
    static DataStore()
    {
    }

    private DataStore()
    {
      var st = StreamHelper.mh(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameProvider()));
      Load(st);
    }

    private void Load(Stream st)
    {
      int c;
      var br = new BinaryReader(st);

      // Sections are read in a fixed order: ints, longs, floats, doubles. A count of zero or less
      // leaves that array null, so its getter then throws.
      if ((c = br.ReadInt32() ^ 1199052506) > 0)
      {
        Ints = new int[c];
        // Filled from the last index down, so the stream holds elements in reverse order.
        while ((c -= 1) >= 0)
        {
          Ints[c] = br.ReadInt32() ^ 488643007;
        }
      }

      if ((c = br.ReadInt32() ^ 2040836482) > 0)
      {
        Longs = new long[c];
        while ((c -= 1) >= 0)
        {
          Longs[c] = br.ReadInt64() ^ 784538057L;
        }
      }

      if ((c = br.ReadInt32() ^ 1579678213) > 0)
      {
        Floats = new float[c];
        while ((c -= 1) >= 0)
        {
          // Floats and doubles are stored without a mask, unlike the counts.
          Floats[c] = br.ReadSingle();
        }
      }

      if ((c = br.ReadInt32() ^ 1702088945) > 0)
      {
        Doubles = new double[c];
        while ((c -= 1) >= 0)
        {
          Doubles[c] = br.ReadDouble();
        }
      }
    }

    internal static System.Array ReadArray(Stream st)
    {
      var br = new BinaryReader(st);

      int c;
      string da;
      byte et;
      byte[] f;

      c = br.ReadInt32() ^ 1898406849;
      // The type name is read even for kinds 1 and 2, to keep the stream position right.
      da = br.ReadString();
      et = br.ReadByte();
      if (et == 1)
      {
        f = new byte[c];
        br.Read(f, 0, c);

        return f;
      }

      if (et == 2)
        return br.ReadChars(c);

      // Throws if the type name cannot be resolved. SetValue in FillArray needs the element kind
      // to match this type exactly.
      Array d = Array.CreateInstance(Type.GetType(da, true), c);
      FillArray(et, d, c, br);

      return d;
    }

    private static void FillArray(byte co, Array du, int dv, BinaryReader dw)
    {
      for (int index = 0; index < dv; index++)
      {
        object value;
        switch (co)
        {
          case 3:
            value = dw.ReadBoolean();
            break;

          case 4:
            value = dw.ReadDouble();
            break;

          case 5:
            value = dw.ReadInt16();
            break;

          case 6:
            value = dw.ReadInt32();
            break;

          case 7:
            value = dw.ReadInt64();
            break;

          case 8:
            value = dw.ReadSByte();
            break;

          case 9:
            value = dw.ReadSingle();
            break;

          case 10:
            value = dw.ReadUInt16();
            break;

          case 11:
            value = dw.ReadUInt32();
            break;

          case 12:
            value = dw.ReadUInt64();
            break;

          case 13:
            value = dw.ReadDecimal();
            break;

          // Unknown kind codes stop the read.
          default:
            throw new InvalidOperationException();
        }
        du.SetValue(value, index);
      }
    }
  }

  private delegate string NameProvider();
}
