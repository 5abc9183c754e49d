// Stand-in for string.Replace(string, string, StringComparison), which net48 lacks.
namespace System;

internal static class StringReplaceShim
{
    public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparisonType)
    {
        // A null oldValue throws ArgumentException in this stub, whereas .NET throws
        // ArgumentNullException for it.
        if (string.IsNullOrEmpty(oldValue)) throw new ArgumentException("The old value cannot be empty.", nameof(oldValue));
        var result = new System.Text.StringBuilder();
        var start = 0;
        for (var found = value.IndexOf(oldValue, comparisonType); found >= 0; found = value.IndexOf(oldValue, start, comparisonType))
        {
            result.Append(value, start, found - start).Append(newValue);
            start = found + oldValue.Length;
        }

        return result.Append(value, start, value.Length - start).ToString();
    }
}
