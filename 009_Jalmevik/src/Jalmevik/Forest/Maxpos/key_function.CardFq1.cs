/*
 * Works out, for one sales receipt, how many coupons each matching promotion rule should issue,
 * and returns those rule rows with send_amou and send_money filled in. It first checks that some
 * coupon type in wkq_type is still current and that the bill was not paid with '微卡券'. When a store
 * rule exists for SYS.Organ, it hands off to uf_wkqfq. Otherwise it groups the receipt's sale
 * lines per product and ties each product to send and receive rules from salefq_info, then loads
 * the tenders and deducts tender amounts from the products' coupon-eligible totals. The caller's
 * js dictionary holds the working rows in its "commodity" and "payment" entries, and uf_sqlname
 * quotes the table names built from tbname.
 */
using System;
using System.Text;
using System.Collections.Generic;

using g;
using Velvovio;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
        /// 根据存储过程里的逻辑进行微卡券赠送(重新计算版)
        /// </summary>
        /// <param name="js">销售单的参数:tbname,selldate,posid,receipt,region,vip_type</param>
        public List<xdic> uf_cardfq1(IForestConnection hc, xdic js)
        {
            // Returns null when no coupon type is current, when the bill was paid by '微卡券', or
            // when no product qualifies. It returns an empty list when products qualify but no
            // active send rule is found, so callers must handle both.
            string sql = string.Empty;
            string sendid1 = string.Empty;
            string sendid = string.Empty;
            string recid = string.Empty;
            string paymenties = string.Empty;
            string tbname = js.GetString("tbname");
            string ext = string.Empty;
            // selldate is cut to a yyyy-MM-dd string so it compares directly with rule start and
            // end dates and serves as the day boundary in the sell_waste queries.
            string selldate = js.GetDateTime("selldate").ToString("yyyy-MM-dd");
            string posid = uf_sqltext(js.GetString("posid"));
            string receipt = uf_sqltext(js.GetString("receipt"));
            string region = uf_sqltext(js.GetString("region"));
            string vipType = uf_sqltext(js.GetString("vip_type"));
            xdic obj = null;

            string code = string.Empty;
            string linkcode = string.Empty;
            string ids = string.Empty;
            string sort = string.Empty;
            decimal a = 0;
            string parm1 = string.Empty;

            //判断微卡券是否开启
            sql = "select 1 from wkq_type where enddate>=date_format(now(),'%Y-%m-%d')";
            // Any row means at least one coupon type ends today or later; an empty result stops
            // the whole computation.
            sendid1 = hc.GetString(sql);
            if (sendid1 == string.Empty) return null;//未开微卡券不往下执行了

            //返回类型=微卡券，那么就不用赠送卡券了
            sql = string.Format("select 1 from salestender where id={0} and payment='微卡券';", Bill.id);
            // This tender check uses Bill.id, not the receipt passed in js.
            if (hc.GetString(sql) != string.Empty) return null;//返回类型为微卡券这里是不能发卡的

            //查询门店规则
            sql = string.Format("select * from wkq_rule where startdate<=date_format(now(),'%Y-%m-%d') and enddate>=date_format(now(),'%Y-%m-%d') and bill_type='消费送券规则' and organ='{0}' limit 1", SYS.Organ);
            var lst = hc.GetSQLJSon(sql);
            // Only the first matching store rule is used (limit 1), and its result is returned as
            // is, skipping all product-level logic below.
            if (lst != null && lst.Count > 0) return uf_wkqfq(hc, lst[0], js);

            // Sets qflag on each line of the receipt to the ttype of a current, normal send rule
            // for that code that has a billid; lines without such a rule get NULL from the scalar
            // subquery. Other tbname values skip this update.
            switch (tbname)
            {
                case "salesitems_bak":
                    // ext is reused later to pick salesitems_bak and salestender_bak in the same
                    // way.
                    ext = "_bak";
                    sql = string.Format(@"update salesitems set salesitems.qflag=(select salefq_info.ttype from salefq_info
								where salefq_info.code=salesitems.code and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
									and salefq_info.startdate<=date_format(now(),'%Y-%m-%d') and salefq_info.type='送券规则'
									and salefq_info.state='正常' and ifnull(salefq_info.billid,'')<>''
									order by (case when salefq_info.code=salesitems.code then 0 else 1 end) limit 1) 
							where id='{0}';", receipt);
                    // Replace renames every occurrence, including column qualifiers such as
                    // salesitems.code, so the statement stays consistent against salesitems_bak.
                    sql = sql.Replace("salesitems", "salesitems_bak");
                    hc.ExecuteSQLTransaction(sql);
                    break;

                case "salesitems":
                    sql = string.Format(@"update salesitems set salesitems.qflag=(select salefq_info.ttype from salefq_info
								where salefq_info.code=salesitems.code and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
									and salefq_info.startdate<=date_format(now(),'%Y-%m-%d') and salefq_info.type='送券规则'
									and salefq_info.state='正常' and ifnull(salefq_info.billid,'')<>''
									order by (case when salefq_info.code=salesitems.code then 0 else 1 end) limit 1) 
							where id='{0}';", receipt);
                    hc.ExecuteSQLTransaction(sql);
                    break;
            }

            // All three sums start as the same line total: sum_sell stays raw, while sum_price and
            // sum_cost are reduced later as tenders are deducted. The state subquery prefers a
            // product-level rule over a category rule, and among category rules the longest code
            // prefix of commodity.sort wins. A rule vip_type such as ',A,B,' matches vipType B,
            // and rules limited to '非特价商品' only accept lines with selltype below 2. Only the
            // receipt id filters here; selldate, posid and region are not referenced.
            if (tbname == "salesitems" || tbname == "salesitems_bak")
            {
                sql = string.Format(@"select 
									salesitems.code,
									commodity.sort,
									sum(salesitems.sum_sell) as sum_sell,
									sum(salesitems.sum_sell) as sum_price,
									sum(salesitems.sum_sell) as sum_cost,
									(select state from salefq_info where salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
										and salefq_info.startdate<=date_format(now(),'%Y-%m-%d') 
										and salefq_info.bill_type='商品促销送券设置' and salefq_info.type='送券规则' 
										and ((salefq_info.code=salesitems.code and salefq_info.depart='商品') 
											or (salefq_info.depart='类别' and commodity.sort like concat(salefq_info.code,'%'))) 
										and (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%,{5},%')
										and salesitems.selltype < (case when salefq_info.spfw='非特价商品' then 2 else 999999 end)
											order by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1) as state
								from salesitems{0} salesitems,commodity
							where salesitems.id='{3}' 
								and commodity.code=salesitems.code
								and salesitems.type in ('单品销售','退货','更正') 
							group by salesitems.code,commodity.sort;", ext, selldate, posid, receipt, region, vipType);
            }
            else
            {
                // For any other tbname, the lines come from the table named sell_waste_ plus
                // tbname. They are filtered to the half-open day [selldate, selldate + 1 day) and
                // to posid and receipt.
                sql = string.Format(@"select 
									sell_waste_all.code,
									commodity.sort,
									sum(sell_waste_all.sum_sell) as sum_sell,
									sum(sell_waste_all.sum_sell) as sum_price,
									sum(sell_waste_all.sum_sell) as sum_cost,
									(select state from salefq_info where salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
										and salefq_info.startdate<=date_format(now(),'%Y-%m-%d') 
										and salefq_info.bill_type='商品促销送券设置' and salefq_info.type='送券规则' 
										and ((salefq_info.code=sell_waste_all.code and salefq_info.depart='商品') 
											or (salefq_info.depart='类别' and commodity.sort like concat(salefq_info.code,'%'))) 
										and (ifnull(salefq_info.vip_type,'')='' or salefq_info.vip_type like '%,{5},%')
										and sell_waste_all.selltype < (case when salefq_info.spfw='非特价商品' then 2 else 999999 end)
											order by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1) as state
								from {0} sell_waste_all,commodity
							where sell_waste_all.selldate>='{1}' 
								and sell_waste_all.selldate<date_add('{1}',interval 1 day)
								and sell_waste_all.posid='{2}' 
								and sell_waste_all.receipt='{3}' 
								and commodity.code=sell_waste_all.code
								and sell_waste_all.type in ('单品销售','退货','更正')
								group by sell_waste_all.code,commodity.sort;", uf_sqlname("sell_waste_" + tbname), selldate, posid, receipt, region, vipType);
            }
            // Only products whose best rule has state '正常' are kept; a product with no matching
            // rule is dropped too.
            js["commodity"] = hc.GetSQLJSon(sql).FindAll(row => row.GetString("state") == "正常");
            // The is check also guards against the entry not being a list.
            if (!(js["commodity"] is List<xdic>) || (js["commodity"] as List<xdic>).Count <= 0) return null;//没有商品
            foreach (xdic aaa in js["commodity"] as List<xdic>)
            {
                // For each product, the send and receive rule header ids are looked up with the
                // same precedence as the state subquery. A top rule in state '禁用' yields an empty
                // id rather than falling through to the next candidate.
                sort = uf_sqltext(aaa.GetString("sort"));
                code = uf_sqltext(aaa.GetString("code"));
                sql = string.Format(@"select (case when salefq_info.state='禁用' then '' else billid end) as billid from salefq_info 
							where salefq_info.enddate>='{2}' 
								and salefq_info.startdate<='{2}' 
								and ((salefq_info.depart='商品' and salefq_info.code='{0}')
									or (salefq_info.depart='类别' and '{1}' like concat(salefq_info.code,'%')))
								and salefq_info.billid<>'' 
								and salefq_info.bill_type='商品促销送券设置'
								and salefq_info.type='送券规则'
							order by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1 ", code, sort, selldate);
                sendid1 = hc.GetString(sql);
                aaa["sendid"] = sendid1;
                // Ids are collected into a quoted, comma-terminated list for the IN clause below;
                // ids X and Y give "'X','Y',".
                sendid = sendid + "'" + uf_sqltext(sendid1) + "',";
                sql = string.Format(@"select (case when salefq_info.state='禁用' then '' else billid end) from salefq_info 
							where salefq_info.enddate>='{2}' 
								and salefq_info.startdate<='{2}'
								and ((salefq_info.depart='商品' and salefq_info.code='{0}')
									or (salefq_info.depart='类别' and '{1}' like concat(salefq_info.code,'%')))
								and salefq_info.billid<>'' 
								and salefq_info.bill_type='商品促销送券设置'
								and salefq_info.type='收券规则'
							order by (case when salefq_info.depart='商品' then 0 else 1 end),length(salefq_info.code) desc limit 1 ", code, sort, selldate);
                ids = hc.GetString(sql);
                aaa["recid"] = ids;
                recid = recid + "'" + uf_sqltext(ids) + "',";
            }
            // The closing '' makes the list valid SQL without trimming the last comma:
            // "'X','Y',''".
            sendid = sendid + "''";//加一个为空的串
            recid = recid + "''";//加空的串
            // Only rule headers (billid empty) whose id was named by a product are loaded. Rows
            // whose ttype equals region sort first, and that first row's parm drives the payment
            // filter below.
            sql = string.Format(@"select id,depart,vip_type,stype,ttype,unit,sum_sell as amount,money_pre,max_amou,startdate,enddate,starttime,endtime,parm from salefq_info
				where id in ({0}) and billid='' and startdate<='{1}' and enddate>='{1}' and type in ('送券规则','送返利') and state='正常' and money_pre>0 and (ifnull(vip_type,'')='' or vip_type like '%,{3},%')
					order by (case when ttype='{2}' then 0 else 1 end)
				", sendid, selldate, region, vipType);
            List<xdic> iList = hc.GetSQLJSon(sql);
            if (iList.Count == 0) return iList;

            //查询付款方式
            parm1 = ForestJson.GetItem(iList[0], "parm").Replace("#", "\"");
            if (!parm1.StartsWith("{")) parm1 = "{" + parm1 + "}";
            obj = xjson.to_object(parm1) as xdic;
            // When parm does not parse to a dictionary or has no payment entry, the fixed default
            // list is used.
            if (obj != null) paymenties = ForestJson.GetItem(obj, "payment");
            else paymenties = "现金,信用卡,提货卡,微支付,支付宝,翼支付";
            if (paymenties == string.Empty) paymenties = "现金,信用卡,提货卡,微支付,支付宝,翼支付";
            // The listed payments are excluded from the tender query: ',A,B,' like '%,A,%'
            // matches, so tender A is left out.
            paymenties = uf_sqltext(paymenties);
            switch (tbname)
            {
                case "salesitems_bak":
                case "salesitems":
                    // Tenders come from salestender with the same ext, and cardtype plays the role
                    // of region. '折扣券' rows sort first and rows of the current region last, so the
                    // other tenders are deducted before them.
                    sql = string.Format(@"select payment,ifnull(cardtype,'') as region,sum(sum_sell) as sum_sell from salestender{0} salestender
							where id='{3}' and not (',{5},' like concat('%,',payment,',%'))
								group by payment,ifnull(cardtype,'')
								order by (case when payment='折扣券' then 0 else 1 end),
										 (case when cardtype='{4}' then 9 else 0 end) asc,
										 cardtype desc", ext, selldate, posid, receipt, region, paymenties);
                    break;

                default:
                    // sell_waste rows of type '付款' and '找钱' are summed together per payment and
                    // region.
                    sql = string.Format(@"select payment,ifnull(region,'') as region,sum(sum_sell) as sum_sell from {0}
							where selldate>='{1}' and selldate<date_add('{1}',interval 1 day)
								and posid='{2}' and receipt='{3}' and type in ('付款','找钱')
								and not (',{5},' like concat('%,',payment,',%'))
								group by payment,ifnull(region,'')
								order by (case when payment='折扣券' then 0 else 1 end),
										 (case when region='{4}' then 9 else 0 end) asc,
										 region desc", uf_sqlname("sell_waste_" + tbname), selldate, posid, receipt, region, paymenties);
                    break;
            }
            js["payment"] = hc.GetSQLJSon(sql);
            if (js["payment"] != null)
            {
                foreach (xdic aaa in js["payment"] as List<xdic>)
                {
                    if (ForestJson.GetItem(aaa, "payment") == "折扣券")
                    {
                        // region is overwritten here and keeps the last '折扣券' row's value; no
                        // later query uses it.
                        region = ForestJson.GetItem(aaa, "region");//只有选择折扣券时才会有这个
                        foreach (xdic bbb in js["commodity"] as List<xdic>)
                        {
                            // The first product whose parm carries the tag #region# supplies the
                            // coupon's figures. Its parm is parsed as a list of rows and matched
                            // by row code equal to region.
                            if (ForestJson.GetItem(bbb, "parm").IndexOf("#" + region + "#") < 0) continue;//该送券不包含这个折扣券
                            if (ForestJson.GetItem(bbb, "state") == "禁用") continue;

                            parm1 = ForestJson.GetItem(bbb, "parm").Replace("#", "\"");
                            var iList1 = xjson.to_object(parm1) as List<xdic>;
                            foreach (xdic row in iList1)
                            {
                                if (ForestJson.GetItem(row, "code") != region) continue;//匹配当前的折扣优惠券
                                aaa["tickvalue"] = row.GetDecimal("tickvalue");
                                aaa["money"] = row.GetDecimal("sum_sell");
                                aaa["amount"] = row.GetDecimal("sum_sell");
                                aaa["money_pre"] = row.GetDecimal("money_pre");
                                aaa["max_amou"] = row.GetDecimal("max_amou");
                                break;//找到金额了
                            }
                            // This break leaves after the first product that passes both checks,
                            // even when none of its rows matched region.
                            break;//找到当前金额就好了
                        }
                    }
                    else
                    {
                        // Ordinary tenders get amount and money_pre of 0.01, so the ratio below is
                        // 1 and their sum_price equals sum_sell.
                        aaa["amount"] = 0.01;
                        aaa["money_pre"] = 0.01;
                    }
                    // These floors keep money_pre above zero so the division below cannot divide
                    // by zero. They also cover a '折扣券' row that found no figures.
                    if (aaa.GetDecimal("amount") <= 0) aaa["amount"] = 0.01;
                    if (aaa.GetDecimal("money_pre") <= 0) aaa["money_pre"] = 0.01;

                    aaa["sum_cost"] = aaa["sum_sell"];
                    // A '折扣券' tender is scaled: sum_sell 50, money_pre 100 and amount 20 give
                    // sum_price 50 / 100 * 20 = 10, while sum_cost stays 50.
                    aaa["sum_price"] = aaa.GetDecimal("sum_sell") / aaa.GetDecimal("money_pre") * aaa.GetDecimal("amount");
                }

                // Tenders are spent across products in list order. A tender's leftover carries to
                // the next product because its row is changed in place.
                foreach (xdic aaa in js["commodity"] as List<xdic>)
                {
                    foreach (xdic bbb in js["payment"] as List<xdic>)
                    {
                        //按支付方式和收发券规则
                        if (ForestJson.GetItem(bbb, "payment") == "折扣券" && ForestJson.GetItem(aaa, "recid").IndexOf(ForestJson.GetItem(bbb, "id")) < 0) continue;
                        if (ForestJson.GetItem(bbb, "payment") == "折扣券" && ForestJson.GetItem(aaa, "parm").IndexOf("#" + ForestJson.GetItem(bbb, "region") + "#") < 0) continue;

                        if (ForestJson.GetItem(bbb, "payment") == "折扣券")
                        {
                            // Price and cost are netted separately, and whichever side is smaller
                            // goes to zero; product sum_price 80 against a tender's 30 leaves 50
                            // and 0. The continue skips the ordinary-tender steps.
                            if (aaa.GetDecimal("sum_price") >= bbb.GetDecimal("sum_price"))
                            {
                                aaa["sum_price"] = aaa.GetDecimal("sum_price") - bbb.GetDecimal("sum_price");
                                bbb["sum_price"] = 0;
                            }
                            else
                            {
                                bbb["sum_price"] = bbb.GetDecimal("sum_price") - aaa.GetDecimal("sum_price");
                                aaa["sum_price"] = 0;
                            }
                            if (aaa.GetDecimal("sum_cost") >= bbb.GetDecimal("sum_cost"))
                            {
                                aaa["sum_cost"] = aaa.GetDecimal("sum_cost") - bbb.GetDecimal("sum_cost");
                                bbb["sum_cost"] = 0;
                            }
                            else
                            {
                                bbb["sum_cost"] = bbb.GetDecimal("sum_cost") - aaa.GetDecimal("sum_cost");
                                aaa["sum_cost"] = 0;
                            }
                            continue;
                        }
                        // A product whose sum_cost exceeds its sum_price after '折扣券' netting first
                        // absorbs ordinary tenders into that gap. With cost 100, price 70 and
                        // tender cost 20, the gap of 30 covers the tender, so the product cost
                        // becomes 80 and the tender is zeroed.
                        if (aaa.GetDecimal("sum_cost") > (aaa.GetDecimal("sum_price")))
                        {
                            if (aaa.GetDecimal("sum_cost") - aaa.GetDecimal("sum_price") >= bbb.GetDecimal("sum_cost"))
                            {
                                aaa["sum_cost"] = aaa.GetDecimal("sum_cost") - bbb.GetDecimal("sum_cost");
                                bbb["sum_cost"] = 0;
                                bbb["sum_price"] = 0;
                            }
                            else
                            {
                                // With tender cost 50 instead, the tender's cost and price each
                                // drop by 30 and the product's cost is set to its price of 70. The
                                // step below then takes the remaining 20.
                                bbb["sum_cost"] = bbb.GetDecimal("sum_cost") - (aaa.GetDecimal("sum_cost") - aaa.GetDecimal("sum_price"));
                                bbb["sum_price"] = bbb.GetDecimal("sum_price") - (aaa.GetDecimal("sum_cost") - aaa.GetDecimal("sum_price"));
                                aaa["sum_cost"] = aaa.GetDecimal("sum_price");
                            }
                        }
                        // When the product's remaining cost is at least the payment's, the payment
                        // is used up and the next payment is tried; otherwise the product is
                        // zeroed and the payment's leftover is kept for the next product.
                        if (aaa.GetDecimal("sum_cost") >= bbb.GetDecimal("sum_cost"))
                        {
                            aaa["sum_cost"] = aaa.GetDecimal("sum_cost") - bbb.GetDecimal("sum_cost");
                            aaa["sum_price"] = aaa.GetDecimal("sum_price") - bbb.GetDecimal("sum_cost");
                            bbb["sum_price"] = bbb.GetDecimal("sum_price") - bbb.GetDecimal("sum_cost");
                            bbb["sum_cost"] = 0;
                        }
                        else
                        {
                            bbb["sum_cost"] = bbb.GetDecimal("sum_cost") - aaa.GetDecimal("sum_cost");
                            bbb["sum_price"] = bbb.GetDecimal("sum_price") - aaa.GetDecimal("sum_price");
                            aaa["sum_cost"] = 0;
                            aaa["sum_price"] = 0;
                            break;
                        }
                    }
                }
            }

            foreach (xdic aaa in iList)
            {
                // The coupon's name falls back to its wkq_type id when the name is empty.
                sql = string.Format("select (case when ifnull(name,'')='' then wkq_type.id else wkq_type.name end) as name from wkq_type where id='{0}'", uf_sqltext(ForestJson.GetItem(aaa, "ttype")));
                aaa["name"] = hc.GetString(sql);
                foreach (xdic bbb in js["commodity"] as List<xdic>)
                {
                    // Each product adds its sum_sell and its remaining sum_price to the rule it
                    // was linked to through sendid.
                    if (ForestJson.GetItem(bbb, "sendid") != ForestJson.GetItem(aaa, "id")) continue;
                    if (ForestJson.GetItem(bbb, "state") == "禁用") continue;
                    aaa["sum_sell"] = aaa.GetDecimal("sum_sell") + bbb.GetDecimal("sum_sell");
                    aaa["sum_price"] = aaa.GetDecimal("sum_price") + bbb.GetDecimal("sum_price");
                }

                // Only whole coupons are counted: a remaining sum_price of 250 with amount 100
                // gives 2. max_amou caps the count only when it is at least 1, so 0 leaves it
                // unlimited. A max_amou of 1 turns 2 into 1, and with money_pre 10, send_money is
                // 10.
                a = aaa.GetDecimal("amount") > 0 ? Math.Truncate(aaa.GetDecimal("sum_price") / aaa.GetDecimal("amount")) : 0;
                if (a > aaa.GetDecimal("max_amou") && aaa.GetDecimal("max_amou") >= 1) a = aaa.GetDecimal("max_amou");
                aaa["send_amou"] = a;
                aaa["send_money"] = a * aaa.GetDecimal("money_pre");
            }

            return iList;
        }


        /// <summary>
        /// Quotes an identifier with backticks in MySQL style, doubling any backtick inside it.
        /// Null becomes an empty name, and sell_waste_a`b gives `sell_waste_a``b`.
        /// </summary>
        private static string uf_sqlname(string value)
        {
            return "`" + (value ?? string.Empty).Replace("`", "``") + "`";
        }
	}
}
