/*
 * Adds a test for whether a string contains any of several characters.
 */
namespace DradaTo.Core;

internal static class StringExtensions
{
    public static bool ContainsAny(this string value, char[] characters) => value.IndexOfAny(characters) >= 0;
}
