/*
 * Pays part of the current sale from a member's rebate balance, or refunds a rebate on a return,
 * and records it as a 提货卡 tender left pending. On returns the amount comes from the typed command.
 * On sales it comes from the debit_payrate setting: a fixed percent, a per-line promotion query,
 * or an SQL template filled from the bill's fields. Card balances are fetched by CardMoneyRefresh
 * on a worker thread that shares one CardPayState, and after 3 seconds without a signal they are
 * read from vip_cards and vip_bags instead. On sales the amount is capped at the rebate balance,
 * optionally confirmed in a dialog, and passed to uf_payment with the rebate bags first.
 */
using g;
using SSPOS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jalmevik.Ava;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Returns 1 when a rebate tender is recorded or one already exists, and 0 on any refusal;
        /// passing ab_confirm as false skips the confirmation dialog.
        /// </summary>
        public async Task<int> uf_cardpre_pay(bool ab_confirm = true)
        {
            key_function.CardPayState state = new key_function.CardPayState();
            state.owner = this;
            int li_rtn = 0;
            decimal ldc_due = 0.00m;
            decimal ldc_sql_money = default;
            decimal ldc_pay = 0.00m;
            decimal ldc_rate = default;
            string ls_sql = string.Empty;
            state.ls_result = string.Empty;
            state.ls_str = string.Empty;
            string ls_rate = string.Empty;
            state.dic = new xdic();
            state.sb = new StringBuilder();
            List<xdic> sData = null;

            if (Bill.id <= 0L)
            {
                return 0;
            }

            if (Bill.paid >= Bill.pay_total)
            {
                return 0;
            }

            // The due amount is rounded to 0.10 with the .001 nudge against rounding to even; when
            // nothing is due, nothing is paid.
            ldc_due = Math.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001m, 1);
            if (ldc_due <= 0m)
            {
                return 0;
            }

            // When the bill has no member, a member lookup is tried once, and the bill must carry
            // a vip afterwards.
            if (Bill.vip == string.Empty)
            {
                li_rtn = uf_customerid(false, "");
                if (li_rtn == 0)
                {
                    return 0;
                }
            }

            if (Bill.vip == string.Empty)
            {
                return 0;
            }

            state.dic = Bill.ExportJson(null);
            if (Bill.ReturnGoods != 1)
            {
                // 退货: 返利金额取自输入
                ldc_pay = default;
                if (base_function.IsNumber(iCommand))
                {
                    ldc_pay = decimal.Parse(iCommand);
                }

                // A return rebate may not exceed half of pay_total, so at most 40 on an 80 bill.
                if (ldc_pay > Bill.pay_total * 0.5m)
                {
                    uf_errorwait("返利退货金额错误!");
                    return 0;
                }

                state.dic["card_pre"] = ldc_pay;
                state.dic["cur_pay"] = ldc_pay;
                // No card server connection is kept on the return path.
                zgcard = null;
            }
            else
            {
                // debit_payrate decides the sale rebate. A number is a percent of pay_total.
                // Strings of four or more characters are the 单据设置 keyword, a select template or a
                // bare expression.
                ls_rate = iw_parent.SYS.posetup["debit_payrate"];
                if (base_function.IsNumber(ls_rate))
                {
                    ldc_rate = decimal.Parse(ls_rate);
                }
                else if (ls_rate.Length >= 4)
                {
                    try
                    {
                        if (ls_rate == "单据设置")
                        {
                            // For each line the rebate is sum_sell times (100 minus agio) percent.
                            // agio comes from the best matching active 会员返利支付设置 promotion with
                            // agio above 20 up to 100, and defaults to 100, which gives no rebate.
                            // Product rules rank first, then an exact category, then longer
                            // category codes, then the lowest agio, and the promotion's remark
                            // limits the selltype range.
                            ls_sql = string.Format("select \r\n\t\t\t\t\t\t\t\tsum(salesitems.sum_sell - salesitems.sum_sell *\r\n\t\t\t\t\t\t\t\tifnull((select pop_info.agio from pop_info,commodity \r\n\t\t\t\t\t\t\t\t\twhere pop_info.bill_type='会员返利支付设置' \r\n\t\t\t\t\t\t\t\t\t\tand pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.enddate>=date_format(now(),'%Y-%m-%d')\r\n\t\t\t\t\t\t\t\t\t\tand pop_info.agio>20 and pop_info.agio<=100\r\n\t\t\t\t\t\t\t\t\t\tand commodity.code=salesitems.code\r\n\t\t\t\t\t\t\t\t\t\tand salesitems.selltype>=(case when pop_info.remark='特价商品' then 2 else -999999 end)\r\n\t\t\t\t\t\t\t\t\t\tand salesitems.selltype<(case when pop_info.remark='原价商品' then 1 when pop_info.remark='非特价商品' then 2 else 999999 end)\r\n\t\t\t\t\t\t\t\t\t\tand (case when pop_info.type='商品' then commodity.code\r\n\t\t\t\t\t\t\t\t\t\t\t\t  when pop_info.type='类别' then commodity.sort end) like concat(pop_info.code,case when pop_info.type='类别' then '%' else '' end)\r\n\t\t\t\t\t\t\t\t\t\torder by (case when pop_info.type='商品' then 0 else 9 end),\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t(case when pop_info.type='类别' and pop_info.code=commodity.sort then 0 else 1 end),\r\n\t\t\t\t\t\t\t\t\t\t\t\t\t(case when pop_info.type='类别' then 0 - length(pop_info.code) else 0 end),\r\n\t\t\t\t\t\t\t\t\t\t\t\t\tpop_info.agio limit 1),100) * 0.01)\r\n\t\t\t\t\t\t\tfrom salesitems\r\n\t\t\t\t\t\t\twhere salesitems.id={0}", Bill.id);
                            // The summed rebate is rounded to 0.10.
                            ldc_sql_money = Math.Round(sqlca.GetDecimal(ls_sql), 1) * 1.00m;
                        }
                        else if (ls_rate.ToLower().StartsWith("select "))
                        {
                            // # stands for a single quote. Each {field} placeholder is replaced,
                            // ignoring case, by that field of the exported bill, and the loop
                            // stops once no brace is left.
                            ls_rate = ls_rate.Replace("#", "'");
                            foreach (KeyValuePair<string, object> item in (Dictionary<string, object>)state.dic)
                            {
                                if (ls_rate.IndexOf("{") < 0)
                                {
                                    break;
                                }

                                ls_rate = Regex.Replace(ls_rate, "{" + item.Key + "}", item.Value.ToString(), RegexOptions.IgnoreCase);
                            }

                            ls_sql = ls_rate;
                            ldc_sql_money = Math.Round(sqlca.GetDecimal(ls_sql), 1) * 1.00m;
                        }
                        else
                        {
                            // Whole-word field names in the expression are replaced by the bill's
                            // values, and the result is run as select followed by the expression.
                            ls_rate = ls_rate.Replace("#", "'");
                            foreach (KeyValuePair<string, object> item in (Dictionary<string, object>)state.dic)
                            {
                                if (item.Value != null)
                                {
                                    ls_rate = Regex.Replace(ls_rate, @"\b" + Regex.Escape(item.Key) + @"\b", item.Value.ToString(), RegexOptions.IgnoreCase);
                                }
                            }

                            ls_sql = "select " + ls_rate;
                            ldc_sql_money = Math.Round(sqlca.GetDecimal(ls_sql), 1) * 1.00m;
                        }

                        ldc_pay = ldc_sql_money;
                        state.dic["cur_pay"] = ldc_pay;
                        // A query result of zero or less means the bill does not qualify.
                        if (ldc_pay <= 0m)
                        {
                            uf_errornowait("当前不满足返利使用条件!");
                            return 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        xerr.save_exception(ex);
                        uf_errornowait("返利金额计算失败!");
                        return 0;
                    }
                }

                // When no usable rate is given, 5 percent is used.
                if (ldc_rate <= 0m)
                {
                    ldc_rate = 5m;
                }

                // A query amount wins; otherwise the rebate is pay_total times the rate, so 123.45
                // at 5 percent is 6.1725, rounded to 6.2.
                ldc_pay = ldc_pay > 0m ? ldc_pay : Math.Round(Bill.pay_total * ldc_rate * 0.01m, 1) * 1.00m;
                if (ldc_pay <= 0m)
                {
                    return 0;
                }

                // On sales a card server connection is kept in zgcard.
                zgcard = uf_server_connect("ServerConfig"); // 连接数据库服务器
            }

            // A bill that already has a 提货卡 tender returns 1 without adding another.
            ls_sql = string.Format("select 1 from salestender where id={0} and payment='提货卡'", Bill.id);
            if (sqlca.Exists(ls_sql, Array.Empty<object>()))
            {
                return 1;
            }

            // The worker gets the same CardPayState, so whatever it leaves in state.dic is what
            // the checks below read; the request asks for bags of nature 00, 01 and 02 as JSON.
            key_function.CardMoneyRefresh refresh = new key_function.CardMoneyRefresh();
            refresh.state = state;
            state.dic["PayType"] = "储值卡";
            state.dic["card_id"] = Bill.vip;
            state.dic["ReturnType"] = "json";
            state.dic["nature"] = "'00','01','02'";
            state.ls_str = xjson.to_string(state.dic);
            refresh.signal = new AutoResetEvent(false);

            // 创建线程
            new Thread(new ThreadStart(refresh.Run)).Start();

            // After 3 seconds without a signal, the event is closed and cleared and card data is
            // read locally instead; the card must be in state 正常 and must have bags.
            if (!refresh.signal.WaitOne(3000))
            {
                refresh.signal?.Close();
                refresh.signal = null;
                try
                {
                    ls_sql = "select * from vip_cards where card_id=?";
                    sData = sqlca.GetSQLJSon(ls_sql, new object[] { Bill.vip });
                    if (sData == null || sData.Count <= 0)
                    {
                        uf_errornowait("读取卡信息失败!");
                        return 0;
                    }

                    state.dic = sData.FirstOrDefault();
                    if (state.dic.GetString("state") != "正常")
                    {
                        uf_errorwait("该卡状态" + state.dic.GetString("state") + ",禁止使用!");
                        return 0;
                    }

                    ls_sql = "select * from vip_bags where book_id=?";
                    xdic[] bags = sqlca.GetSQLJSon(ls_sql, new object[] { state.dic.GetString("book_id") })?.ToArray();
                    if (bags == null || bags.Length == 0)
                    {
                        uf_errornowait("读取卡信息失败!");
                        return 0;
                    }

                    // Bags of nature 00, 01 and 02 make up card_money. Nature 05 bags make up
                    // card_pre, the rebate balance, and are also kept as the vip_hyfl list.
                    state.dic["vip_bags"] = bags.Where(row => "00,01,02".Contains(row.GetString("nature")));
                    state.dic["vip_hyfl"] = bags.Where(row => row.GetString("nature") == "05").ToList();
                    state.dic["card_money"] = bags.Sum(row => "00,01,02".Contains(row.GetString("nature")) ? row.GetDecimal("card_money") : 0m);
                    state.dic["card_pre"] = bags.Sum(row => "05".Contains(row.GetString("nature")) ? row.GetDecimal("card_money") : 0m);
                    state.dic["card_all"] = state.dic["card_money"];
                    state.dic["vali_money"] = state.dic["card_money"];
                }
                catch (Exception ex)
                {
                    // Read errors are logged and rethrown to the caller.
                    xerr.save_exception(ex);
                    throw;
                }
            }
            else
            {
                refresh.signal.Close();
                refresh.signal = null;
            }

            // On returns, ldc_pay stays 0 when iCommand held no number, and the method ends here.
            if (ldc_pay <= 0m)
            {
                uf_errornowait("无可用返利可用!");
                return 0;
            }

            // A rebate balance of zero or less means nothing is paid, on sales or on returns.
            if (state.dic != null && state.dic.GetDecimal("card_pre") <= 0m)
            {
                uf_errornowait("当前会员无可用返利!");
                return 0;
            }

            if (state.dic == null)
            {
                uf_errornowait("读取卡信息失败!");
                return 0;
            }
            state.dic["cur_pay"] = ldc_pay;
            // Only a sale with a rebate balance takes the capped and confirmed path; returns with
            // ReturnGoods -1 use the simpler call further down.
            if (state.dic != null && state.dic.GetDecimal("card_pre") > 0m && Bill.ReturnGoods == 1)
            {
                state.dic["CardFace"] = state.dic["card_face"];
                state.dic["CardMoney"] = state.dic["card_money"];
                state.dic["Pre"] = state.dic["card_pre"];
                if (ldc_pay > state.dic.GetDecimal("card_pre"))
                {
                    ldc_pay = state.dic.GetDecimal("card_pre");
                }

                // After capping at card_pre, the amount is cut to 0.10 rather than rounded, so
                // 6.27 becomes 6.2.
                ldc_pay = Math.Truncate(ldc_pay * 10.00m) * 0.1m;
                state.dic["MaxPay"] = ldc_pay;
                state.dic["cur_pay"] = ldc_pay;
                state.dic["ValiMoney"] = Math.Round(ldc_pay, 2);
                state.dic["Store"] = Math.Round(ldc_pay, 2);
                state.dic["returngoods"] = Bill.ReturnGoods;

                // The dialog's result replaces state.dic, so the bag list and cur_pay below come
                // from what it returns.
                if (ab_confirm)
                {
                    SSPOS.w_cashstore w_cashstore = new SSPOS.w_cashstore(Bill.ExportJson(null));
                    state.dic = await iw_parent.ShowDialog(w_cashstore, 0, 0, 0m);
                }

                object[] lo_hyfl = null;
                // vip_hyfl is accepted as an object array or a List of xdic; any other shape
                // returns 0.
                if (state.dic["vip_hyfl"] is object[])
                {
                    lo_hyfl = state.dic["vip_hyfl"] as object[];
                }
                else if (state.dic["vip_hyfl"] is List<xdic>)
                {
                    lo_hyfl = (state.dic["vip_hyfl"] as List<xdic>).ToArray();
                }
                else
                {
                    return 0;
                }

                // Bags are ordered with nature 05 first and then by nature code, and are passed on
                // as vip_bags.
                IOrderedEnumerable<object> sorted = lo_hyfl
                    .OrderBy(row => (row as xdic).GetString("nature") == "05" ? 0 : 1)
                    .ThenBy(row => (row as xdic).GetString("nature"));
                state.dic["vip_bags"] = sorted.ToArray();
                state.dic["ReturnGoods"] = Bill.ReturnGoods;

                ldc_pay = state.dic.GetDecimal("cur_pay");
                if (ldc_pay > 0m)
                {
                    state.dic["cur_pay"] = ldc_pay;
                    // The tender is marked 待结帐, the pending state that uf_clear does not count as
                    // a finished 提货卡 payment.
                    li_rtn = uf_payment("提货卡", state.dic, ldc_pay, iw_parent.SYS.Organ, "待结帐");
                    if (li_rtn != 1)
                    {
                        return 0;
                    }
                }
            }
            else if (Bill.ReturnGoods == -1 && ldc_pay > 0m)
            {
                // A return refunds to the member's nature 05 bag with direction -1. ReturnGoods
                // values other than 1 and -1 record nothing and still return 1.
                li_rtn = uf_payment("提货卡", ldc_pay, Bill.vip, "05", Bill.card_face, SYS.Organ, "待结帐", -1, 0m, 0m);
                if (li_rtn != 1)
                {
                    return 0;
                }
            }

            return 1;
        }
    }
}
