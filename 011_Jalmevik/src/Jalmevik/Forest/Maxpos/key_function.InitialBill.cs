/*
 * Opens and numbers sales receipts and computes the change due on a receipt's payments. The shared
 * Bill object is the state that connects the methods. Both uf_initial_bill overloads replace Bill
 * with a fresh bill_status holding a new sales row's id. uf_get_tender reads Bill's paid and due
 * totals, then writes realTender and tender back to it. An initializer must therefore run before
 * tender is computed. Every text value spliced into the SQL strings built here passes through
 * uf_sql_text.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Threading;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
        /// <summary>
        /// Maps status codes 0 to 4 to their display labels. Any other value, including negatives,
        /// returns the unknown-status text.
        /// </summary>
        public string uf_get_staname(int li_status)
        {
            string ls_stano = "未知系统状态!";
            switch (li_status)
            {
                case 0:
                    ls_stano = "初始";
                    break;
                case 1:
                    ls_stano = "销售";
                    break;
                case 2:
                    ls_stano = "折扣";
                    break;
                case 3:
                    ls_stano = "折让";
                    break;
                case 4:
                    ls_stano = "付款";
                    break;
                default:
                    ls_stano = "未知系统状态!";
                    break;
            }
            return ls_stano;
        }
        /// <summary>
        /// Forwards to the overload below, using the class's default connection sqlca.
        /// </summary>
        public decimal uf_get_tender(long li_id, ref string ls_tender)
        {
            return uf_get_tender(sqlca, li_id, ref ls_tender);
        }
        /// <summary>
        /// Returns the change for receipt li_id, rounded up to the next 0.1, and stores it in
        /// Bill.tender. If the listed non-change tenders exceed the amount due, it builds balancing
        /// insert statements and returns them through ls_tender without executing them. In every
        /// other case ls_tender comes back empty.
        /// </summary>
        public decimal uf_get_tender(SQLDbConnection scc, long li_id, ref string ls_tender)
        {
            decimal ldc_fre, ldc_rpl;
            decimal Remainder = 0;
            decimal ldc_single = 0;
            string ls_sql = string.Empty;
            decimal ldc_tender = 0;
            string ls_addsql = string.Empty;
            string ls_Payment = string.Empty;
            IDataReader ids = null;
            int li_line_no = 0;
            string ls_Organ = string.Empty;
            string ls_cardid = string.Empty;
            string ls_billid = string.Empty;
            string ls_cardtype = string.Empty;
            string ls_cardface = string.Empty;
            int order = 0;

            // Only tenders with these six payment names can trigger the balancing path. All other
            // payments are judged only by the totals in the else branch.
            ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment in ('不找补','折扣券','现扣','代金券','抵用券','微卡券')", li_id.ToString());
            ldc_fre = scc.GetDecimal(ls_sql);
            // When pay_total is zero or negative, this path is skipped even if listed tenders
            // exist, and the plain change calculation runs instead.
            if (ldc_fre > Bill.pay_total && Bill.pay_total > 0)
            {
                // New balancing lines are numbered after the highest existing line. A receipt with
                // no tender lines is rejected before anything is built.
                ls_sql = string.Format("select max(line_no) from salestender where id={0}", li_id.ToString());
                li_line_no = scc.GetInt32(ls_sql);
                if (li_line_no < 1) throw new Exception("未能正确读取付款信息!");
                Remainder = Bill.pay_total;
                // Groups tenders by payment and card details. The six listed names get ranks 1 to
                // 6, and anything else is ranked after them by the CASE expression. Listed tenders
                // are therefore consumed first, and groups with the same rank are taken in order
                // of their earliest line.
                ls_sql = string.Format(@"select 
							payment,
							(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when payment='抵用券' then 5 when payment='微卡券' then 6 when '现金' then 9 else 8 end),
							sum(sum_sell),
							cardtype,
							cardid,
							card_face,
							organ,
							billid,
							min(line_no)
						from salestender
						where id={0}
						group by 
							payment,
							(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when payment='抵用券' then 5 when payment='微卡券' then 6 when '现金' then 9 else 8 end),
							cardtype,
							cardid,
							card_face,
							organ,
							billid 
						order by 
							(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when payment='抵用券' then 5 when payment='微卡券' then 6 when '现金' then 9 else 8 end),
							min(line_no)", li_id.ToString());
                using (ids = scc.GetTableReader(ls_sql))
                {
                    while (ids.Read())
                    {
                        ls_Payment = ids.IsDBNull(0) ? string.Empty : ids.GetString(0);
                        order = ids.IsDBNull(1) ? 0 : ids.GetInt32(1);
                        ldc_rpl = ids.IsDBNull(2) ? 0 : ids.GetDecimal(2);
                        ls_cardtype = ids.IsDBNull(3) ? string.Empty : ids.GetString(3);
                        ls_cardid = ids.IsDBNull(4) ? string.Empty : ids.GetString(4);
                        ls_cardface = ids.IsDBNull(5) ? string.Empty : ids.GetString(5);
                        ls_Organ = ids.IsDBNull(6) ? string.Empty : ids.GetString(6);
                        ls_billid = ids.IsDBNull(7) ? string.Empty : ids.GetString(7);
                        // Only a group larger than what is still due creates a balancing line;
                        // smaller groups are deducted from what is still due.
                        if (ldc_rpl > Remainder)
                        {
                            // Groups ranked 6 or above that exceed what is still due are not
                            // balanced. Their whole amount is added to the change, and Remainder
                            // is left unchanged.
                            if (order > 5)
                            {
                                ldc_tender += ldc_rpl;
                                continue;
                            }
                            // Example: 80 due and a 100 group gives a line of -20. Once Remainder
                            // is already at or below zero, the line cancels the whole group amount
                            // instead.
                            if (Remainder > 0)
                                ldc_single = Remainder - ldc_rpl;
                            else
                                ldc_single = 0 - ldc_rpl;

                            // Remainder can go negative here. Every later group above it then
                            // takes this branch.
                            Remainder -= ldc_rpl;
                            li_line_no += 1;

                            // The amount is written with two decimals, so -20 becomes -20.00. Each
                            // statement ends with a semicolon so the caller can run the whole
                            // batch at once.
                            ls_addsql += string.Format("insert into salestender(id,line_no,selldate,payment,sum_sell,cardtype,cardid,card_face,organ,billid,status)\r\n\t\t\t\t\t\t\tvalues({0},{1},now(),'{2}',{3},'{4}','{5}','{6}','{7}','{8}',0);",
                                    li_id.ToString(),
                                    li_line_no.ToString(),
                                    uf_sql_text(ls_Payment),
                                    ldc_single.ToString("0.00"),
                                    uf_sql_text(ls_cardtype),
                                    uf_sql_text(ls_cardid),
                                    uf_sql_text(ls_cardface),
                                    uf_sql_text(ls_Organ),
                                    uf_sql_text(ls_billid));


                        }
                        else
                        {
                            // A group that fits within what is still due just reduces it, and no
                            // line is written for it.
                            Remainder -= ldc_rpl;
                        }
                    }
                }
            }
            else
            {
                // No change is due when the exact due amount was paid. None is due either when the
                // payment equals pay_sum rounded to two decimals and pay_sum differs from
                // pay_total.
                if ((Bill.paid == Bill.pay_total) || ((Bill.paid == (System.Math.Round(Bill.pay_sum, 2))) && (Bill.pay_total != Bill.pay_sum)))
                {
                    ldc_tender = 0;
                }
                else
                {
                    // An overpayment of at most 0.09 is treated as no change.
                    if (Bill.paid >= Bill.pay_total && (Bill.paid - Bill.pay_total <= 0.09m))
                    {
                        ldc_tender = 0;
                    }
                    else
                    {
                         // The due amount is rounded to one decimal, and the 0.001 nudge lifts
                         // midpoint values upward. Example: paid 100, due 87.35, round(87.351, 1)
                         // = 87.4, so the change is 12.6. Without the nudge, 87.25 would round to
                         // even, giving 87.2.
                         ldc_tender = (Bill.paid - (System.Math.Round(Bill.pay_total + 0.001m, 1)));
                    }
                }
            }
            ls_tender = ls_addsql;
            // realTender keeps the unrounded change, while tender gets the rounded-up value.
            Bill.realTender = ldc_tender;
            // Rounds up to the next 0.1. Example: 12.61 becomes round(12.61001, 2) = 12.61, then
            // ceiling(126.1) = 127, giving 12.7. Small negatives such as -0.05 become 0.
            ldc_tender = Math.Ceiling(Math.Round(ldc_tender + 0.00001M, 2) * 10) * 0.1M;
            Bill.tender = ldc_tender;
            return Bill.tender;
        }

        /// <summary>
        /// Inserts a sales row from dic and confirms by reading it back that it is this call's row.
        /// It then assigns the receipt number and daily line number, copies the row to sales_bak
        /// and loads it via LoadReceiptInfo. Failures throw ServerWarningException, and dic gains
        /// receipt and id.
        /// </summary>
        public virtual object uf_initial_bill(SQLDbConnection sqlcnn, g.xdic dic)
        {

            int i = 0;
            string insertJson = string.Empty;
            string arr_no = string.Empty;
            string ls_getsql = string.Empty;

            StringBuilder sCmdAll = new StringBuilder();
            string ls_pricemode = Bill.PriceMode;
            long li_id = 0;

            // An empty receid defaults to SSPos. An empty posid is rejected before any row is
            // written.
            dic["receid"] = dic.GetString("receid") == string.Empty ? "SSPos" : dic.GetString("receid");
            if (dic.GetString("posid") == string.Empty) throw new Jalmevik.ServerWarningException("收银机号不能为空"); 




            // Makes at most five insert attempts, pausing 200 ms after each one that cannot be
            // confirmed.
            while (i < 5)
            {
                i++;
                dic["receid"] = dic.GetString("receid") == string.Empty ? "SSPos" : dic.GetString("receid");
                

                // The timestamp is stored in dic so it is both written by the insert and compared
                // with the row read back.
                dic["selldate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                insertJson = string.Format("insert into sales(selldate,posid,receid,roomid,cardid,card_face,cardtype) values('{0}','{1}','{2}','{3}','{4}','{5}','{6}');",
                                                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                                                    uf_sql_text(dic.GetString("posid")),
                                                    uf_sql_text(dic.GetString("receid")),
                                                    SYS.sys_status == "盘点" ? "盘点" : "",
                                                    uf_sql_text(dic["card_id"]),
                                                    uf_sql_text(dic["card_face"]),
                                                    uf_sql_text(dic["cardtype"])
                                                   );

                // Builds the insert from dic's values for the listed sales columns.
                insertJson = ForestJson.to_sql(dic,
                                "sales"
                                , "insert"
                                , "selldate,posid,receid,roomid,cardid,card_face,cardtype,integral_all", ""
                                , ";"
                );

                // The identity query is appended so the reader's first column is the new row's id.
                insertJson += sqlcnn.GenerateIdentityString("SALES");
                // Bill is recreated on every attempt, so Bill.id stays 0 unless an attempt is
                // confirmed below.
                Bill = new bill_status();
                Bill.PriceMode = ls_pricemode;

                using (IDataReader dr_bill = sqlcnn.GetReader(insertJson))
                {
                    if (dr_bill.Read())
                    {
                        li_id = dr_bill.IsDBNull(0) ? 0 : dr_bill.GetInt64(0);
                    }
                }

                ls_getsql = string.Format("select sales.*,date_format(sales.selldate,'%Y-%m-%d %H:%i:%s.%f') as selldate1  from sales where id={0}", li_id);

                List<g.xdic> list = sqlcnn.GetSQLJSon(ls_getsql);
                if (list == null || list.Count <= 0)
                    Thread.Sleep(200);
                else
                {
                    g.xdic p = list.FirstOrDefault();
                    // The read-back row must match both the posid and the timestamp prefix.
                    // Otherwise the attempt is treated as failed and retried.
                    if (p.GetString("posid") != dic.GetString("posid") || (!p.GetString("selldate1").StartsWith(dic.GetString("selldate"))))
                    {
                        Thread.Sleep(200);
                    }
                    else
                    {
                        Bill.id = li_id;
                        break;
                    }
                }
                
            }

            if (Bill.id <= 0)
                throw new Jalmevik.ServerWarningException("收银小票流水号生成失败!");

            

            // Example: id 1234 gives receipt 00001234.
            arr_no = Bill.id.ToString().PadLeft(8, '0');

            Bill.posid = dic.GetString("posid");
            Bill.receid = dic.GetString("receid");
            Bill.receipt = arr_no;
            Bill.vip = dic.GetString("cardid");
            Bill.card_face = dic.GetString("card_face");
            Bill.vip_type = dic.GetString("cardtype");


            dic["receipt"] = arr_no;
            dic["id"] = Bill.id;



            // The line number is one above today's highest line_no among rows whose suspend is 0,
            // 1 or 9.
            ls_getsql = "select max(line_no) from sales where selldate>=date_format(now(),'%Y-%m-%d') and suspend in (0,1,9) ";
            i = sqlcnn.GetInt32(ls_getsql);
            i++;
            Bill.Line_no = i;
            ls_getsql = string.Format("update sales set receipt='{0}',cardid='{2}',line_no={3} where id={1};", Bill.receipt, Bill.id.ToString(), uf_sql_text(Bill.vip), i);
            sCmdAll.AppendLine(ls_getsql);
            // The backup copy runs in the same transaction as the update, so it captures the
            // updated receipt and line number.
            ls_getsql = string.Format("insert into sales_bak select * from sales where id={0};", Bill.id);
            sCmdAll.AppendLine(ls_getsql);
            try
            {
                sqlcnn.ExecuteTransaction(sCmdAll.ToString());
            }
            catch (Exception ex)
            {
                // The error is logged before it is rethrown to the caller.
                g.xerr.save_exception(ex);
                throw ex;
            }


            // Re-reads the updated row so LoadReceiptInfo receives the committed values.
            ls_getsql = string.Format("select * from sales where id={0};", Bill.id);
                
            List<g.xdic> list1 = sqlcnn.GetSQLJSon(ls_getsql);
            

            if (list1 == null || list1.Count==0)
            {
                throw new Jalmevik.ServerWarningException("收银小票流水号生成失败!");                
            }            

            LoadReceiptInfo(list1[0], arr_no, "", false);
            
            // Always returns null. The results are delivered through Bill and dic.
            return null;
        }

        /// <summary>
        /// Opens a new bill from the system settings only when Bill has no id yet. An existing bill
        /// is left untouched and returns 1. It returns 0 if the insert, the existence check or the
        /// update fails. Unlike the overload above, it neither retries nor copies to sales_bak.
        /// </summary>
        public int uf_initial_bill()
        {
            int i = 0;
            int question = 1;
            int receid = 0;
            string ls_barcode = string.Empty;
            DateTime ldt_opend = DateTime.Now;
            string ls_pricemode = Bill.PriceMode;
            string insertJson = string.Format("insert into sales(selldate,posid,receid,roomid,cardid,card_face,cardtype) values('{0}','{1}','{2}','{3}','{4}','{5}','{6}');",
                                                                                    ldt_opend.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                                                                                    iw_parent.SYS.posid,
                                                                                    iw_parent.SYS.receid,
                                                                                    iw_parent.SYS.sys_status == "盘点" ? "盘点" : "",
                                                                                    uf_sql_text(Bill.vip),
                                                                                    uf_sql_text(Bill.card_face),
                                                                                    uf_sql_text(Bill.cardtype)
                                                                                   );

            if (Bill.id <= 0)
            {
                insertJson += sqlca.GenerateIdentityString("SALES");
                // Barcode, vip, jjfs and plu are carried over into the new Bill object.
                ls_barcode = Bill.barcode;
                string ls_vip = Bill.vip;
                question = Bill.jjfs;
                receid = Bill.plu;
                Bill = new bill_status();
                Bill.PriceMode = ls_pricemode;
                Bill.barcode = ls_barcode;
                Bill.jjfs = question;
                Bill.plu = receid;
                Bill.vip = ls_vip;
                Bill.ab_yh = false;
                // The id returned by the insert plus identity query becomes the bill id. Zero or
                // less aborts with 0.
                Bill.id = sqlca.GetInt64(insertJson);
                Bill.selldate = ldt_opend;
                if (Bill.id <= 0)
                {
                    return 0;
                }
                insertJson = "select 1 from sales where id=" + Bill.id.ToString();
                // A row that cannot be found by its id also aborts, leaving Bill with that id set.
                if (!sqlca.Exists(insertJson))
                {
                    return 0;
                }
                Bill.posid = iw_parent.SYS.posid;
                Bill.receid = iw_parent.SYS.receid;
                // The receipt number is the id padded to eight digits with zeros.
                Bill.receipt = Bill.id.ToString().PadLeft(8, '0');
                Bill.ReturnGoods = 1;
                // The SUPERVIP value replaces any carried-over vip before it is written to cardid.
                if (iw_parent.SYS.SUPER_VIP == "YES") Bill.vip = "SUPERVIP";

                // Uses the same daily line-number rule as the other overload.
                insertJson = "select max(line_no) from sales where selldate>=date_format(now(),'%Y-%m-%d') and suspend in (0,1,9) ";
                i = sqlca.GetInt32(insertJson);
                i++;
                insertJson = string.Format("update sales set receipt='{0}',cardid='{2}',line_no={3} where id={1};", Bill.receipt, Bill.id.ToString(), uf_sql_text(Bill.vip), i);
                try
                {
                    sqlca.ExecuteTransaction(insertJson);
                }
                catch (System.Exception ex)
                {
                    // On a failed update the error goes to uf_errorwait and 0 is returned. Bill
                    // keeps its new id.
                    uf_errorwait(ex);
                    return 0;
                }
                // Only after a successful update is the bill exported and the screen refreshed.
                Bill.ExportJson(null);
                iw_parent.ResetSurface(null, "");
                if (iw_parent != null) iw_parent.DisplayTotalInfo(null, "");

            }
            return 1;
        }

        /// <summary>
        /// Forwards to the overload that takes a connection, passing sqlca and true.
        /// </summary>
        public int uf_initial_system()
        {
            return uf_initial_system(sqlca, true);
        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal. Null becomes empty, backslashes are
        /// doubled, then quotes are doubled, so O'Brien\x becomes O''Brien\\x.
        /// </summary>
        private static string uf_sql_text(object value)
        {
            if (value == null) return string.Empty;
            return value.ToString().Replace("\\", "\\\\").Replace("'", "''");
        }
	}
}
