/*
 * Appends " (Infinity)" to bulleted shop lines that start with the given label, just before their
 * // separator.
 */
using System.Text.RegularExpressions;
namespace WELVOTO.InfinityLight;
public static class InteractionHints
{
    public static string ShopText(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"(?m)^(\s*\*\s*无尽手电筒)([ \t]*//)", "$1 (Infinity)$2");
    }
}
