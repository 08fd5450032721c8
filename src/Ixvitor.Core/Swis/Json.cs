using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixvitor.Core.Swis;

/// <summary>Reads SWIS values leniently: servers send numbers as numbers, strings or booleans depending on the column.</summary>
public static class Json
{
    public static int Int(JsonNode? n, int fallback = 0)
    {
        // NaN marks "no number". Values outside int range also give the fallback. The cast
        // truncates toward zero: 2.9 gives 2, -2.9 gives -2.
        double d = Number(n, double.NaN);
        return double.IsNaN(d) || d < int.MinValue || d > int.MaxValue ? fallback : (int)d;
    }

    public static double Number(JsonNode? n, double fallback)
    {
        if (n is not JsonValue v) return fallback;
        switch (v.GetValueKind())
        {
            // ToJsonString gives the number's text whatever numeric type the value holds.
            case JsonValueKind.Number: return double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture);     // values made in memory hold an int, long or decimal, not a double
            case JsonValueKind.True: return 1;
            case JsonValueKind.False: return 0;
            case JsonValueKind.String:
                string s = v.GetValue<string>().Trim();
                // NumberStyles.Float has no thousands separators, so "1,000" fails here.
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
                // "true"/"false" in any case give 1/0. Anything else gives the fallback.
                return bool.TryParse(s, out bool b) ? (b ? 1 : 0) : fallback;
            default: return fallback;
        }
    }
}
