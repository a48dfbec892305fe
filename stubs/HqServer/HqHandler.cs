// Part of the HQ application server stand-in: answers one Tero request by doing the work on the
// corporation's own MariaDB database db<corpid> (the request's Database header or field, the token
// from sAuthen, or the default database). SQL the till sends is the protocol and runs as sent; SQL
// written here takes its values as parameters. The payment providers behind OnlinePay are not here:
// an order is recorded in hq_pay_orders and stays WAIT_BUYER_PAY until a test sets it paid there.
// Stored-value cards are the server's own: they are paid from vip_cards.card_money and the purse (vip_bags).
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;
using Tero;

namespace HqServer;

/// <summary>A refusal the till shows to the user as it is.</summary>
public class WarnException(string message) : Exception(message);

/// <summary>An action or file this server does not have.</summary>
public class NotFoundException(string message) : Exception(message);

public class HqHandler : TeroHandler
{
    static readonly ConcurrentDictionary<string, string> Tokens = new();
    static readonly ConcurrentDictionary<string, bool> Prepared = new(StringComparer.OrdinalIgnoreCase);
    Row Body;
    string Database = "";

    protected internal override void OnLoad()
    {
        var action = Request.Action ?? "";
        try
        {
            Body = Json.ParseRow(Request.Body);
            if (action.Equals("getfile", StringComparison.OrdinalIgnoreCase))
            {
                SendFile();
                return;
            }
            Response.Write(Dispatch(action));
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {action} {Database} ok");
        }
        catch (Exception ex)
        {
            Response.StatusCode = ex is NotFoundException ? 404 : ex is WarnException ? 400 : 500;
            Response.Write(Json.Write(new Row
            {
                ["type"] = ex is WarnException ? "WarningException" : "Exception",
                ["message"] = ex.Message,
                ["stack"] = ""
            }));
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {action} {Database} {Response.StatusCode}: {ex.Message}");
        }
    }

    string Dispatch(string action)
    {
        switch (action)
        {
            case "sAuthen": return Authen();
            case "GetServiceStatus": return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            case "GetPackageFolder": return PackageFolder();
            case "GetUpdatePackage": return UpdatePackage();
            case "GetSQLJSon": return Sql(c => Json.Write(Rows(c, Body.Str("sql"))));
            case "GetString": return Sql(c => Json.Text(Scalar(c, Body.Str("sql"))));
            case "ExecuteTransaction": return Sql(c => Execute(c, Body.Str("sql"), true));
            case "ExecuteSQL": return Sql(c => Execute(c, Body.Str("sql"), Body.Str("transaction") == "YES"));
            case "GetCardMoney": return Sql(CardMoney);
            case "CardinfoSure": return Sql(CardinfoSure);
            case "GetCouponList": return Sql(CouponList);
            case "OnlinePay": return Sql(OnlinePay);
            case "GetOnlinePayResult": return Sql(PayResult);
            case "GetOnlineSupplyResult": return Sql(SupplyResult);
            case "OnlinePayCancel": return Sql(PayCancel);
            case "GetVipOrderInfo": return Sql(VipOrderInfo);
            case "GetReceiptList": return Sql(ReceiptList);
            case "GetHmcxInfo": return Sql(c => Json.Write(new Row { ["ReturnCode"] = "OK", ["Result"] = Body.Str("sql") == "" ? "" : Json.Text(Scalar(c, Body.Str("sql"))) }));
            case "GetServiceProperty": return Sql(c => Json.Text(Scalar(c, "select message from system_config where code=@p0 limit 1", true, Body.Str("key"))));
            case "ServiceInvoke": return Sql(ServiceInvoke);
            case "UpdataToServer": return Sql(UpdataToServer);
            case "WkqProcess":
            case "UpdateOrderStatus":
                return Sql(c => { Keep(c, action, "", "", Body.Str(action == "WkqProcess" ? "parm" : "vip_order")); return Ok(); });
            default: throw new NotFoundException("服务器没有此功能: " + action);
        }
    }

    static string Ok() => Json.Write(new Row { ["ReturnCode"] = "OK" });

