/*
 * Works out coupon grants for a finished sale and looks up stored-value cards and their balances.
 * uf_cardfq_old matches send and receive rules by exact product code, sets each product against
 * the receipt's payments, and turns each send rule's uncovered remainder into a coupon count. When
 * a store-wide spending rule for SYS.Organ is active, it hands off to uf_wkqfq, which counts
 * coupons from total spend instead. Both coupon methods use js as input and as scratch space: they
 * store the commodity and payment lists on it and change those rows while they work. GetCardMoney
 * resolves a card against the local vip_cards table through sqlca and copies card data from a
 * server into the local database when the card is missing. It then asks hc for the balance on a
 * background thread and merges the reply into JSON exported from Bill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        public decimal amount;
        /// <summary>
        /// Local database connection: GetCardMoney runs its card lookup on it and clones it to
        /// write card data fetched from the server.
        /// </summary>
        public SQLDbConnection sqlca ;
        /// <summary>
        /// Current bill; GetCardMoney starts its result from Bill.ExportJson() and uses
        /// Bill.receipt to name its exception file.
        /// </summary>
        public bill_status Bill { get; set; }
        /// <summary>
        /// Its Organ value selects the store-wide spending rule in both coupon methods.
        /// </summary>
        public sys_profile SYS;

        /// <summary>
        /// Returns coupon rows per send rule like uf_cardfq1, but matches rules only by exact
        /// product code, with no category match and no check for a coupon-paid sale. Returns null
        /// when coupons are off or the receipt has no products, and an empty list when no send rule
        /// qualifies.
        /// </summary>
        public List<g.xdic> uf_cardfq_old(IForestConnection hc, g.xdic js)
        {
            string sql = string.Empty;
            String region = string.Empty;
            String paymentlist = string.Empty;
            string suffix = string.Empty;
            string tbname = js.GetString("tbname");
            string ls_check = string.Empty;
            // selldate keeps its time of day, so the day windows below run from that moment to the
            // same time next day, and rule dates are compared against the full timestamp text.
            string ls_selldate = js.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss");
            string ls_posid = js.GetString("posid");
            string ls_receipt = js.GetString("receipt");
            string ls_region = js.GetString("region");
            string vip_type = js.GetString("vip_type");
            g.xdic sendparm = null;
            string ls_fqid = string.Empty;
            string ls_qfid = string.Empty;
            string ls_code = string.Empty;
            Decimal ll_amou;
            ll_amou = 0;
            string ls_codelist = string.Empty;

            //储值卡类型
            sql = "select 1 from wkq_type where startdate<=date_format(now(),'%Y-%m-%d') and enddate>=date_format(now(),'%Y-%m-%d')";
            ls_check = hc.GetString(sql);
            if (ls_check == string.Empty) return null;

            sql = String.Format(@"select * from wkq_rule where startdate<=date_format(now(),'%Y-%m-%d') and enddate>=date_format(now(),'%Y-%m-%d') and bill_type='消费送券规则' and organ='{0}' limit 1", SYS.Organ);
            List<g.xdic> jsonlist = hc.GetSQLJSon(sql);
            // An active store-wide spending rule replaces the per-product calculation entirely.
            if (jsonlist != null && jsonlist.Count > 0)
            {
                //储值卡类型送券
                return uf_wkqfq(hc, jsonlist[0], js);
            }


            
           
            // Builds the statement that stamps qflag on each receipt line. For the backup table
            // every occurrence of salesitems is renamed, and the statement runs only for these two
            // table names, just after the switch.
            switch (tbname)
            {
                case "salesitems_bak":
                    suffix = "_bak";
                    sql = String.Format(@"update salesitems set salesitems.qflag=(select salefq_info.ttype from salefq_info
								where salefq_info.code=salesitems.code and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
									and salefq_info.startdate<=date_format(now(),'%Y-%m-%d') and salefq_info.type='送券规则'
									and salefq_info.state='正常' and ifnull(salefq_info.billid,'')<>''
									order by (case when salefq_info.code=salesitems.code then 0 else 1 end) limit 1) 
							where id={0};", ls_receipt);
                    sql = sql.Replace("salesitems", "salesitems_bak");
                    break;
                case "salesitems":
                   
                    sql = String.Format(@"update salesitems set salesitems.qflag=(select salefq_info.ttype from salefq_info
								where salefq_info.code=salesitems.code and salefq_info.enddate>=date_format(now(),'%Y-%m-%d') 
									and salefq_info.startdate<=date_format(now(),'%Y-%m-%d') and salefq_info.type='送券规则'
									and salefq_info.state='正常' and ifnull(salefq_info.billid,'')<>''
									order by (case when salefq_info.code=salesitems.code then 0 else 1 end) limit 1) 
							where id={0};", ls_receipt);
                    
                    break;
               
            }
            if (tbname == "salesitems_bak" || tbname == "salesitems") hc.ExecuteSQLTransaction( sql );

            if (tbname == "salesitems_bak" || tbname =="salesitems")
            {
                // A product with no live send rule gets state 禁用 through ifnull rather than being
                // dropped, so the later loops skip such products by their state.
                sql = String.Format(@"select code,sum(sum_sell) as sum_sell,sum(sum_sell) as sum_price,sum(sum_sell) as sum_cost,
										ifnull((select salefq_info.state from salefq_info where salefq_info.code=salesitems.code 
											and salefq_info.startdate<='{1}' and salefq_info.enddate>='{1}'
											and salefq_info.type='送券规则' and salefq_info.billid<>'' and salefq_info.billid is not null
											order by (case when salefq_info.code=salesitems.code then 0 else 1 end) limit 1),'禁用') as state
										from salesitems{0} salesitems
								where id={3} and type in ('单品销售','退货','更正') group by code
								order by state asc;", suffix, ls_selldate, ls_posid, ls_receipt, ls_region);
            }
            else
            {
                // Day-table variant: the table is sell_waste_ followed by tbname, and rows are
                // chosen by posid and receipt within the day window.
                sql = String.Format(@"select code,sum(sum_sell) as sum_sell,sum(sum_sell) as sum_price,sum(sum_sell) as sum_cost,
										ifnull((select salefq_info.state from salefq_info where salefq_info.startdate<='{1}' and salefq_info.enddate>='{1}'
											and salefq_info.type='送券规则' and salefq_info.billid<>'' and salefq_info.billid is not null
											and salefq_info.code=sell_waste_all.code 
											order by (case when salefq_info.code=sell_waste_all.code then 0 else 1 end) limit 1),'禁用') as state
										from sell_waste_{0} sell_waste_all
								where selldate>='{1}' and selldate<date_add('{1}',interval 1 day)
									and posid='{2}' and receipt='{3}' and type in ('单品销售','退货','更正')
										group by code
										order by state asc;", tbname, ls_selldate, ls_posid, ls_receipt, ls_region);
            }

            js["commodity"] = hc.GetSQLJSon(sql);
            
            
            // A missing or empty product list ends the calculation with null.
            if (!(js["commodity"] is List<g.xdic>)) return null;
            if ((js["commodity"] as List<g.xdic>).Count == 0) return null;
            
            foreach (g.xdic row in js["commodity"] as List<g.xdic>)
            {
                ls_code = ForestJson.GetItem(row, "code");
               
                // The send rule's billid is blanked when the rule is disabled, so such a product
                // still adds an empty id to the IN list. Line breaks are stripped from the id
                // before it is quoted.
                sql = String.Format(@"select (case when salefq_info.state='禁用' then '' else billid end) as billid from salefq_info 
							where salefq_info.code='{0}'
								and salefq_info.startdate<='{1}' and salefq_info.enddate>='{1}' 
								and salefq_info.billid<>'' and salefq_info.type='送券规则'
							order by (case when salefq_info.code='{0}' then 0 else 1 end) limit 1 ", ls_code, ls_selldate);
                ls_qfid = hc.GetString(sql).Replace("\r\n", "").Replace("\n", "");
                row["sendid"] = ls_qfid;
                ls_fqid += "'" + ls_qfid + "',";

                // Same lookup for the receive rule; its id is stored on the product as recid,
                // which the discount-coupon matching later searches as a substring.
                sql = String.Format(@"select (case when salefq_info.state='禁用' then '' else billid end) from salefq_info 
							where salefq_info.code='{0}' 
								and salefq_info.startdate<='{1}' and salefq_info.enddate>='{1}' 
								and salefq_info.billid<>'' and salefq_info.type='收券规则'
							order by (case when salefq_info.code='{0}' then 0 else 1 end) limit 1 ", ls_code, ls_selldate);
                ls_qfid = hc.GetString(sql).Replace("\r\n", "").Replace("\n", "");
                row["recid"] = ls_qfid;
                ls_qfid = "'" + ls_qfid + "',";
                ls_codelist += ls_qfid;
            }
            // Ending with an empty quoted string keeps the IN list well formed even when no
            // product found an id.
            ls_fqid += "''";
            ls_codelist += "''";

            // Loads only active send rules with positive money_pre whose vip_type is empty or
            // lists the given type between commas. The rule whose coupon type equals region sorts
            // first, and its parm decides the payment filter below.
            sql = String.Format(@"select id,depart,vip_type,stype,ttype,unit,sum_sell as amount,money_pre,max_amou,startdate,enddate,starttime,endtime,parm from salefq_info
				where id in ({0}) and startdate<='{1}' and enddate>='{1}' and type='送券规则' and state='正常' and money_pre>0 and (ifnull(vip_type,'')='' or vip_type like '%,{3},%')
					order by (case when ttype='{2}' then 0 else 1 end)
				", ls_fqid, ls_selldate, ls_region, vip_type);
            List<g.xdic> msfq = hc.GetSQLJSon(sql);

            // When no send rule qualifies, the method returns the empty list rather than null.
            if (msfq.Count == 0) return msfq;
            // The parm text uses # in place of quotes and is wrapped in braces when needed before
            // parsing. If parsing gives no object, the fixed payment list is used; a parsed object
            // without payment leaves the list empty.
            ls_check = ForestJson.GetItem(msfq[0], "parm").Replace("#", "\"");
            if(!ls_check.StartsWith("{")) ls_check = "{" + ls_check + "}";
            sendparm = g.xjson.to_object(ls_check) as g.xdic;
            if(sendparm != null) paymentlist = ForestJson.GetItem(sendparm,"payment");
            else paymentlist = "现金,信用卡,提货卡,微支付,支付宝,翼支付";

            switch (tbname)
            {
                case "salesitems_bak":
                case "salesitems":
                    // Payments named in the comma list are excluded. With the list A,B, the text
                    // ,A,B, matches %,A,%, so payment A drops out. Discount coupons sort first,
                    // and rows whose card type equals region sort last.
                    sql = String.Format(@"select payment,ifnull(cardtype,'') as region,sum(sum_sell) as sum_sell from salestender{0} salestender
							where id={3} and not (',{5},' like concat('%,',payment,',%'))
								group by payment,ifnull(cardtype,'')
								order by (case when payment='折扣券' then 0 else 1 end),
										 (case when cardtype='{4}' then 9 else 0 end) asc,
										 cardtype desc"
                                        , suffix, ls_selldate, ls_posid, ls_receipt, ls_region, paymentlist);
                    break;
                default:
                    // Day-table variant: it reads only the receipt's payment and change rows and
                    // groups them by region instead of cardtype.
                    sql = String.Format(@"select payment,ifnull(region,'') as region,sum(sum_sell) as sum_sell from sell_waste_{0}
							where selldate>='{1}' and selldate<date_add('{1}',interval 1 day)
								and posid='{2}' and receipt='{3}' and type in ('付款','找钱')
								and not (',{5},' like concat('%,',payment,',%'))
								group by payment,ifnull(region,'')
								order by (case when payment='折扣券' then 0 else 1 end),
										 (case when region='{4}' then 9 else 0 end) asc,
										 region desc"
                                        , tbname, ls_selldate, ls_posid, ls_receipt, ls_region, paymentlist);
                    break;
            }
            js["payment"] = hc.GetSQLJSon(sql);
            if (js["payment"] != null)
            {
                // Prepares each payment row: sum_cost becomes the money paid and sum_price the
                // value that money covers, scaled for discount coupons.
                foreach( g.xdic row in (js["payment"] as List<g.xdic>))
                { 
                    if(ForestJson.GetItem(row,"payment") == "折扣券")
                    {
                        // Here region is this payment's coupon code; ls_region is overwritten and
                        // keeps this value afterwards.
                        ls_region = ForestJson.GetItem(row,"region");

                        foreach( g.xdic commodity in (js["commodity"] as List<g.xdic>))
                        {
                            // Only the first enabled product whose parm names this coupon between
                            // # marks is used. Its parm is parsed as a list, and the entry with
                            // the same code supplies the coupon's amounts.
                            if(ForestJson.GetItem(commodity,"parm").IndexOf("#" + ls_region + "#") < 0) continue;
                            if (ForestJson.GetItem(commodity, "state") == "禁用") continue;

                            ls_check = ForestJson.GetItem(commodity,"parm").Replace("#","\"");
                            List<g.xdic> parmdetail = g.xjson.to_object(ls_check) as List<g.xdic>;
                            foreach (g.xdic detail in parmdetail)
                            {
                                if (ForestJson.GetItem(detail, "code") != ls_region) continue;
                                row["tickvalue"] = detail.GetDecimal("tickvalue");
                                row["money"] = detail.GetDecimal("sum_sell");
                                row["amount"] = detail.GetDecimal("sum_sell");
                                row["money_pre"] = detail.GetDecimal("money_pre");
                                row["max_amou"] = detail.GetDecimal("max_amou");
                                break;
                            }
                            break;
                        }
                        
                    } else {
                        // Ordinary payments get 0.01 for both values, so sum_price equals
                        // sum_sell: 80 / 0.01 * 0.01 = 80.
                        row["amount"] = 0.01;
                        row["money_pre"] = 0.01;
                    }
                    // These 0.01 floors keep the division below from dividing by zero, including
                    // for a coupon that found no matching entry.
                    if(row.GetDecimal("amount") <= 0) row["amount"] = 0.01; 
                    if(row.GetDecimal("money_pre") <= 0) row["money_pre"] = 0.01;
                    row["sum_cost"] = row["sum_sell"];
                    // Example: a coupon row with sum_sell 20, money_pre 10 and amount 30 gets
                    // sum_price 20 / 10 * 30 = 60.
                    row["sum_price"] = row.GetDecimal("sum_sell")/row.GetDecimal("money_pre")*row.GetDecimal("amount");
                }

                // Sets each product against the payments in their sorted order, wearing down
                // sum_cost (money) and sum_price (covered value) on both sides.
                foreach ( g.xdic commodity in (js["commodity"] as List<g.xdic>))
                {
                    foreach( g.xdic row in (js["payment"] as List<g.xdic>))
                    {
                        // A discount coupon applies to a product only when the product's recid
                        // contains the payment's id and its parm names the coupon's region between
                        // # marks.
                        if(ForestJson.GetItem(row,"payment") == "折扣券" 
                            && ForestJson.GetItem(commodity,"recid").IndexOf(ForestJson.GetItem(row,"id")) < 0) continue;
                            
                        if(ForestJson.GetItem(row,"payment") == "折扣券" 
                            && ForestJson.GetItem(commodity,"parm").IndexOf("#" + ForestJson.GetItem(row,"region") + "#") < 0) continue;
                            
                        // Coupon step: the larger side keeps the difference and the other side
                        // drops to zero. For example, product price 100 against coupon 60 leaves
                        // 40 and 0. Then the next payment is tried.
                        if(ForestJson.GetItem(row,"payment") == "折扣券")
                        {
                            if(commodity.GetDecimal("sum_price") >= row.GetDecimal("sum_price"))
                            {
                                commodity["sum_price"] = commodity.GetDecimal("sum_price") - row.GetDecimal("sum_price");
                                row["sum_price"] = 0;
                            } else {
                                row["sum_price"] = row.GetDecimal("sum_price") - commodity.GetDecimal("sum_price");
                                commodity["sum_price"] = 0;
                            }
                        
                            if(commodity.GetDecimal("sum_cost") >= row.GetDecimal("sum_cost"))
                            {
                                commodity["sum_cost"] = commodity.GetDecimal("sum_cost") - row.GetDecimal("sum_cost");
                                row["sum_cost"] = 0;
                            } else {
                                row["sum_cost"] = row.GetDecimal("sum_cost") - commodity.GetDecimal("sum_cost");
                                commodity["sum_cost"] = 0;
                            }
                        
                            continue;
                        }
                        // When a coupon has cut sum_price below sum_cost, ordinary payment first
                        // fills that gap. Example: cost 100, price 40 and payment cost 50 give a
                        // gap of 60, which is at least 50, so the product's cost becomes 50 and
                        // the payment is used up.
                        if(commodity.GetDecimal("sum_cost") > commodity.GetDecimal("sum_price"))
                        {
                            if(commodity.GetDecimal("sum_cost") - commodity.GetDecimal("sum_price") >= row.GetDecimal("sum_cost"))
                            {
                                commodity["sum_cost"] = commodity.GetDecimal("sum_cost") - row.GetDecimal("sum_cost");
                                row["sum_cost"] = 0;
                                row["sum_price"]= 0;
                            } else {
                                // Example: a gap of 60 against payment cost 80 leaves the payment
                                // at 20 and sets the product's cost equal to its price.
                                row["sum_cost"] = row.GetDecimal("sum_cost") - (commodity.GetDecimal("sum_cost") - commodity.GetDecimal("sum_price"));
                                row["sum_price"] = row.GetDecimal("sum_price") - (commodity.GetDecimal("sum_cost") - commodity.GetDecimal("sum_price"));
                                commodity["sum_cost"] = commodity.GetDecimal("sum_price");
                            }
                        }
                        // If the product's remaining cost covers the payment, the payment is
                        // zeroed and the loop moves on to the next product. Otherwise the product
                        // is zeroed, the payment keeps its leftover, and the remaining payments
                        // are still visited with the product at zero.
                        if(commodity.GetDecimal("sum_cost") >= row.GetDecimal("sum_cost"))
                        {
                            commodity["sum_cost"] = commodity.GetDecimal("sum_cost") - row.GetDecimal("sum_cost");
                            commodity["sum_price"] = commodity.GetDecimal("sum_price") - row.GetDecimal("sum_cost");
                            row["sum_price"] = row.GetDecimal("sum_price") - row.GetDecimal("sum_cost");
                            row["sum_cost"] = 0;
                            break;
                        }
                        row["sum_cost"] = row.GetDecimal("sum_cost") - commodity.GetDecimal("sum_cost");
                        row["sum_price"] = row.GetDecimal("sum_price") - commodity.GetDecimal("sum_price");
                        commodity["sum_cost"] = 0;
                        commodity["sum_price"] = 0;
                    }
                }
            }

            // Each send rule gets its coupon type's name, falling back to the id when the name is
            // empty, plus the sold and still-uncovered amounts of its enabled products.
            foreach( g.xdic row in msfq)
            {
                sql = string.Format("select (case when ifnull(name,'')='' then wkq_type.id else wkq_type.name end) as name from wkq_type where id='{0}'",ForestJson.GetItem(row,"ttype"));
                row["name"] = hc.GetString(sql);
                foreach (g.xdic commodity in (js["commodity"] as List<g.xdic>))
                {
                    if (ForestJson.GetItem(commodity, "sendid") != ForestJson.GetItem(row,"id")) continue;
                    if(ForestJson.GetItem(commodity, "state") == "禁用") continue;
                    row["sum_sell"] = row.GetDecimal("sum_sell") + commodity.GetDecimal("sum_sell");
                    row["sum_price"] = row.GetDecimal("sum_price") + commodity.GetDecimal("sum_price");
                }

                // The count is whole units of amount: sum_price 350 with amount 100 gives 3. The
                // cap applies only when max_amou is above 1, so a max_amou of 2 lowers 3 to 2,
                // while 1 or less leaves the count uncapped. send_money is then the count times
                // money_pre.
                ll_amou =  Math.Truncate(row.GetDecimal("sum_price") / row.GetDecimal("amount"));
                if(ll_amou > row.GetDecimal("max_amou") && row.GetDecimal("max_amou") > 1) ll_amou = row.GetDecimal("max_amou");
                row["send_amou"] = ll_amou;
                row["send_money"] = ll_amou * row.GetDecimal("money_pre");
            }

            return msfq;
        }


        /// <summary>
        /// Grants coupons from a store-wide spending rule. It divides total spend on the receipt's
        /// coded lines by the rule's sum_sell and returns one row with coupon type, spend, count
        /// and value, or null when there is nothing to grant.
        /// </summary>
        public List<g.xdic> uf_wkqfq(IForestConnection hc, g.xdic rule, g.xdic js)
        {
            string tbname = js.GetString("tbname");

            string ls_sql = string.Empty;
            string ls_sql1 = string.Empty;
            string ls_money = string.Empty;

            decimal ll_buy;ll_buy = 0;
            decimal ll_sendamou;ll_sendamou = 0;

            // Sums spend over the day window that starts at the sale's timestamp, counting only
            // lines with a product code. The extra filter picks the receipt by id for the
            // salesitems tables, or by posid and receipt for sell_waste_day; any other table name
            // adds no filter.
            ls_sql = string.Format("select sum(sum_sell) from {0} where selldate>='{1}' and selldate<date_add('{1}',interval 1 day) and code is not null and code<>'' ",
				tbname,js.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss"));
            if (tbname == "salesitems" || tbname == "salesitems_bak") ls_sql1 = string.Format(" and id={0} ", js.GetString("receipt"));
            if (tbname =="sell_waste_day") ls_sql1 = string.Format(" and posid='{0}' and receipt='{1}' ", js.GetString("posid"), js.GetString("receipt"));
            ls_sql += ls_sql1;
            ls_money = hc.GetString(ls_sql);
            // A total that is not a number returns null before any division.
            if (!base_function.IsNumber(ls_money)) return null;
            ll_buy = decimal.Parse(ls_money);
            // Example: spend 350, rule sum_sell 100 and send_amou 2 give 3 * 2 = 6 coupons; a
            // send_amou of zero or less counts as 1.
            ll_sendamou = Math.Truncate(ll_buy / rule.GetDecimal("sum_sell")) * (rule.GetDecimal("send_amou") <= 0 ? 1 : rule.GetDecimal("send_amou"));
            if(ll_sendamou <= 0) return null;
            // The MAXAMOU_BUY cap is applied whatever its value, after the zero check.
            if(ll_sendamou > rule.GetDecimal("MAXAMOU_BUY")) ll_sendamou = rule.GetDecimal("MAXAMOU_BUY");
            g.xdic row = new g.xdic(new object[]{"ttype",rule.GetString("code"),"sum_sell",ll_buy,"send_amou",ll_sendamou,
                "send_money",ll_sendamou * rule.GetDecimal("price") });

            return new List<g.xdic>{ row };
        }
        /// <summary>
        /// Synchronous entry point that returns the Result of uf_cardpre_pay.
        /// </summary>
        public int ue_key_cardpre_pay()
        {
            return uf_cardpre_pay().Result;
        }

        /// <summary>
        /// Finds a card by card number, phone or ID number, copying it from the server into the
        /// local database when it is missing locally. It then fetches the balance and returns the
        /// bill JSON merged with the card row and the balance reply, or null on a failed lookup or
        /// a timeout.
        /// </summary>
        public g.xdic GetCardMoney(BaseConnection hc, String as_sourceid, String as_card_type, String as_nature, String ReturnType)
        {
            AutoResetEvent outputSignal;
            g.xdic ls_json = Bill.ExportJson();
            string ls_id = string.Empty;
            string source = string.Empty;
            string ls_rdc = string.Empty;
            string suffix = string.Empty;
            string sql = string.Empty;
            int index =0;
            List<g.xdic> ls_json1 = null;
            string ls_str = string.Empty;
            g.xdic retValue = null;
            String ls_cardid = string.Empty;
            string ls_sql = string.Empty;
            string ls_result = string.Empty;

            // Strips ASCII semicolons, question marks and single quotes, then full-width
            // semicolons and question marks, from the read text.
            source = as_sourceid.ToString().Replace(";", "").Replace("?", "").Replace("'", "");

            source = source.Replace("；", "").Replace("？", "");
            int length = 0;
            // A 19-character input splits into a 16-character card number and a 3-character tail
            // kept as LRC. Otherwise, input longer than 16 that contains eight zeros after its
            // first character keeps its last 3 characters as LRC and drops its last 11, so a
            // 24-character input keeps 13.
            switch (source.Length)
            {
                case 19:
                    ls_rdc = source.Substring(16);
                    source = source.Substring(0, 16);
                    break;

                default:
                    index = source.IndexOf("00000000");
                    if (index > 0 && source.Length > 16)
                    {
                        ls_rdc = g.xapi.right(source, 3);
                        source = source.Substring(0, source.Length - 11);
                    }
                    break;
            }
            ls_cardid = source;
            ls_json["sourceid"] = source;
            //资料
            sql = @"
select
	vip_cards.card_id as card_id,
	vip_cards.card_face,
	vip_cards.card_face as code,
	'' as name,
	'' as id_card,
	'' as homephone,
	'' as mobile,
	'' as smallmobile,
	vip_cards.integral_all as integral_all,
	(case when vip_cards.card_id='{0}' then -99999 when vip_cards.vip_type='SV' then 1 else 0 end) as sort,
	vip_cards.state,
	vip_cards.vip_type,
	(case when vip_cards.VALITIME is not null or vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,
	vip_cards.card_type,
	vip_cards.card_money
from vip_cards 
 where  
	(vip_cards.card_face='{0}' or vip_cards.card_id='{0}') 
	and vip_cards.state='正常' 
union all
select
	vip_cards.card_id as card_id,
	vip_cards.card_face,
	vip_cards.card_face as code,
	ifnull(vip_customers.name,'') as name,
	vip_customers.id_card as id_card,
	vip_customers.homephone as homephone,
	vip_customers.mobile as mobile,
	'' as smallmobile,
	vip_cards.integral_all as integral_all,
	 (case when vip_cards.vip_type='SV' then 1 else 0 end) as sort,
	vip_cards.state,
	vip_cards.vip_type,
	(case when vip_cards.VALITIME is not null or vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,
	vip_cards.card_type,
	vip_cards.card_money
from vip_cards,vip_customers 
 where  
	(vip_customers.mobile='{0}' or vip_customers.homephone='{0}' or vip_customers.workphone='{0}' or vip_customers.id_card = '{0}') 
	and vip_cards.customer_id = vip_customers.id
	and  vip_cards.state='正常' 
order by sort asc";

            // The first union branch matches the card face or id, the second a customer's phones
            // or id card. Only cards in state 正常 are returned; an exact card_id match sorts first
            // and SV cards sort after the rest. The local query runs at most twice.
            index = 0;
            while (index <= 1)
            {
                ls_sql = string.Format(sql, MySqlConnector.MySqlHelper.EscapeString(ls_cardid));
                ls_json1 = sqlca.GetSQLJSon(ls_sql);
                if (ls_json1 != null && ls_json1.Count > 0) break;
                // On a miss, a background thread asks the server set up under ServerConfig for the
                // card list, and the main thread waits up to 6 seconds for it.
                AutoResetEvent outputSignal1 = new AutoResetEvent(false);

                new Thread(delegate ()
                {
                    Thread.CurrentThread.IsBackground = true;
                    try
                    {
                        using (BaseConnection hc1 = uf_server_connect("ServerConfig"))
                        {
                            g.xdic rs1 = new g.xdic(new object[] { "PayType", "储值卡", "item", "cardlist", "card_id", ls_cardid });
                            String ls_result1 = hc1.GetCardMoney(g.xjson.to_string(rs1));
                            rs1 = g.xjson.to_object(ls_result1) as g.xdic;
                            if (rs1 != null)
                            {
                                // The first card returned replaces ls_cardid, so the next local
                                // query searches by that card_id.
                                if ((rs1["vip_cards"] as object[])?.FirstOrDefault() is g.xdic firstCard) ls_cardid = firstCard.GetString("card_id");
                                // The returned cards and customers are written as replace
                                // statements through a cloned local connection, so the next local
                                // query can find them.
                                String sql1 = ForestJson.to_sql(rs1["vip_cards"], "vip_cards", "replace", "", "authcode", ";", 0);
                                sql1 += ForestJson.to_sql(rs1["vip_customers"], "vip_customers", "replace", "", "mobile1", ";", 0);
                                if (ls_sql.Length > 10)
                                {
                                    using (var newdbc = this.sqlca.Clone() as SQLDbConnection)
                                    {
                                        newdbc.Open();
                                        newdbc.ExecuteSQLTransaction(sql1);
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                    finally
                    {
                        // Setting the signal in finally releases the waiting thread even when the
                        // fetch fails, since errors in the fetch are swallowed.
                        if (outputSignal1 != null)
                        {
                            try
                            {
                                outputSignal1.Set();
                            }
                            catch { }
                        }
                    }

                }).Start();

                outputSignal1.WaitOne(6000);
                outputSignal1.Close();
                outputSignal1 = null;
                // After the second miss the fetch still runs, but the loop ends without querying
                // again, so its data only serves a later call.
                index += 1;
            }
            // If no card is found after both tries, the method reports 未能正确读卡! through
            // uf_errornowait and returns null.
            if (ls_json1 == null || ls_json1.Count <= 0)
            {
                uf_errornowait("未能正确读卡!");
                return null;
            }

            ls_id = ls_json1.First().GetString("card_id");
            ls_json["nature"] = as_nature;
            ls_json["LRC"] = ls_rdc;
            // Every column of the first, best-sorted card row is copied into the bill JSON,
            // overwriting keys of the same name.
            foreach (var kvp in ls_json1.First())
            {
                ls_json[kvp.Key] = kvp.Value;
            }
            ls_json["ReturnType"] = "json";
            ls_json["PayType"] = "储值卡";
            // nature is set to 00 for the request, replacing the as_nature value stored above.
            ls_json["nature"] = "00";
            ls_str = g.xjson.to_string(ls_json);

            //查询卡余额
            outputSignal = new AutoResetEvent(false);
            // The balance request runs on a background thread with a 20-second limit. On an
            // exception, the message, stack trace and any partial result are written to a file
            // under Temp named after the receipt, and the error is reported.
            new Thread(delegate ()
            {
                Thread.CurrentThread.IsBackground = true;
                try
                {
                    ls_result = hc.GetCardMoney(ls_str);
                }
                catch (Exception e1)
                {
                    try
                    {
                        System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Temp\\" + this.Bill.receipt + "_exception.txt", e1.Message + "\r\n\r\n" + e1.StackTrace + "\r\n\r\n" + ls_result, System.Text.Encoding.Default);
                    }
                    catch { }

                    this.uf_errornowait(e1.Message);
                }
                finally
                {
                    if (outputSignal != null)
                    {
                        try
                        {
                            outputSignal.Set();
                        }
                        catch { }
                    }
                }
            }).Start();
            // A timeout reports 读取卡信息失败! and returns null; the thread may still finish afterwards.
            if (!outputSignal.WaitOne(20000))
            {
                outputSignal?.Close();
                outputSignal = null;
                uf_errornowait("读取卡信息失败!");
                return null;
            }
            outputSignal?.Close();
            outputSignal = null;

            bool ab_again = false;

            // A reply that does not parse to an object returns null; otherwise its keys override
            // those already in the result.
            retValue = g.xjson.to_object(ls_result) as g.xdic;
            if (retValue == null) return null;
            foreach (var kvp in retValue)
            {
                ls_json[kvp.Key] = kvp.Value;
            }
            // When the reply has no vip_hyfl, it is filled with the vip_bags entries whose nature
            // is 05. The value is a deferred LINQ sequence rather than a list, and it is null when
            // vip_bags is not an object array.
            if (!ls_json.ContainsKey("vip_hyfl"))
            {
                ls_json["vip_hyfl"] = (retValue["vip_bags"] as object[])?.Where(row => (row as g.xdic).GetString("nature") == "05");
            }

            return ls_json;
        }
    }
}
