// Stand-in for the bank card terminal behind the HQ server's Bankmis service (ServiceInvoke Func=Bankmis,
// which the till's n_bankmis_prinelix sends its request to). No card reader is here: a card is at a
// till's terminal only when a test (or a user, by hand) marks it in hq_bank_cards (posid, card_id).
// The terminal then approves the request for the amount asked and the mark is used up; without a
// mark it refuses with a message.
using MySqlConnector;

namespace HqServer;

public static class BankTerminal
{
    public static string Answer(MySqlConnection c, Row p)
    {
        string card = null;
        using (var cmd = new MySqlCommand(@"create table if not exists hq_bank_cards(posid varchar(30) not null primary key, card_id varchar(20) not null);
            select card_id from hq_bank_cards where posid=@p0; delete from hq_bank_cards where posid=@p0", c))
        {
            cmd.Parameters.AddWithValue("@p0", p.Str("收银机号"));
            using var r = cmd.ExecuteReader();
            do if (r.FieldCount > 0 && r.Read()) card = r.GetString(0); while (r.NextResult());
        }
        if (card == null) return Json.Write(new Row { ["返回码"] = "XX", ["返回码含义"] = "终端未读到银行卡,交易取消" });
        var now = DateTime.Now;
        return Json.Write(new Row
        {
            ["返回码"] = "00", ["返回码含义"] = "交易成功", ["交易代码"] = p.Str("交易代码"), ["交易金额"] = p.Str("交易金额"),
            ["卡号"] = card, ["参考号"] = now.ToString("yyMMddHHmmss"), ["银行主机日期"] = now.ToString("yyyyMMdd"), ["银行主机时间"] = now.ToString("HHmmss")
        });
    }
}
