// Part of the HQ server stand-in: JSON in the till's own form (compact; strings escape only \ " \n \r \t,
// as its reader expects; dates as yyyy-MM-dd HH:mm:ss) and a case-insensitive row type.
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace HqServer;

public class Row : Dictionary<string, object>
{
    public Row() : base(StringComparer.OrdinalIgnoreCase) { }

    public string Str(string key) => TryGetValue(key, out var v) ? Json.Text(v) : "";

    public decimal Dec(string key)
    {
        if (!TryGetValue(key, out var v) || v == null) return 0;
        if (v is decimal d) return d;
        return decimal.TryParse(Json.Text(v), NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0;
    }

    /// <summary>The rows held under key: one object or a list of objects.</summary>
    public List<Row> Rows(string key)
    {
        if (!TryGetValue(key, out var v)) return new List<Row>();
        if (v is Row r) return new List<Row> { r };
        return v is List<object> l ? l.OfType<Row>().ToList() : new List<Row>();
    }
}

public static class Json
{
    public static object Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        using var doc = JsonDocument.Parse(text, new JsonDocumentOptions { AllowTrailingCommas = true });
        return From(doc.RootElement);
    }

    /// <summary>A JSON object given as text (a request field such as parm or jsstr); empty when it is not one.</summary>
    public static Row ParseRow(string text)
    {
        try { return Parse(text) as Row ?? new Row(); }
        catch (JsonException) { return new Row(); }
    }

    static object From(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                var row = new Row();
                foreach (var p in e.EnumerateObject()) row[p.Name] = From(p.Value);
                return row;
            case JsonValueKind.Array:
                return e.EnumerateArray().Select(From).ToList();
            case JsonValueKind.String:
                return e.GetString();
            case JsonValueKind.Number:
                return e.TryGetDecimal(out var m) ? m : e.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }

    /// <summary>A value as the text GetString answers with.</summary>
    public static string Text(object v)
    {
        switch (v)
        {
            case null:
            case DBNull:
                return "";
            case string s:
                return s;
            case DateTime d:
                return d.ToString(d.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            case bool b:
                return b ? "1" : "0";
            case Row or List<object>:
                return Write(v);
            default:
                return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }

    public static string Write(object o)
    {
        var sb = new StringBuilder();
        Write(sb, o);
        return sb.ToString();
    }

    static void Write(StringBuilder sb, object o)
    {
        switch (o)
        {
            case null:
            case DBNull:
                sb.Append("null");
                break;
            case bool b:
                sb.Append(b ? "true" : "false");
                break;
            case decimal or double or float or int or long or short or byte or uint or ulong or ushort or sbyte:
                sb.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
                break;
            case byte[] bytes:
                Write(sb, Convert.ToBase64String(bytes));
                break;
            case IDictionary<string, object> dic:
                sb.Append('{');
                var first = true;
                foreach (var kv in dic)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, kv.Key);
                    sb.Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
                break;
            case IEnumerable list when o is not string:
                sb.Append('[');
                var next = false;
                foreach (var item in list)
                {
                    if (next) sb.Append(',');
                    next = true;
                    Write(sb, item);
                }
                sb.Append(']');
                break;
            default:
                sb.Append('"').Append(Text(o).Replace("\\", "\\\\").Replace("\"", "\\\"")
                    .Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t")).Append('"');
                break;
        }
    }
}
