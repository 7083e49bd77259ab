 /*
  * Substring helpers that clamp to the string's length instead of throwing when the requested span
  * runs past the end.
  */
 namespace TalveRa.JalbeTec.Classes;
public static class StringExtension {
    public static string Left(this string s, int len)
    {
        if (s.Length > len)
        {
            return s.Substring(0, len);
        }

        return s;
    }

    /// <summary>
    /// pos is zero-based; "hello".Mid(3, 5) clamps len to 2 and returns "lo", and pos 5 returns an
    /// empty string.
    /// </summary>
    public static string Mid(this string s, int pos, int len)
    {
        if (pos > s.Length)
        {
            return "";
        }

        if (s.Length - pos < len)
        {
            len = s.Length - pos;
        }

        return s.Substring(pos, len);
    }

    public static string Right(this string s, int len)
    {
        if (len < s.Length)
        {
            return s.Substring(s.Length - len, len);
        }

        return s;
    }
}
