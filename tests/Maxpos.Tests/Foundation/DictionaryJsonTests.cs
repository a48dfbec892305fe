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
}
