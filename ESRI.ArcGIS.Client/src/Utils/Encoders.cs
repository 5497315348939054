/*
 * Percent-encodes a string for URLs. Letters, digits and -_.!*'() pass through, spaces become '+',
 * and every other byte becomes '%' plus two lowercase hex digits. UrlEncodeBytes first counts the
 * bytes that need work, so it can return the input array untouched when there are none, and then
 * sizes the output exactly.
 */
using System.Text;

namespace ESRI.ArcGIS.Client.Utils
{
  /// <summary>
  /// Utility class containing helper methods for encoding strings in a ASCII-safe ways.
  /// </summary>
  internal static class Encoders
  {
    //
    // UrlEncoder
    //

    public static string UrlEncode(string str)
    {
      if (str == null)
        return null;

      byte[] bytes = Encoding.UTF8.GetBytes(str);
      return Encoding.ASCII.GetString(UrlEncodeBytes(bytes));
    }

    static byte[] UrlEncodeBytes(byte[] bytes)
    {
      int len = bytes.Length;
      int bytesToEncode = 0;
      int spacesToEncode = 0;


      for (int i = 0; i < len; ++i)
      {
        // Bytes above 127, which are parts of UTF-8 multibyte sequences, fall outside every safe
        // range and are escaped.
        char ch = (char)bytes[i];

        if (ch == ' ')
        {
          spacesToEncode++;
        }
        else
        {
          if (!IsSafe(ch))
            bytesToEncode++;
        }
      }

      if (spacesToEncode == 0 && bytesToEncode == 0)
        return bytes;

      // Each unsafe byte grows from one byte to three, while a space stays one byte as '+'. For
      // example, 'a b/' has 4 bytes and encodes to the 6 bytes a+b%2f.
      byte[] encodedBytes = new byte[len + bytesToEncode * 2];
      int pos = 0;

      for (int i = 0; i < len; ++i)
      {
        byte b = bytes[i];
        char ch = (char)b;
        if (IsSafe(ch))
          encodedBytes[pos++] = b;
        else if (ch == ' ')
          encodedBytes[pos++] = (byte)'+';
        else
        {
          encodedBytes[pos++] = (byte)'%';
          encodedBytes[pos++] = (byte)IntToHex((b >> 4) & 0xf);
          encodedBytes[pos++] = (byte)IntToHex(b & 0x0f);
        }
      }

      return encodedBytes;
    }

    static char IntToHex(int n)
    {
      if (n <= 9)
        return (char)(n + (int)'0');
      else
        return (char)(n - 10 + (int)'a');
    }

    static bool IsSafe(char ch)
    {
      if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z' || ch >= '0' && ch <= '9')
        return true;
      switch (ch)
      {
        case '-':
        case '_':
        case '.':
        case '!':
        case '*':
        case '\'':
        case '(':
        case ')':
          return true;
      }

      return false;

    }
  }
}