    #region database
    string Db()
    {
        var db = Request.Headers["Database"];
        if (string.IsNullOrEmpty(db)) db = Body.Str("Database");
        if (string.IsNullOrEmpty(db)) db = Body.Str("db");
        if (string.IsNullOrEmpty(db)) Tokens.TryGetValue(Request.Headers["access_token"] ?? "", out db);
        if (string.IsNullOrEmpty(db)) db = Program.DefaultDb();
        if (string.IsNullOrEmpty(db)) throw new WarnException("服务器未指定数据库(Database)");
        return db;
    }

    string Sql(Func<MySqlConnection, string> work)
    {
        var db = Database = Db();
        var b = new MySqlConnectionStringBuilder(Program.DbConnection) { Database = db };
        using var c = new MySqlConnection(b.ConnectionString);
        c.Open();
        if (!Prepared.ContainsKey(db))
        {
            // The server's own bookkeeping: payment orders and received uploads.
            Execute(c, @"create table if not exists hq_pay_orders(
                billid varchar(64) not null primary key, paytype varchar(20), payment varchar(20),
                card_id varchar(64), card_face varchar(64), posid varchar(30), receipt varchar(30), organ varchar(20),
                sum_pay decimal(12,2) not null default 0, trade_status varchar(20) not null default 'WAIT_BUYER_PAY',
                card_type varchar(20), card_money decimal(12,2), proresult text, parm longtext,
                busdate datetime not null default current_timestamp,
                moditime timestamp not null default current_timestamp on update current_timestamp);
              create table if not exists hq_uploads(nd int not null auto_increment primary key,
                action varchar(40) not null, func varchar(40), item varchar(60), data longtext,
                recdate datetime not null default current_timestamp)", false);
            Prepared[db] = true;
        }
        return work(c);
    }

    /// <summary>Rows of the first result that has columns. Values given are @p0, @p1 …</summary>
    static List<object> Rows(MySqlConnection c, string sql, bool ifTable = false, params object[] args)
    {
        var list = new List<object>();
        using var cmd = new MySqlCommand(sql, c);
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        try
        {
            using var r = cmd.ExecuteReader();
            do
            {
                if (r.FieldCount == 0) continue;
                while (r.Read())
                {
                    var row = new Row();
                    for (int i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.GetValue(i);
                    list.Add(row);
                }
                break;
            } while (r.NextResult());
        }
        catch (MySqlException ex) when (ifTable && ex.ErrorCode == MySqlErrorCode.NoSuchTable)
        {
            // A table the server database does not have holds no rows.
        }
        return list;
    }

    static object Scalar(MySqlConnection c, string sql, bool ifTable = false, params object[] args) =>
        Rows(c, sql, ifTable, args).Cast<Row>().FirstOrDefault()?.Values.FirstOrDefault();

    static string Execute(MySqlConnection c, string sql, bool transaction, params object[] args)
    {
        using var tx = transaction ? c.BeginTransaction() : null;
        using var cmd = new MySqlCommand(sql, c, tx);
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        var n = cmd.ExecuteNonQuery();
        tx?.Commit();
        return n.ToString();
    }

    /// <summary>
    /// Writes rows into the table of that name (replace), with the columns the table has; -1 when
    /// the database has no such table.
    /// </summary>
    static int Store(MySqlConnection c, MySqlTransaction tx, string table, List<Row> rows)
    {
        if (!Regex.IsMatch(table, "^[A-Za-z0-9_]+$")) return -1;
        var cols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = new MySqlCommand("select column_name, data_type from information_schema.columns where table_schema=database() and table_name=@t", c, tx))
        {
            cmd.Parameters.AddWithValue("@t", table.ToLowerInvariant());
            using var r = cmd.ExecuteReader();
            while (r.Read()) cols[r.GetString(0)] = r.GetString(1);
        }
        if (cols.Count == 0) return -1;
        int n = 0;
        foreach (var row in rows)
        {
            var keys = row.Keys.Where(cols.ContainsKey).ToList();
            if (keys.Count == 0) continue;
            using var cmd = new MySqlCommand($"replace into `{table}` ({string.Join(",", keys.Select(k => "`" + k + "`"))}) values ({string.Join(",", keys.Select((k, i) => "@p" + i))})", c, tx);
            for (int i = 0; i < keys.Count; i++) cmd.Parameters.AddWithValue("@p" + i, DbValue(row[keys[i]], cols[keys[i]]));
            n += cmd.ExecuteNonQuery();
        }
        return n;
    }

