// Stand-in for Microsoft.JScript.GlobalObject (JScript .NET's global functions): only unescape,
// which the form data export handler calls, with JavaScript's rules (%XX and %uXXXX; anything
// else, '+' included, is left as it is).
using System.Text;

namespace Microsoft.JScript
{
    public static class GlobalObject
    {
        public static string unescape(string str)
        {
            if (str == null)
                return "undefined";
            StringBuilder sb = new StringBuilder(str.Length);
            int i = 0;
            while (i < str.Length)
            {
                char c = str[i];
                int code;
                if (c == '%' && i + 6 <= str.Length && str[i + 1] == 'u' && TryHex(str, i + 2, 4, out code))
                {
                    sb.Append((char)code);
                    i += 6;
                }
                else if (c == '%' && i + 3 <= str.Length && TryHex(str, i + 1, 2, out code))
                {
                    sb.Append((char)code);
                    i += 3;
                }
                else
                {
                    sb.Append(c);
                    i++;
                }
            }
            return sb.ToString();
        }

        private static bool TryHex(string s, int start, int count, out int value)
        {
            value = 0;
            for (int i = start; i < start + count; i++)
            {
                int d = s[i] >= '0' && s[i] <= '9' ? s[i] - '0'
                    : s[i] >= 'a' && s[i] <= 'f' ? s[i] - 'a' + 10
                    : s[i] >= 'A' && s[i] <= 'F' ? s[i] - 'A' + 10 : -1;
                if (d < 0)
                    return false;
                value = value * 16 + d;
            }
            return true;
        }
    }
}
