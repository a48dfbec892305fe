using g;
using Xunit;

namespace Maxpos.Tests.Foundation;

// The dictionary and JSON codec on the values the jobs pass: numbers as text, dates, nulls, nesting.
public class DictionaryJsonTests
{
    [Fact]
    public void Getters_read_text_numbers_dates_and_missing_keys()
    {
        var dic = xjson.dictify("{\"PRICE\":\"12.50\",\"amount\":3,\"selldate\":\"2026-12-13 10:20:30\",\"cardid\":null}");
        Assert.Equal(12.50m, dic.GetDecimal("price"));            // keys ignore case
        Assert.Equal(3, dic.GetInt32("AMOUNT"));
        Assert.Equal(new DateTime(2026, 12, 13, 10, 20, 30), dic.GetDateTime("selldate"));
        Assert.Equal(string.Empty, dic.GetString("cardid"));       // null reads as empty text
        Assert.Equal(string.Empty, dic.GetString("nosuchkey"));
        Assert.Equal(0, dic.GetInt32("nosuchkey"));
        Assert.Null(dic["nosuchkey"]);
    }

    [Fact]
    public void Stringify_and_parse_round_trip_escapes_lists_and_nulls()
    {
        var dic = new xdic("name", "矿泉水 \"500ml\"\r\n", "lines", new object[] { 1, "二", null }, "ok", true, "none", null);
        var text = xjson.stringify(dic);
        var back = xjson.dictify(text);
        Assert.Equal("矿泉水 \"500ml\"\r\n", back.GetString("name"));
        var lines = Assert.IsAssignableFrom<System.Collections.IList>(back["lines"]);
        Assert.Equal(3, lines.Count);
        Assert.Equal("二", lines[1]);
        Assert.Null(lines[2]);
        Assert.True(back.booln("ok"));
        Assert.True(back.ContainsKey("none"));
        Assert.Throws<ArgumentOutOfRangeException>(() => new xdic("odd"));
    }

    // The error log's Init handlers run: the class is already set up when one is added.
    [Fact]
    public void An_error_log_Init_handler_runs()
    {
        var ran = 0;
        Action h = () => ran++;
        xerr.Init += h;
        xerr.Init -= h;
        Assert.Equal(1, ran);
    }

    // Times, ids and characters come back as text and numbers keep their value under a comma-decimal
    // culture; an escaped line keeps a backslash that stands before n, r or t.
    [Fact]
    public void Other_values_and_escaped_lines_round_trip()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var back = xjson.dictify(xjson.stringify(new xdic("price", 12.5m, "time", new TimeSpan(8, 30, 0), "id", Guid.Empty, "flag", 'Y')));
            Assert.Equal(12.5m, back["price"]);
            Assert.Equal("08:30:00", back["time"]);
            Assert.Equal(Guid.Empty.ToString(), back["id"]);
            Assert.Equal("Y", back["flag"]);
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
        var text = "C:\\new\\temp\r\n第二行";
        Assert.Equal(text, Jalmevik.SingleLineText.decode_single_line_string(Jalmevik.SingleLineText.encode_single_line_string(text)));
    }
}
