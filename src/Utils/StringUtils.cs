using System;
using System.Linq;

namespace FENREVIA.Framework.Backend.Utils;

public static class StringUtils
{
    /// <summary>
    /// Lowercases the leading run of capitals and stops before a capital that starts a lowercase
    /// word. "HTMLParser" becomes "htmlParser" and "Hello" becomes "hello".
    /// </summary>
    public static string ToCamelCase(this string s)
    {
        if (string.IsNullOrWhiteSpace(s) || !char.IsUpper(s[0]))
            return s;

        char[] chars = s.ToCharArray();

        for (int i = 0; i < chars.Length; i++)
        {
            if (i == 1 && !char.IsUpper(chars[i]))
                break;

            bool hasNext = (i + 1) < chars.Length;

            if (i > 0 && hasNext && !char.IsUpper(chars[i + 1]))
            {
                // if the next character is a space, which is not considered uppercase 
                // (I want to treat it as uppercase), consider it as part of the title
                if (chars[i + 1] != ' ')
                    break;

                chars[i] = char.ToLowerInvariant(chars[i]);
                break;
            }
            chars[i] = char.ToLowerInvariant(chars[i]);
        }

        return new string(chars);
    }

    public static string FirstNotNullOrEmpty(params string[] strings)
    {
        // Throws InvalidOperationException when every argument is null or empty.
        return strings.First(s => !string.IsNullOrEmpty(s));
    }
}
