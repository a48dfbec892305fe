/*
 * Applies a member rebate to the open bill as a card tender. It first checks that the bill has an
 * id, an amount still due and a member, then works out the amount. When ReturnGoods is 1, the
 * amount comes from a configured rate, a keyword query, SQL text or an expression. Otherwise it
 * comes from the typed command. In the rebate case it reads the card balance on a background
 * thread with an 8 second wait, then caps and truncates the amount, sorts the returned buckets and
 * records the payment. The method returns 1 when it is done or has nothing to do, and 0 when it
 * stops early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Velvovio;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// ab_confirm only adds a 200 ms pause before the rebate payment is built; every other path
        /// ignores it.
        /// </summary>
        public async Task<int> uf_vip_member_price(bool ab_confirm)
        {
            int r = 0;
            decimal ld_paylimit = 0.00M;
            decimal ld_rebate = 0M;
            decimal ld_pay = 0.00M;
            decimal ld_rate = 0M;
            string ls_sql = string.Empty;
            string ls_result = string.Empty;
            string ls_str = string.Empty;
            string ls_payrate = string.Empty;
            g.xdic dic = new g.xdic();
            if (this.Bill.id <= 0L)
            {
                return 0;
            }
            if (this.Bill.paid >= this.Bill.pay_total)
            {
                return 0;
            }
            // Adding 0.001 before rounding to one decimal pushes exact halves upward despite the
            // default to-even rounding, e.g. 10.25 would round to 10.2 but 10.251 rounds to 10.3;
            // the value is only used for this early exit.
            ld_paylimit = Math.Round(this.Bill.pay_total - this.Bill.paid - this.Bill.rulecut + 0.001M, 1);
            if (ld_paylimit <= 0.0M)
            {
                return 0;
            }
            if (this.Bill.vip == string.Empty)
            {
                // With no member on the bill, member entry is tried first; a 0 result aborts, and
                // the second check below covers entry that returns without setting a member.
                r = this.uf_customerid(false, "");
                if (r == 0)
                {
                    return 0;
                }
            }
            if (this.Bill.vip == string.Empty)
            {
                return 0;
            }
            // The exported bill fields serve both as placeholder values for configured rate text
            // and as the body of the card request.
            dic = this.Bill.ExportJson(null);
            if (this.Bill.ReturnGoods != 1)
            {
                ld_pay = 0M;
                // Non-numeric command text leaves the amount at 0, which later skips payment but
                // still returns 1.
                if (base_function.IsNumber(this.iCommand))
                {
                    ld_pay = decimal.Parse(this.iCommand);
                }
                // An amount above half the bill total is rejected, e.g. 60 on a total of 100.
                if (ld_pay > this.Bill.pay_total * 0.5M)
                {
                    this.uf_errorwait("返利退货金额错误!");
                    return 0;
                }
                dic["card_pre"] = ld_pay;
                dic["cur_pay"] = ld_pay;
                // With no card connection, the background thread returns at once, so this path
                // never queries the card.
                this.zgcard = null;
            }
            else
            {
                // The setting is read as a plain percentage when numeric; otherwise, when at least
                // four characters long, as one of three query forms.
                ls_payrate = this.iw_parent.SYS.posetup["debit_payrate"];
                if (base_function.IsNumber(ls_payrate))
                {
                    ld_rate = decimal.Parse(ls_payrate);
                }
                else if (ls_payrate.Length >= 4)
                {
                    try
                    {
                        if (ls_payrate == "单据设置")
                        {
                            // The built-in query sums each item's sale amount less its share at
                            // the best matching rule discount (or 100, giving no rebate), with
                            // item rules ranked before category rules and longer category codes
                            // first.
                            ls_sql = string.Format("select \r\n\t\t\t\t\t\t\t\tsum(salesitems.sum_sell - salesitems.sum_sell *\r\n\t\t\t\t\t\t\t\tifnull((select pop_info.agio from pop_info,commodity \r\n\t\t\t\t\t\t\t\t\twhere pop_info.bill_type='会员返利支付设置' \r\n\t\t\t\t\t\t\t\t\t\tand pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.enddate>=date_format(now(),'%Y-%m-%d')\r\n\t\t\t\t\t\t\t\t\t\tand pop_info.agio>20 and pop_info.agio<=100\r\n\t\t\t\t\t\t\t\t\t\tand commodity.code=salesitems.code\r\n\t\t\t\t\t\t\t\t\t\tand salesitems.selltype>=(case when pop_info.remark='特价商品' then 2 else -999999 end)\r\n\t\t\t\t\t\t\t\t\t\tand salesitems.selltype<(case when pop_info.remark='原价商品' then 1 when pop_info.remark='非特价商品' then 2 else 999999 end)\r\n\t\t\t\t\t\t\t\t\t\tand (case when pop_info.type='商品' then commodity.code\r\n\t\t\t\t\t\t\t\t\t\t\t\t  when pop_info.type='类别' then commodity.sort end) like concat(pop_info.code,case when pop_info.type='类别' then '%' else '' end)\r\n\t\t\t\t\t\t\t\t\t\torder by (case when pop_info.type='商品' then 0 else 9 end),\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t(case when pop_info.type='类别' and pop_info.code=commodity.sort then 0 else 1 end),\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t(case when pop_info.type='类别' then 0 - length(pop_info.code) else 0 end),\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tpop_info.agio limit 1),100) * 0.01)\r\n\t\t\t\t\t\t\tfrom salesitems\r\n\t\t\t\t\t\t\twhere salesitems.id={0}", this.Bill.id);
                            // Multiplying by 1.00M leaves the value unchanged and only affects the
                            // decimal's scale, so trailing zeros appear when it is printed.
                            ld_rebate = Math.Round(this.sqlca.GetDecimal(ls_sql), 1) * 1.00M;
                        }
                        else if (ls_payrate.ToLower().StartsWith("select "))
                        {
                            ls_payrate = ls_payrate.Replace("#", "'");
                            foreach (KeyValuePair<string, object> item in dic)
                            {
                                // Once no "{" remains, the remaining fields are skipped.
                                if (ls_payrate.IndexOf("{") < 0)
                                {
                                    break;
                                }
                                // Each {key} placeholder is replaced case-insensitively by the
                                // field's text.
                                ls_payrate = Regex.Replace(ls_payrate, "{" + item.Key + "}", item.Value.ToString().Replace("'", "''"), RegexOptions.IgnoreCase);
                            }
                            // In the configured text, # stands for a single quote, so string
                            // literals can be written without quotes. Substituted values have
                            // their quotes doubled and are otherwise left as they are.
                            ls_sql = ls_payrate;
                            ld_rebate = Math.Round(this.sqlca.GetDecimal(ls_sql), 1) * 1.00M;
                        }
                        else
                        {
                            // This form has bare keys replaced as whole words in the expression,
                            // and "select " is added in front.
                            ls_payrate = ls_payrate.Replace("#", "'");
                            foreach (KeyValuePair<string, object> item in dic)
                            {
                                ls_payrate = Regex.Replace(ls_payrate, @"\b" + Regex.Escape(item.Key) + @"\b", item.Value.ToString().Replace("'", "''"), RegexOptions.IgnoreCase);
                            }
                            ls_sql = "select " + ls_payrate;
                            ld_rebate = Math.Round(this.sqlca.GetDecimal(ls_sql), 1) * 1.00M;
                        }
                        // Any query result becomes the amount directly, so the percentage fallback
                        // below applies only to the numeric or short settings.
                        ld_pay = ld_rebate;
                        dic["cur_pay"] = ld_pay;
                        if (ld_pay <= 0M)
                        {
                            this.uf_errornowait("当前不满足返利使用条件!");
                            return 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is saved before the user is told, and the payment stops.
                        g.xerr.save_exception(ex);
                        this.uf_errornowait("返利金额计算失败!");
                        return 0;
                    }
                }
                // A zero, negative, non-numeric or too-short setting falls back to a 5 percent
                // rate; a failed query is reported.
                if (ld_rate <= 0M)
                {
                    ld_rate = 5M;
                }
                // A rate-based amount is the total times the rate, rounded to one decimal: 88.80
                // at 5 percent gives 4.44, then 4.4.
                ld_pay = (ld_pay > 0M) ? ld_pay : Math.Round(this.Bill.pay_total * ld_rate * 0.01M, 1) * 1.00M;
                if (ld_pay <= 0M)
                {
                    return 0;
                }
                // Only this path opens the server connection that the card query needs.
                this.zgcard = this.uf_server_connect("ServerConfig");
            }
            ls_sql = string.Format("select 1 from salestender where id={0} and payment='提货卡'", this.Bill.id);
            // When the bill already has a tender of this payment type, the method reports success
            // without adding another.
            if (this.sqlca.Exists(ls_sql))
            {
                return 1;
            }
            // These fields turn the exported bill into a balance request for the member's card,
            // asking for the listed natures and a JSON reply.
            dic["PayType"] = "储值卡";
            dic["card_id"] = this.Bill.vip;
            dic["ReturnType"] = "json";
            dic["nature"] = "'00','01','02'";
            ls_str = g.xjson.to_string(dic);
            AutoResetEvent signal = new AutoResetEvent(false);
            // The card call runs on a background thread while this method blocks on the signal for
            // up to 8 seconds; the finally block sets the signal on every exit, including the
            // early return.
            new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                try
                {
                    if (this.zgcard == null)
                    {
                        return;
                    }
                    ls_result = this.zgcard.GetCardMoney(ls_str);
                    // A reply that is not a dictionary leaves dic null, which is reported below.
                    dic = g.xjson.to_object(ls_result) as g.xdic;
                }
                catch (Exception ex)
                {
                    // The error text, stack trace and raw reply are written to a file named after
                    // the receipt under the application's Temp folder.
                    System.IO.File.WriteAllText(string.Concat(new string[]
                    {
                        Jalmevik.NoName.ApplicationPath,
                        "\\Temp\\",
                        this.Bill.receipt,
                        "_exception.txt"
                    }), string.Concat(new string[]
                    {
                        ex.Message,
                        "\r\n\r\n",
                        ex.StackTrace,
                        "\r\n\r\n",
                        ls_result
                    }), Encoding.Default);
                    this.uf_errornowait(ex.Message);
                }
                finally
                {
                    if (signal != null)
                    {
                        try
                        {
                            signal.Set();
                        }
                        catch
                        {
                        }
                    }
                }
            }).Start();
            // On timeout the method returns 0 while the thread may still be running.
            if (!signal.WaitOne(8000))
            {
                this.uf_errornowait("读取卡信息失败!");
                return 0;
            }
            signal.Close();
            signal = null;
            if (dic == null)
            {
                this.uf_errornowait("读取卡信息失败!");
                return 0;
            }
            dic["cur_pay"] = ld_pay;
            // Payment by card needs both a positive card_pre from the server reply and a
            // rebate-type bill.
            bool flag = dic != null && dic.GetDecimal("card_pre") > 0M && this.Bill.ReturnGoods == 1;
            if (flag)
            {
                // The reply fields are copied under the key names that the payment dictionary
                // reads.
                dic["CardFace"] = dic["card_face"];
                dic["CardMoney"] = dic["card_money"];
                dic["Pre"] = dic["card_pre"];
                // The amount is capped at the card's card_pre value and then cut down to one
                // decimal without rounding: 4.46 becomes 4.4.
                if (ld_pay > dic.GetDecimal("card_pre"))
                {
                    ld_pay = dic.GetDecimal("card_pre");
                }
                ld_pay = Math.Truncate(ld_pay * 10.00M) * 0.1M;
                dic["MaxPay"] = ld_pay;
                dic["cur_pay"] = ld_pay;
                dic["ValiMoney"] = Math.Round(ld_pay, 2);
                dic["Store"] = Math.Round(ld_pay, 2);
                dic["returngoods"] = this.Bill.ReturnGoods;
                if (ab_confirm)
                {
                    await Task.Delay(200);
                }
                object[] la_bags = null;
                // The rebate buckets may arrive as an array or a list; any other form aborts with
                // 0.
                if (dic["vip_hyfl"] is object[])
                {
                    la_bags = dic["vip_hyfl"] as object[];
                }
                else if (dic["vip_hyfl"] is List<g.xdic>)
                {
                    la_bags = (dic["vip_hyfl"] as List<g.xdic>).ToArray();
                }
                else
                {
                    return 0;
                }
                // Buckets with nature "05" go first, then the rest in text order of nature, e.g.
                // 02, 05, 00 becomes 05, 00, 02.
                dic["vip_bags"] = la_bags
                    .OrderBy(row => (row as g.xdic).GetString("nature") == "05" ? 0 : 1)
                    .ThenBy(row => (row as g.xdic).GetString("nature"))
                    .ToArray();
                dic["ReturnGoods"] = this.Bill.ReturnGoods;
                ld_pay = dic.GetDecimal("cur_pay");
                if (ld_pay > 0M)
                {
                    dic["cur_pay"] = ld_pay;
                    // The dictionary overload records the card tender at the current amount; any
                    // result other than 1 aborts.
                    r = this.uf_payment("提货卡", dic, ld_pay, this.iw_parent.SYS.Organ, "待结帐");
                    if (r != 1)
                    {
                        return 0;
                    }
                }
            }
            else
            {
                // A rebate-type bill without card_pre reaches this branch but matches neither
                // condition, so it returns 1 with no payment.
                if (this.Bill.ReturnGoods == -1 && ld_pay > 0M)
                {
                    // Bills with ReturnGoods of -1 record the typed amount with nature "05" and a
                    // -1 sign through the ten-argument overload.
                    r = this.uf_payment("提货卡", ld_pay, this.Bill.vip, "05", this.Bill.card_face, this.SYS.Organ, "待结帐", -1, 0M, 0M);
                    if (r != 1)
                    {
                        return 0;
                    }
                }
            }
            return 1;
        }
    }
}
