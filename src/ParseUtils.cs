using System.Globalization;

public static class ParseUtils
{
    public static string ToStringFast(int i)
    {
        return i.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads an optionally signed run of decimal digits; parsing stops at the first other character.
    /// </summary>
    public static int IntParseFast(string s)
    {
        int result = 0;
        int i = 0;
        bool neg = false;
        if (s.Length > 0 && (s[0] == '-' || s[0] == '+'))
        {
            neg = s[0] == '-';
            i = 1;
        }
        for (; i < s.Length; i++)
        {
            char c = s[i];
            if (c < '0' || c > '9') break;
            result = result * 10 + (c - '0');
        }
        return neg ? -result : result;
    }
}