    static object DbValue(object v, string type)
    {
        if (v == null) return DBNull.Value;
        if (v is Row or List<object>) return Json.Write(v);
        if (v is string s && type is "date" or "datetime" or "timestamp")
        {
            if (s == "") return DBNull.Value;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
        }
        return v;
    }

    static void Keep(MySqlConnection c, string action, string func, string item, string data)
    {
        Execute(c, "insert into hq_uploads(action,func,item,data) values(@p0,@p1,@p2,@p3)", false, action, func, item, data);
    }
    #endregion

    #region connection, files
    string Authen()
    {
        var db = Request.Headers["Database"];
        if (string.IsNullOrEmpty(db)) db = Body.Str("Database");
        if (string.IsNullOrEmpty(db)) db = Program.DefaultDb() ?? "";
        else if (!Program.DatabaseExists(db)) throw new WarnException("服务器上没有数据库: " + db);
        var token = Guid.NewGuid().ToString("N");
        Tokens[token] = db;
        var cert = Body.Str("Certificate");
        return Json.Write(new Row
        {
            ["ReturnCode"] = "OK",
            ["jwt"] = new List<object> { new Row
            {
                ["ReturnCode"] = "OK",
                ["corpid"] = db.StartsWith("db", StringComparison.OrdinalIgnoreCase) ? db.Substring(2) : db,
                ["organ"] = "",
                ["database"] = db,
                ["access_token"] = token
            } },
            ["Certificate"] = cert == "" ? Guid.NewGuid().ToString("N") : cert
        });
    }

