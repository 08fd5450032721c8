using System.Globalization;

namespace Ixvitor.Core;

/// <summary>Comma-separated lines for the device lists people export to a spreadsheet.</summary>
public static class Csv
{
    public static string Row(params object?[] fields) => string.Join(",", fields.Select(Field));

    private static string Field(object? value)
    {
        // Invariant culture writes decimals with a point, so a number never splits across two
        // columns. Null becomes an empty field.
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        // Quoted only when it holds a comma, quote or line break, with inner quotes doubled: a"b,c
        // becomes "a""b,c".
        return text.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
    }
}