    /// <summary>A zip of the folder &lt;pkgdir&gt;/appname/path (entries under path/), when a file in it is newer than lastdate.</summary>
    string PackageFolder()
    {
        var rel = Path.Combine(Body.Str("appname"), Body.Str("path"));
        if (Program.PackageDir == null || rel.Contains("..") || Path.IsPathRooted(rel)) return "";
        var dir = Path.Combine(Program.PackageDir, rel);
        if (!Directory.Exists(dir)) return "";
        DateTime.TryParse(Body.Str("lastdate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var since);
        if (!Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any(f => File.GetLastWriteTime(f) > since)) return "";
        var zip = Path.Combine(Program.TempDir, DateTime.Now.Ticks + ".zip");
        // Entry names in GBK: the till unzips with that encoding.
        ZipFile.CreateFromDirectory(dir, zip, CompressionLevel.Optimal, true, Encoding.GetEncoding("gbk"));
        return zip;
    }

    /// <summary>A copy of &lt;pkgdir&gt;/Update/&lt;program&gt;.zip, when it is newer than the till's LocalModitime.</summary>
    string UpdatePackage()
    {
        if (Program.PackageDir == null) return "";
        var name = Path.GetFileNameWithoutExtension(Body.Str("Program").Replace('\\', '/').Split('/').Last());
        var file = Path.Combine(Program.PackageDir, "Update", name + ".zip");
        if (name == "" || !File.Exists(file)) return "";
        if (DateTime.TryParse(Body.Str("LocalModitime"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)
            && File.GetLastWriteTime(file) <= local) return "";
        var copy = Path.Combine(Program.TempDir, DateTime.Now.Ticks + ".zip");
        File.Copy(file, copy);
        return copy;
    }

    /// <summary>getfile: a file this server handed out (temporary folder) or one under the package folder.</summary>
    void SendFile()
    {
        var name = Request.Headers["FileName"] ?? "";
        var full = Path.GetFullPath(Path.IsPathRooted(name) ? name : Path.Combine(Program.TempDir, name));
        var allowed = full.StartsWith(Program.TempDir + Path.DirectorySeparatorChar)
            || Program.PackageDir != null && full.StartsWith(Path.GetFullPath(Program.PackageDir) + Path.DirectorySeparatorChar);
        if (!allowed || !File.Exists(full)) throw new NotFoundException("文件不存在: " + name);
        Response.WriteFile(full, false);
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} getfile {name} ok");
    }
    #endregion

    #region cards
    static List<Row> Cards(MySqlConnection c, string id) => Rows(c,
        @"select * from vip_cards where card_id=@p0 or card_face=@p0
          or customer_id in (select id from vip_customers where mobile=@p0 or homephone=@p0 or id_card=@p0)
          order by (case when card_id=@p0 then 0 else 1 end)", false, id).Cast<Row>().ToList();

    /// <summary>
    /// item=cardlist: the cards found with their customers. Otherwise the first card's columns, its
    /// customer's name and its purses (vip_bags; the card's own balance as purse 00 when it has none).
    /// card_id may be a comma list: purses are given for every card in it.
    /// </summary>
    string CardMoney(MySqlConnection c)
    {
        var js = Json.ParseRow(Body.Str("jsstr"));
        var ids = js.Str("card_id").Split(',').Select(s => s.Trim()).Where(s => s != "").ToList();
        if (ids.Count == 0 && js.Str("sourceid") != "") ids.Add(js.Str("sourceid"));
        var cards = ids.SelectMany(id => Cards(c, id)).GroupBy(r => r.Str("card_id")).Select(g => g.First()).ToList();
        if (js.Str("item") == "cardlist")
        {
            var customers = cards.Select(r => r.Str("customer_id")).Distinct()
                .SelectMany(id => Rows(c, "select * from vip_customers where id=@p0", false, id)).ToList();
            return Json.Write(new Row { ["ReturnCode"] = "OK", ["vip_cards"] = cards, ["vip_customers"] = customers });
        }
        if (cards.Count == 0) throw new WarnException("未注册或无效的会员卡!");
        var bags = new List<Row>();
        foreach (var card in cards)
        {
            var own = Rows(c, "select * from vip_bags where book_id=@p0", true, card.Str("book_id")).Cast<Row>().ToList();
            if (!own.Any(b => b.Str("nature") == "00"))
                own.Add(new Row { ["book_id"] = card.Str("book_id"), ["nature"] = "00", ["nature_name"] = "储值", ["unit"] = "", ["state"] = "正常", ["card_money"] = card.Dec("card_money"), ["acceptid"] = "" });
            foreach (var b in own)
            {
                b["card_id"] = card.Str("card_id");
                b["card_face"] = card.Str("card_face");
                b["cardtype"] = b.Str("nature");
            }
            bags.AddRange(own);
        }
        var reply = cards[0];
        var customer = Rows(c, "select name, mobile, id_card from vip_customers where id=@p0", false, reply.Str("customer_id")).Cast<Row>().FirstOrDefault();
        foreach (var kv in customer ?? new Row()) reply[kv.Key] = kv.Value;
        reply["valistate"] = reply.Str("valitime") != "" || reply.Str("agent_type") == "WX" ? "YES" : "NO";
        reply["vip_bags"] = bags;
        reply["ReturnCode"] = "OK";
        return Json.Write(reply);
    }

    /// <summary>The card's face number has been checked at the till: the card is marked confirmed (valitime).</summary>
    string CardinfoSure(MySqlConnection c)
    {
        var js = Json.ParseRow(Body.Str("jsstr"));
        Execute(c, "update vip_cards set valitime=now() where card_id=@p0", false, js.Str("card_id"));
        return Ok();
    }

    /// <summary>The member's coupons: purses of the card's book other than the money purses 00-05.</summary>
    string CouponList(MySqlConnection c)
    {
        var js = Json.ParseRow(Body.Str("jsstr"));
        var card = Cards(c, js.Str("card_id")).FirstOrDefault();
        var list = card == null ? new List<object>() : Rows(c,
            @"select acceptid as card_num, nature_name as nature, nature as card_type, card_money, 1 as state, losedate
              from vip_bags where book_id=@p0 and nature not in ('00','01','02','05') and state='正常' and card_money>0
              and (losedate is null or losedate>=curdate())", true, card.Str("book_id"));
        return Json.Write(new Row { ["ReturnCode"] = "true", ["Result"] = list });
    }
    #endregion

    #region payments
    static Row Order(MySqlConnection c, string billid) =>
        Rows(c, "select * from hq_pay_orders where billid=@p0", false, billid).Cast<Row>().FirstOrDefault();

    /// <summary>
    /// Records the order. A stored-value or pickup card is paid at once from vip_cards.card_money and purse 00;
    /// any other payment waits for its provider (WAIT_BUYER_PAY) until a test sets the order paid.
    /// </summary>
    string OnlinePay(MySqlConnection c)
    {
        var p = Json.ParseRow(Body.Str("parm"));
        var billid = p.Str("billid");
        if (billid == "") throw new WarnException("订单号(billid)为空");
        var order = Order(c, billid);
        if (order != null) return PayReply(order);
        var paytype = p.Str("paytype") != "" ? p.Str("paytype") : p.Str("payment");
        var amount = p.ContainsKey("sum_pay") ? p.Dec("sum_pay") : p.Dec("cur_pay");
        string status = "WAIT_BUYER_PAY", proresult = null;
        object balance = null;
        if (paytype is "储值卡" or "提货卡")
        {
            var card = Cards(c, p.Str("card_id")).FirstOrDefault();
            if (card == null) (status, proresult) = ("ORDER_FAIL", "未注册或无效的会员卡");
            else if (card.Str("state") != "正常") (status, proresult) = ("ORDER_FAIL", "卡状态:" + card.Str("state"));
            else if (Execute(c, "update vip_cards set card_money=card_money-@p1 where card_id=@p0 and card_money>=@p1", false, card.Str("card_id"), amount) != "1")
                (status, proresult) = ("ORDER_FAIL", "卡余额不足");
            else
            {
                Execute(c, "update vip_bags set card_money=card_money-@p1 where book_id=@p0 and nature='00'", false, card.Str("book_id"), amount);
                balance = card.Dec("card_money") - amount;
                status = "TRADE_SUCCESS";
                proresult = Json.Write(new List<object> { new Row
                {
                    ["card_id"] = card.Str("card_id"), ["card_face"] = card.Str("card_face"), ["nature"] = "00",
                    ["cur_pay"] = amount, ["acceptid"] = "", ["card_money"] = balance
                } });
            }
        }
        Execute(c, @"insert into hq_pay_orders(billid,paytype,payment,card_id,card_face,posid,receipt,organ,sum_pay,trade_status,card_money,proresult,parm)
                     values(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12)", false,
            billid, paytype, p.Str("payment"), p.Str("card_id"), p.Str("card_face"), p.Str("posid"), p.Str("receipt"), p.Str("organ"),
            amount, status, balance, proresult, Body.Str("parm"));
        return PayReply(Order(c, billid));
    }

    static string PayReply(Row order)
    {
        var status = order.Str("trade_status");
        var paid = status is "TRADE_SUCCESS" or "TRADE_FINISHED";
        return Json.Write(new Row
        {
            ["trade_status"] = status,
            ["status"] = paid ? "1" : status == "WAIT_BUYER_PAY" ? "0" : "-1",
            ["message"] = paid ? "支付成功" : status == "WAIT_BUYER_PAY" ? "等待用户付款" : order.Str("proresult") != "" ? order.Str("proresult") : "交易关闭",
            ["billid"] = order["billid"],
            ["payment"] = order["payment"],
            ["paytype"] = order["paytype"],
            ["cur_pay"] = paid ? order["sum_pay"] : 0m,
            ["salemoney"] = paid ? order["sum_pay"] : 0m,
            ["sum_pay"] = order["sum_pay"],
            ["card_id"] = order["card_id"],
            ["card_face"] = order["card_face"],
            ["card_type"] = order["card_type"],
            ["card_money"] = order["card_money"],
            ["money_info"] = Json.Text(order["card_money"]),
            ["proresult"] = order["proresult"]
        });
    }

    string PayResult(MySqlConnection c)
    {
        var order = Order(c, Json.ParseRow(Body.Str("parm")).Str("billid"));
        if (order != null) return PayReply(order);
        return Json.Write(new Row { ["trade_status"] = "ORDER_FAIL", ["status"] = "404", ["message"] = "订单不存在", ["proresult"] = "订单不存在" });
    }

    /// <summary>A top-up order (vip_orders billid) is done when its top-up bill (supply_fath.orderid) is here.</summary>
    string SupplyResult(MySqlConnection c)
    {
        var bill = Rows(c, "select * from supply_fath where orderid=@p0", true, Json.ParseRow(Body.Str("parm")).Str("billid")).Cast<Row>().FirstOrDefault();
        return Json.Write(bill != null
            ? new Row { ["status"] = "1", ["trade_status"] = "TRADE_SUCCESS", ["proresult"] = bill.Str("id") }
            : new Row { ["status"] = "404", ["trade_status"] = "ORDER_FAIL", ["proresult"] = "订单不存在" });
    }

    /// <summary>A waiting order is closed; a paid one stays paid (the reply says so).</summary>
    string PayCancel(MySqlConnection c)
    {
        var billid = Json.ParseRow(Body.Str("parm")).Str("billid");
        Execute(c, "update hq_pay_orders set trade_status='TRADE_CLOSED' where billid=@p0 and trade_status='WAIT_BUYER_PAY'", false, billid);
        var order = Order(c, billid);
        return order != null ? PayReply(order) : Json.Write(new Row { ["trade_status"] = "TRADE_CLOSED", ["status"] = "-1", ["message"] = "订单不存在" });
    }

    string VipOrderInfo(MySqlConnection c)
    {
        var p = Json.ParseRow(Body.Str("parm"));
        var list = Rows(c, @"select *, (case when trade_status in ('TRADE_SUCCESS','TRADE_FINISHED') then 1 when trade_status='WAIT_BUYER_PAY' then 0 else -1 end) as status,
                                 paytype as debittype, billid as trade_no
                             from hq_pay_orders where (@p0<>'' and billid=@p0) or (@p1<>'' and billid=@p1) or (@p2<>'' and posid=@p2 and receipt=@p3)", false,
            p.Str("refund_sn"), p.Str("billid"), p.Str("posid"), p.Str("receipt"));
        return Json.Write(new Row { ["ReturnCode"] = "OK", ["Result"] = list });
    }

    /// <summary>A receipt's sale lines from the journal the tills upload (sell_waste_day).</summary>
    string ReceiptList(MySqlConnection c)
    {
        var p = Json.ParseRow(Body.Str("parm"));
        var list = Rows(c, @"select s.*, m.name, m.spec, m.unit, m.sort, m.provider
                             from sell_waste_day s left join commodity m on m.code=s.code
                             where s.receipt=@p0 and s.type not in ('作废','删除','退货')
                               and (@p1='' or s.selldate>=@p1) and (@p2='' or s.selldate<date_add(@p2, interval 1 day))", true,
            p.Str("receipt"), p.Str("startdate"), p.Str("enddate"));
        return Json.Write(new Row { ["ReturnCode"] = "OK", ["Result"] = list });
    }
    #endregion

    #region uploads, services
    string ServiceInvoke(MySqlConnection c)
    {
        var func = Body.Str("Func");
        var parm = Body.Str("parm");
        var p = Json.ParseRow(parm);
        switch (func)
        {
            case "UpdataToCardServer":
                // 付款信息: each card tender is taken off the purse it was paid from (and the card's balance for purses 00-02).
                foreach (var r in p.Rows("data").Where(r => r.Str("payment") == "提货卡"))
                    Execute(c, @"update vip_bags set card_money=card_money-@p3 where book_id=@p0 and nature=@p1 and acceptid=@p2;
                                 update vip_cards set card_money=card_money-@p3 where card_id=@p4 and @p1 in ('00','01','02')", true,
                        r.Str("book_id"), r.Str("nature"), r.Str("acceptid"), r.Dec("money"), r.Str("card_id"));
                // Each table sent (supply_fath, supply_chi, account_card, account_wkq, …) is written to the
                // table of the same name when the database has it.
                var supply = p.Rows("supply_fath").Select(r => r.Str("id")).FirstOrDefault(id => Rows(c, "select 1 from supply_fath where id=@p0", true, id).Count == 0);
                using (var tx = c.BeginTransaction())
                {
                    foreach (var kv in p.Where(kv => kv.Value is Row or List<object>))
                        Store(c, tx, kv.Key, p.Rows(kv.Key));
                    tx.Commit();
                }
                // A top-up bill new to the server credits each card of its lines: the money paid to purse 00,
                // the gift (money_pre) to purse 01, both to the card's balance.
                if (supply != null)
                    foreach (var r in p.Rows("supply_chi"))
                        Execute(c, @"update vip_cards set card_money=card_money+@p1+@p2 where card_id=@p0;
                                     update vip_bags set card_money=card_money+@p1 where nature='00' and book_id=(select book_id from vip_cards where card_id=@p0);
                                     update vip_bags set card_money=card_money+@p2 where nature='01' and book_id=(select book_id from vip_cards where card_id=@p0)", true,
                            r.Str("card_id"), r.Dec("money"), r.Dec("money_pre"));
                Keep(c, "ServiceInvoke", func, p.Str("Func"), parm);
                return Json.Write(new List<object> { new Row { ["ReturnCode"] = "OK" } });
            case "PushReceiptInfo":
                Keep(c, "ServiceInvoke", func, "", parm);
                return Ok();
            case "UpdateCustomerInfo":
                return CustomerInfo(c, p);
            case "Bankmis":
                return BankTerminal.Answer(c, p);
            default:
                throw new NotFoundException("服务器没有此服务: " + func);
        }
    }

    /// <summary>A card sold at the till: its customer and card are registered (customer id given here when the till sends none).</summary>
    string CustomerInfo(MySqlConnection c, Row p)
    {
        var list = p.Rows("list");
        using var tx = c.BeginTransaction();
        foreach (var row in list)
        {
            if (row.Str("id") == "" || row.Str("id") == "QF26666666") row["id"] = "M" + DateTime.Now.ToString("yyMMddHHmmss") + Random.Shared.Next(1000).ToString("000");
            row["customer_id"] = row["id"];
            if (row.Str("card_id") == "") row["card_id"] = row.Str("card_face");
            if (row.Str("book_id") == "") row["book_id"] = row.Str("card_id");
            if (row.Str("card_type") == "") row["card_type"] = row.Str("vip_type");
            if (row.Str("agent_type") == "") row["agent_type"] = "POS";
            if (row.Str("organ") == "") row["organ"] = p.Str("organ");
            if (row.Str("operator") == "") row["operator"] = p.Str("operator");
            row["state"] = "正常";
            row["recdate"] = DateTime.Now;
            if (Store(c, tx, "vip_customers", [row]) < 0 || Store(c, tx, "vip_cards", [row]) < 0)
                throw new WarnException("服务器数据库没有会员表(vip_customers/vip_cards)");
        }
        tx.Commit();
        return Json.Write(new Row { ["ReturnCode"] = "OK", ["list"] = list });
    }

    /// <summary>{sql}: runs on the server database in one transaction. {item,data}: rows kept (and written to the table named item, if any).</summary>
    string UpdataToServer(MySqlConnection c)
    {
        if (Body.Str("sql") != "") return Execute(c, Body.Str("sql"), true);
        var item = Body.Str("item");
        var data = Json.Parse(Body.Str("data"));
        // A dictionary reaches the client's IEnumerable branch whole: {"item":…,"data":…}.
        if (data is Row r && r.ContainsKey("data"))
        {
            item = r.Str("item");
            data = r["data"];
        }
        var rows = new Row { ["data"] = data }.Rows("data");
        if (item != "")
            using (var tx = c.BeginTransaction())
            {
                Store(c, tx, item, rows);
                tx.Commit();
            }
        Keep(c, "UpdataToServer", "", item, Json.Write(data));
        return "true";
    }
    #endregion
}
