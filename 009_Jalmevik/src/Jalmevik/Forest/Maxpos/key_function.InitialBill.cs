/*
 * Opens, numbers and tears down sales bills, works out change owed on a bill's tenders, and loads
 * terminal configuration into the shared SYS settings object. Both uf_initial_bill overloads
 * replace the shared Bill with a fresh bill_status, keeping only a few carried-over fields. They
 * insert a sales row, take its identity as the bill id and derive the receipt number and the day's
 * line number from it. uf_get_tender reads the salestender rows of that id and writes its result
 * into Bill.tender. uf_initial_system merges settings into SYS.posetup and then derives printer,
 * drawer, display, rounding and key-map fields from them in order.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Threading;
using System.Data;
using g;
using Jalmevik;
using Jalmevik.Forest.Maxpos.AsyncTask;
using Jalmevik.Forest.Maxpos.PosPayment;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// Doubles backslashes and single quotes so a value can be embedded inside a quoted SQL
		/// literal; for example O'Neil becomes O''Neil.
		/// </summary>
		private static string uf_sql_text(object as_value)
		{
			return Convert.ToString(as_value).Replace("\\", "\\\\").Replace("'", "''");
		}
		/// <summary>
		/// Returns a fixed label for status codes 0 through 4 and the fallback label for any other
		/// value, including negatives.
		/// </summary>
		public string uf_get_staname(int li_status)
		{
			string ls_text = "未知系统状态!";
			switch (li_status)
			{
				case 0://初始
					ls_text = "初始";
					break;
				case 1:
					ls_text = "销售";
					break;
				case 2:
					ls_text = "折扣";
					break;
				case 3:
					ls_text = "折让";
					break;
				case 4:
					ls_text = "付款";
					break;
			}
			return ls_text;
		}
		/// <summary>
		/// Returns the change due on bill li_id and stores it in Bill.tender. When non-change
		/// tenders exceed the amount due, it also builds insert statements that add negative tender
		/// rows offsetting the excess. Those statements are handed back through ls_tender and are
		/// not executed here.
		/// </summary>
		public decimal uf_get_tender(long li_id, ref string ls_tender)
		{
			decimal ldc_change = 0;
			decimal ldc_sum_sell = 0;
			string ls_sql = string.Empty;

			decimal ldc_pay = 0;
			string ls_pay = string.Empty;
			string ls_tender_id = string.Empty;
			decimal ldc_tender = 0;

			IDataReader ids_sql = null;
			int li_line_no = 0;
			string ls_cardtype = string.Empty, ls_cardid = string.Empty, ls_card_face = string.Empty, ls_organ = string.Empty;
			string ls_billid = string.Empty;
			int li_pay_type = 0;
			// Only the five listed payment kinds take part in this overpayment test; every other
			// payment kind is left out of the sum.
			ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment in ('不找补','折扣券','现扣','代金券','抵用券')", li_id.ToString());
			ldc_sum_sell = sqlca.GetDecimal(ls_sql);
			// Taken only when those tenders alone exceed a positive pay_total. A zero or negative
			// total always falls through to the plain change calculation below.
			if (ldc_sum_sell > Bill.pay_total && Bill.pay_total > 0)
			{
				// New offsetting rows are numbered after the highest existing line number. A bill
				// with no tender lines is rejected here rather than getting rows numbered from 1.
				ls_sql = string.Format("select max(line_no) from salestender where id={0}", li_id.ToString());
				li_line_no = sqlca.GetInt32(ls_sql);
				if (li_line_no < 1) throw new Exception("未能正确读取付款信息!");
				ldc_pay = Bill.pay_total;
				// Groups tenders by payment and card fields and orders them with the five listed
				// kinds first, ranked 1 to 5, and other payments after them. The loop therefore
				// uses up the amount due with non-change tenders before it reaches any other
				// tender.
				ls_sql = string.Format(@"select 
							payment,
							(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when payment='抵用券' then 5 when '现金' then 9 else 8 end),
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
							(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when payment='抵用券' then 5 when '现金' then 9 else 8 end),
							cardtype,
							cardid,
							card_face,
							organ,
							billid 
						order by 
							(case when payment='不找补' then 1 when payment='折扣券' then 2 when payment='现扣' then 3 when payment='代金券' then 4 when payment='抵用券' then 5 when '现金' then 9 else 8 end),
							min(line_no)", li_id.ToString());
				ids_sql = sqlca.GetTableReader(ls_sql);
				while (ids_sql.Read())
				{
					ls_pay = ids_sql.IsDBNull(0) ? string.Empty : ids_sql.GetString(0);
					li_pay_type = ids_sql.IsDBNull(1) ? 0 : ids_sql.GetInt32(1);
					ldc_sum_sell = ids_sql.IsDBNull(2) ? 0 : ids_sql.GetDecimal(2);
					ls_cardtype = ids_sql.IsDBNull(3) ? string.Empty : ids_sql.GetString(3);
					ls_cardid = ids_sql.IsDBNull(4) ? string.Empty : ids_sql.GetString(4);
					ls_card_face = ids_sql.IsDBNull(5) ? string.Empty : ids_sql.GetString(5);
					ls_organ = ids_sql.IsDBNull(6) ? string.Empty : ids_sql.GetString(6);
					ls_billid = ids_sql.IsDBNull(7) ? string.Empty : ids_sql.GetString(7);
					// ldc_pay is the part of pay_total not yet covered. A group that fits inside
					// it is just subtracted. A group that overshoots it is either offset (kinds 1
					// to 5) or counted as change (other kinds).
					if (ldc_sum_sell > ldc_pay)
					{
						if (li_pay_type <= 5)
						{
							// Worked example: pay_total 50, groups 不找补 30 then 折扣券 40. The first
							// leaves ldc_pay at 20. The second gives ldc_tender = 20 - 40 = -20
							// and an inserted row of -20.00. Once ldc_pay is zero or below, each
							// later group of these kinds is reversed in full.
							if (ldc_pay > 0) ldc_tender = ldc_pay - ldc_sum_sell; else ldc_tender = 0 - ldc_sum_sell;
							ldc_pay = ldc_pay - ldc_sum_sell;
							li_line_no++;
							ls_tender_id += string.Format(@"insert into salestender(id,line_no,selldate,payment,sum_sell,cardtype,cardid,card_face,organ,billid,status)
							values({0},{1},now(),'{2}',{3},'{4}','{5}','{6}','{7}','{8}',0);",
								li_id.ToString(), li_line_no.ToString(), uf_sql_text(ls_pay), ldc_tender.ToString("0.00"), uf_sql_text(ls_cardtype), uf_sql_text(ls_cardid), uf_sql_text(ls_card_face), uf_sql_text(ls_organ), uf_sql_text(ls_billid));
						}
						else
						{
							// When this branch runs, the listed kinds already exceed pay_total, so
							// ldc_pay is negative by the time other payments are read. Every
							// positive group of them is therefore added whole to the change.
							ldc_change = ldc_change + ldc_sum_sell;
						}
					}
					else if (li_pay_type <= 5)
					{
						ldc_pay = ldc_pay - ldc_sum_sell;
					}
				}
				ids_sql.Close();
			}
			else
			{
				// No change is given when paid matches the total exactly. The same holds when paid
				// matches pay_sum rounded to two places while pay_total differs from pay_sum.
				if (Bill.paid == Bill.pay_total || (Bill.paid == Math.Round(Bill.pay_sum, 2) && Bill.pay_total != Bill.pay_sum))
				{
					ldc_change = 0;
				}
				else if (Bill.paid >= Bill.pay_total && (Bill.paid - Bill.pay_total) <= 0.009m)
				{
					// An overpayment of at most 0.009 is treated as exact payment.
					ldc_change = 0;
				}
				else
				{
					// The total is rounded to one decimal place after adding 0.001, which pushes
					// exact halves upward. For example 87.25 becomes 87.251 and rounds to 87.3, so
					// paying 100 gives 12.70. Underpayment yields a negative result.
					ldc_change = Bill.paid - Math.Round(Bill.pay_total + 0.001m, 1);
				}
			}
			// ls_tender is always overwritten; it is empty unless offsetting rows were built.
			ls_tender = ls_tender_id;
			Bill.tender = ldc_change;
			return ldc_change;
		}
		/// <summary>
		/// Server-side bill creation driven by the request dictionary. Failures are raised as
		/// ServerWarningException, and the dictionary is filled with the new receipt and id for the
		/// caller.
		/// </summary>
		public virtual object uf_initial_bill(SQLDbConnection sqlcnn, xdic dic)
		{
			int li_line_no = 0;
			string ls_sql = string.Empty;
			string ls_insert = string.Empty;
			string ls_receipt = string.Empty;
			StringBuilder sb = new StringBuilder();
			string ls_PriceMode = Bill.PriceMode;
			// A missing receid defaults to SSPos, while a missing posid aborts before anything is
			// written.
			dic["receid"] = dic.GetString("receid") == string.Empty ? "SSPos" : dic.GetString("receid");
			if (dic.GetString("posid") == string.Empty) throw new ServerWarningException("收银机号不能为空");
			dic["selldate"] = DateTime.Now;
			ls_insert = string.Format(@"insert into sales(selldate,posid,receid,roomid,cardid,card_face,cardtype) values('{0}','{1}','{2}','{3}','{4}','{5}','{6}');",
				DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), dic.GetString("posid"), dic.GetString("receid"), SYS.sys_status == "盘点" ? "盘点" : "",
				dic["card_id"], dic["card_face"], dic["cardtype"]);
			// The statement actually executed is generated from the dictionary's listed columns,
			// with the identity query appended so the reader returns the new id.
			ls_insert = ForestJson.to_sql(dic, "sales", "insert", "selldate,posid,receid,roomid,cardid,card_face,cardtype,integral_all");
			ls_insert += sqlcnn.GenerateIdentityString("SALES");
			// Bill is replaced before the id is known; only PriceMode survives from the previous
			// bill.
			Bill = new bill_status();
			Bill.PriceMode = ls_PriceMode;
			using (IDataReader ids_temp = sqlcnn.GetReader(ls_insert))
			{
				if (ids_temp.Read())
				{
					Bill.id = ids_temp.IsDBNull(0) ? 0 : ids_temp.GetInt64(0);
				}
			}
			if (!(Bill.id > 0)) throw new ServerWarningException("收银小票流水号生成失败!");
			// Receipt numbers are the id padded to eight digits, so id 1234 gives 00001234.
			ls_receipt = Bill.id.ToString().PadLeft(8, '0');
			Bill.posid = dic.GetString("posid");
			Bill.receid = dic.GetString("receid");
			Bill.receipt = ls_receipt;
			Bill.vip = dic.GetString("cardid");
			Bill.card_face = dic.GetString("card_face");
			Bill.vip_type = dic.GetString("cardtype");
			dic["receipt"] = ls_receipt;
			dic["id"] = Bill.id;
			// The line number is one past the highest line_no among today's sales rows whose
			// suspend is 0, 1 or 9.
			ls_insert = "select max(line_no) from sales where selldate>=date_format(now(),'%Y-%m-%d') and suspend in (0,1,9) ";
			li_line_no = sqlcnn.GetInt32(ls_insert);
			li_line_no++;
			Bill.Line_no = li_line_no;
			// The same delete text is added twice, once for the _bak tables and once with _bak
			// stripped. This clears any item and tender rows of both kinds already stored under
			// this id.
			ls_insert = string.Format(@"delete from salesitems_bak where id={0};delete from salestender_bak where id={0};", Bill.id);
			sb.AppendLine(ls_insert);
			ls_insert = ls_insert.Replace("_bak", "");
			sb.AppendLine(ls_insert);
			// The update runs before the copy into sales_bak, so the backup row already holds the
			// receipt, cardid and line number.
			ls_insert = string.Format(@"update sales set receipt='{0}',cardid='{2}',line_no={3} where id={1};", Bill.receipt, Bill.id.ToString(), uf_sql_text(Bill.vip), li_line_no);
			sb.AppendLine(ls_insert);
			ls_insert = string.Format(@"insert into sales_bak select * from sales where id={0};", Bill.id);
			sb.AppendLine(ls_insert);
			sqlcnn.ExecuteTransaction(sb.ToString());
			ls_insert = string.Format(@"select * from sales where id={0};", Bill.id);
			// The row is read back after the transaction so LoadReceiptInfo works from stored
			// values rather than from the dictionary.
			var rows = sqlcnn.GetSQLJSon(ls_insert);
			if (rows == null || rows.Count == 0) throw new ServerWarningException("收银小票流水号生成失败!");
			LoadReceiptInfo(rows[0], ls_receipt, "", false);
			return null;
		}
		/// <summary>
		/// Starts a new bill at the terminal only when Bill has no positive id; otherwise it
		/// returns 1 with nothing changed. Other failures return 0, and uf_errorwait reports a
		/// failed update.
		/// </summary>
		public int uf_initial_bill()
		{
			int li_line_no = 0;
			int li_pgrade = 1;
			int li_ttype = 0;
			string ls_barcode = "";
			System.DateTime ld_selldate = DateTime.Now;

			string ls_insert = string.Empty;
			string ls_PriceMode = Bill.PriceMode;
			// This text is formatted before Bill is replaced, so its card columns come from the
			// bill being left. cardid is then overwritten by the update further down.
			ls_insert = string.Format(@"insert into sales(selldate,posid,receid,roomid,cardid,card_face,cardtype) values('{0}','{1}','{2}','{3}','{4}','{5}','{6}');",
				ld_selldate.ToString("yyyy-MM-dd HH:mm:ss.fff"), iw_parent.SYS.posid, iw_parent.SYS.receid, iw_parent.SYS.sys_status == "盘点" ? "盘点" : "", uf_sql_text(Bill.vip), uf_sql_text(Bill.card_face), uf_sql_text(Bill.cardtype));
			if (!(Bill.id > 0))
			{
				ls_insert += sqlca.GenerateIdentityString("SALES");
				// barcode, jjfs and plu are saved here and copied onto the new bill_status along
				// with PriceMode.
				ls_barcode = Bill.barcode;
				li_pgrade = Bill.jjfs;
				li_ttype = Bill.plu;
				Bill = new bill_status();
				Bill.PriceMode = ls_PriceMode;
				Bill.barcode = ls_barcode;
				Bill.jjfs = li_pgrade;
				Bill.plu = li_ttype;
				Bill.ab_yh = false;
				Bill.id = sqlca.GetInt64(ls_insert);
				Bill.selldate = ld_selldate;
				if (!(Bill.id > 0)) return 0;
				ls_insert = "select 1 from sales where id=" + Bill.id;
				// The new id must also be found in sales before the bill is set up further.
				if (!sqlca.Exists(ls_insert)) return 0;
				Bill.posid = iw_parent.SYS.posid;
				Bill.receid = iw_parent.SYS.receid;
				Bill.receipt = Bill.id.ToString().PadLeft(8, '0');
				Bill.ReturnGoods = 1;
				// With SUPER_VIP set to YES, every new bill is written with the SUPERVIP card id.
				if (iw_parent.SYS.SUPER_VIP=="YES")
					Bill.vip = "SUPERVIP";
				ls_insert = "select max(line_no) from sales where selldate>=date_format(now(),'%Y-%m-%d') and suspend in (0,1,9) ";
				li_line_no = sqlca.GetInt32(ls_insert);
				li_line_no++;
				ls_insert = string.Format(@"update sales set receipt='{0}',cardid='{2}',line_no={3} where id={1};", Bill.receipt, Bill.id, uf_sql_text(Bill.vip),li_line_no);
				try
				{
					sqlca.ExecuteTransaction(ls_insert);
				}
				catch (Exception e)
				{
					uf_errorwait(e.Message);
					return 0;
				}
				// Runs only after the update commits: the bill is exported and the screen and
				// totals are refreshed for the empty bill.
				Bill.ExportJson(null);
				iw_parent.ResetSurface(null, "");
				iw_parent?.DisplayTotalInfo(null, "");
			}
			return 1;
		}
		public int uf_initial_system()
		{
			return uf_initial_system(sqlca, true);
		}
		/// <summary>
		/// Reloads all terminal settings into SYS and always returns 1. A null connection is
		/// replaced by an opened clone of sqlca, and any failure to open it is swallowed.
		/// </summary>
		public int uf_initial_system(SQLDbConnection sqlcnn, bool ab_show=true)
		{
			string ls_ini = string.Empty;
			string ls_name = string.Empty;
			string ls_sql = string.Empty;
			IDataReader ids_posetup = null;
			string ls_item = string.Empty;
			string ls_posid = string.Empty;
			int li_num=0;

			try{ if(sqlcnn==null)
            {
            	sqlcnn = ((SQLDbConnection)sqlca.Clone());
            	sqlcnn.Open();
            }}catch{}
			// The terminal id is the newest poslist entry for this company and server, falling
			// back to SYS.posid when none is found.
			ls_sql = string.Format(@"select posid from poslist where corpid='{0}' and serverid='{1}' order by moditime desc", SYS.corpid, SYS.Organ);
			ls_posid = sqlcnn.get_string(ls_sql);
			if (ls_posid == string.Empty)
				ls_posid = SYS.posid;
			ls_sql = string.Format(
				@"delete from posetup where posid<>'{1}';
					delete from code_list where corpid<>'{0}';
					delete from pos_config where corpid<>'{0}' or (organ<>'{2}' and organ<>'ALL');
					delete from pop_info where corpid<>'{0}' or (organ<>'{2}' and bill_type<>'收银机商品设置');
					delete from keymap where posid<>'{1}' and posid<>'通用模板';
					delete from vip_integral_set where organ<>'{2}' and organ<>'ALL';
					delete from sys_token where corpid<>'{0}' or organ<>'{2}';
					delete from system_config where corpid<>'{0}';
					update receiver_pur inner join receiver inner join receiver_pur receiver_group
							on receiver_pur.code=receiver.code and receiver.pur_order=receiver_group.code
						set receiver_pur.pur_grade=receiver_group.pur_grade
						where length(receiver_pur.pur_grade)<5;", SYS.corpid, ls_posid, SYS.Organ);
			// Renames two legacy printer driver values and appends an E code to pur_grade lists
			// containing a related code. The not-like guards keep repeated runs from adding it
			// twice, for example ,25, becomes ,25,,E4, only once. Errors are logged and startup
			// continues.
			ls_sql = @"update posetup set value='通用打印机驱动' where value='DIRECT';
update posetup set value='WINDOWS驱动' where value='WINDOWS';
update receiver_pur set pur_grade=concat(pur_grade,',E4,') where pur_grade like '%,25,%' and pur_grade not like '%,E4,%';
update receiver_pur set pur_grade=concat(pur_grade,',E6,') where pur_grade like '%,95,%' and pur_grade not like '%,E6,%';
update receiver_pur set pur_grade=concat(pur_grade,',E7,') where pur_grade like '%,94,%' and pur_grade not like '%,E7,%';
update receiver_pur set pur_grade=concat(pur_grade,',E9,') where pur_grade like '%,81,%' and pur_grade not like '%,E9,%';
";
			try
			{
				sqlcnn.Execute(ls_sql);
			}
			catch (Exception e)
			{
				xerr.save_exception(e);
			}
			ls_sql = string.Format(@"select name from sys_organ where corpid='{0}' and code='{1}'", SYS.corpid, SYS.Organ);
			ls_name = sqlcnn.GetString(ls_sql);
			SYS.posetup["ShopName"] = ls_name;
			// Settings come in layers: organ-specific pos_config, then ALL-organ entries not
			// overridden for the organ, then posetup rows for the terminal whose items pos_config
			// does not define.
			ls_sql = string.Format(
			   @"select '{2}' as posid,code as item,message as value from pos_config where corpid='{0}' and organ='{1}' and state='正常'
			union all
			select '{2}' as posid,code as item,message as value from pos_config where corpid='{0}' and organ='ALL' and state='正常' and code not in (select code from pos_config p1 where p1.corpid='{0}' and p1.organ='{1}')
			union all
			select posid,item,value from posetup where posid='{2}' and item not in (select code from pos_config where corpid='{0}' and (organ='{1}' or organ='ALL') and state='正常')",
				SYS.corpid, SYS.Organ, ls_posid);
			ls_name = "select 1 from information_schema.SCHEMATA where schema_name='puma'";
			// The extra puma.posetup rows are appended only when both that schema and the table
			// exist.
			if (sqlcnn.Exists(ls_name))
			{
				ls_name = "select 1 from information_schema.TABLES sysobjects where table_schema='puma' and table_name='posetup'";
				if (sqlcnn.Exists(ls_name))
				{
					ls_sql += string.Format(
					@"
union all
select posid,item,value from puma.posetup where posid='{0}' 
", SYS.posid);
				}
			}
			// Rows whose posid equals SYS.posid sort last. Because the loop assigns by key, they
			// overwrite same-named items read earlier.
			ls_sql += string.Format(
			   @"  order by (case when posid='{2}' then 1 else 0 end),item", SYS.corpid, SYS.Organ, SYS.posid);
			using (ids_posetup = sqlcnn.GetTableReader(ls_sql))
			{
				while (ids_posetup.Read())
				{
					ls_item = ids_posetup.IsDBNull(1) ? string.Empty : ids_posetup.GetString(1);
					// Rows with an empty item are skipped; a null value is stored as an empty
					// string.
					if (ls_item == string.Empty)
						continue;
					else
						SYS.posetup[ls_item] = ids_posetup.IsDBNull(2) ? string.Empty : ids_posetup.GetString(2);
				}
			};
			ls_sql = @"select * from system_config where code in ('wxid','AppSecrect')";
			try
			{
				var rows = sqlcnn.GetSQLJSon(ls_sql);
				foreach (var row in rows)
				{
					SYS.posetup[row.GetString("code")] = row.GetString("message");
				}
			}
			catch (Exception e)
			{
				xerr.save_exception(e);
			}

			SYS.template = SYS.posetup["receiptstyle"];
			// The receipt style is used only if its folder exists under PrnStyle; otherwise the
			// default folder is used.
			if (string.IsNullOrEmpty(SYS.template) || !Directory.Exists(App.ApplicationPath + "\\PrnStyle\\" + SYS.template + "\\"))
			{
				SYS.template = "小票格式";
			}
			else
			{
				SYS.template = SYS.posetup["receiptstyle"];
			}
			SYS.BillPrintStyle = App.ApplicationPath + "\\PrnStyle\\" + SYS.template + "\\" + "Normal.txt";
			SYS.name = sqlcnn.GetString("select name from receiver where code='{0}'",SYS.receid);

			// These settings fall back to older key names when unset, and the fallbacks must come
			// before the printer fields are derived from them.
			if (SYS.posetup["MAXPOS_PRNCHK"] == string.Empty)
				SYS.posetup["MAXPOS_PRNCHK"] = SYS.posetup["check_print"];

			if (SYS.posetup["report_printer"] == string.Empty)
				SYS.posetup["report_printer"] = SYS.posetup["repoprinter"];

			if (SYS.posetup["debit_printer"] == string.Empty)
				SYS.posetup["debit_printer"] = SYS.posetup["printer_debit"];

			if (SYS.posetup["printer_debit_enabled"] == string.Empty)
			{
				// Receipt printing is switched on by default unless its device is set to something
				// starting with NUL.
				if (SYS.posetup["printer_dev_debit"] == string.Empty || !SYS.posetup["printer_dev_debit"].ToUpper().StartsWith("NUL"))
					SYS.posetup["printer_debit_enabled"] = "YES";
			}

			if (SYS.posetup["BankPrinter"] == string.Empty) SYS.posetup["BankPrinter"] = SYS.posetup["printer_debit"];

			SYS.iKeyInput = (SYS.posetup["iKeyInput"] != string.Empty && SYS.posetup["iKeyInput"] != "NO");
			SYS.PrinterType = SYS.posetup["Printer_Mode"];
			SYS.PrinterDeviceType = SYS.posetup["printer_type"];
			SYS.PrinterPort = SYS.posetup["Printer_Dev"];
			SYS.PrinterName = SYS.posetup["PrinterName"];
			if (SYS.PrinterType == string.Empty)
				SYS.PrinterType = "通用打印机驱动";
			if (SYS.PrinterPort == string.Empty)
				SYS.PrinterPort = "LPT1";
			SYS.ReceiptPrinterType = SYS.posetup["printer_mode_debit"];
			SYS.ReceiptPrinterDeviceType = SYS.posetup["printer_type_debit"];
			SYS.ReceiptPrinterPort = SYS.posetup["printer_dev_debit"];
			SYS.ReceiptPrinterName = SYS.posetup["ReceiptPrinterName"];
			// Without a usable receipt printer port, or with it not enabled, receipts use the main
			// printer's type, name, device and port.
			if (SYS.ReceiptPrinterPort == string.Empty || SYS.ReceiptPrinterPort == "NULL" || SYS.ReceiptPrinterPort == "NUL" || SYS.posetup["printer_debit_enabled"] != "YES")
			{
				SYS.ReceiptPrinterType = SYS.PrinterType;
				SYS.ReceiptPrinterName = SYS.PrinterName;
				SYS.ReceiptPrinterDeviceType = SYS.PrinterDeviceType;
				SYS.ReceiptPrinterPort = SYS.PrinterPort;
			}
			SYS.DrawerName = SYS.posetup["printer_type"];
			// Values other than the three listed leave SYS.DrawerType as it was.
			switch (SYS.posetup["cashdrawer_type"])
			{
				case "printer":
					SYS.DrawerType = "票据打印机驱动";
					break;
				case "LineDisplay":
					SYS.DrawerType = "顾客显示屏驱动";
					break;
				case "mainboard":
					SYS.DrawerType = "主板驱动";
					break;
			}
			ls_ini = SYS.posetup["linedisplay_type"];
			if (ls_ini != string.Empty)
				SYS.LineDisplayType = ls_ini.ToUpper();
			ls_ini = SYS.posetup["linedisplay_dev"];
			if (ls_ini != string.Empty)
				SYS.LineDisplayPort = ls_ini.ToUpper();
			switch (SYS.posetup["debit_printer"].ToUpper())
			{
				case "DEBIT":
				case "凭证打印机":
					SYS.BankPrinter = "凭证打印机";
					break;
				default:
					SYS.BankPrinter = "收银打印机";
					break;
			}
			// Unlike debit_printer, an empty report_printer selects the voucher printer.
			switch (SYS.posetup["report_printer"].ToUpper())
			{
				case "DEBIT":
				case "凭证打印机":
				case "":
					SYS.ReportPrinter = "凭证打印机";
					break;
				case "POS":
				default:
					SYS.ReportPrinter = "收银打印机";
					break;
			}
			// This value is compared as stored, without upper-casing.
			switch (SYS.posetup["reprinter"])
			{
				case "DEBIT":
				case "凭证打印机":
					SYS.ReprintPrinter = "凭证打印机";
					break;
				case "CHOOSE":
				case "用户选择":
					SYS.ReprintPrinter = "用户选择";
					break;
				default:
					SYS.ReprintPrinter = "收银打印机";
					break;
			}
			ls_ini = SYS.posetup["sys_hjtm"].Trim();
			// Only YES, AMOU, JEAMOU and LONG are accepted as given. Empty means YES and any other
			// value becomes NO.
			if (ls_ini != "YES" && ls_ini != "AMOU" && ls_ini != "JEAMOU" && ls_ini != "LONG" && ls_ini != string.Empty)
				SYS.sys_hjtm = "NO";
			else
				SYS.sys_hjtm = ls_ini == string.Empty ? "YES" : ls_ini;

			SYS.hjtm_fs = SYS.posetup["price_barcode_plu"];
			SYS.hjtm_fs = SYS.hjtm_fs.ToUpper() == "NO" ? "商品编号" : "PLU";
			ls_ini = SYS.posetup["sys_hjtm6"];
			// The precision changes only for 0, 1 or 2; other values keep the current
			// SYS.hjtm_prec.
			if (ls_ini == "0" || ls_ini == "1" || ls_ini == "2")
				SYS.hjtm_prec = int.Parse(ls_ini);
			ls_ini = SYS.posetup["MempriceON"];
			SYS.MempriceON = ls_ini;
			SYS.BankType = SYS.posetup["creditcard_type"];
			SYS.PrintCredit = SYS.posetup["printcredit"];
			if (SYS.VNT_MESSAGE == string.Empty)
				SYS.VNT_MESSAGE = SYS.posetup["VNT_MESSAGE"];
			SYS.AUTOFX_FS = SYS.posetup["AUTOFX_FS"];
			SYS.SUPER_VIP = SYS.posetup["SUPERVIP"];
			SYS.SpecsVip = SYS.posetup["SpecsVip"];
			SYS.VIP_STORE = SYS.posetup["VIP_STORE"];
			// debit_cash_float set to YES also turns VIP_STORE on.
			if (SYS.VIP_STORE != "YES" && SYS.posetup["debit_cash_float"] == "YES")
				SYS.VIP_STORE = "YES";
			ls_ini = SYS.posetup["vip_store_limit"];
			if (ls_ini.IsNumber())
				SYS.MaxStroe = decimal.Parse(ls_ini);
			SYS.ScreenClear = SYS.posetup["ScreenClear"];
			SYS.EnableDebugMode = (SYS.posetup["EnableDebugMode"] == "YES");
			ls_sql = "select 1 from pop_info where enddate>=date_format(now(),'%Y-%m-%d') and bill_type='消费中奖赠送促销'";
			if (sqlcnn.Exists(ls_sql)) SYS.posetup["打印中奖信息"] = "YES";

			// Key-map rows with a positive keycode come first, then the plain WP code, then the
			// rest by code. The first row decides which weighing provider is used.
			ls_sql = "select * from keymap where code like 'wp%' order by (case when keycode>0 then 0 else 1 end),(case when code='WP' then 0 else 1 end),code";
			var keymaprows = sqlcnn.GetSQLJSon(ls_sql);

			ls_sql = "select * from code_list where class='WT' and state='正常' order by code";
			var weightrows = sqlcnn.GetSQLJSon(ls_sql);
			ls_ini = keymaprows?.FirstOrDefault()?.GetString("code").ToUpper() ;
			// WPn selects the n-th active WT code_list row, so WP3 gives index 2. Anything else,
			// including no row, gives index 0.
			switch (ls_ini)
			{
				case "WP1":
					li_num = 0;
					break;
				case "WP2":
					li_num = 1;
					break;
				case "WP3":
					li_num = 2;
					break;
				case "WP4":
					li_num = 3;
					break;
				case "WP5":
					li_num = 4;
					break;
				case "WP6":
					li_num = 5;
					break;
				default:
					li_num = 0;
					break;
			}
			SYS.sProvider = string.Empty;
			// The plain WP code leaves the provider empty, as does an index beyond the WT rows.
			if (ls_ini != "WP" && li_num < weightrows.Count)
			{
				SYS.sProvider = weightrows?.Skip(li_num).FirstOrDefault()?.GetString("option1_c");
			}
			ls_ini = SYS.posetup["debit_prn_limit"];
			if (ls_ini.IsNumber())
				SYS.DebitMinPrint = decimal.Parse(ls_ini);
			// These payment keys are read after the earlier system_config load and overwrite the
			// same posetup entries, AppSecrect included.
			ls_sql = string.Format("select * from system_config where code in ('Alipay','WeiXin','Ysf','Yzf','AppSecrect') and corpid='{0}'", SYS.corpid);
			var rows1 = sqlcnn.GetSQLJSon(ls_sql);
			foreach (var row in rows1)
			{
				SYS.posetup[row.GetString("code")] = row.GetString("message");
			}
			string app_secrect = SYS.posetup["AppSecrect"];
			ls_sql = string.Format("select parm from sys_token where corpid='{0}' and organ='{1}' and type='SYSTEM'", SYS.corpid, SYS.Organ);
			// The token table is read only with a non-empty AppSecrect, which is used as the
			// v3decrypt key. Any failure here is ignored and SYS.sys_token keeps its previous
			// value.
			if (app_secrect != string.Empty)
			{
				try
				{
					ls_name = sqlcnn.GetString(ls_sql);
					if (!string.IsNullOrEmpty(ls_name))
					{
						ls_name = xsec.v3decrypt(ls_name, app_secrect);
						lock (SYS.sys_token)
						{
							SYS.sys_token = xjson.to_object(ls_name) as object[];
							// Each 生活圈 entry gets OpenID from the AgentID of the entry whose type
							// adds 门店 and whose organ matches this one. Both kinds share the
							// prefix, so the search within the filtered rows finds it.
							var rows = SYS.sys_token.Where(row => (row as xdic).GetString("type").StartsWith("生活圈"));
							foreach (var row in rows)
							{
								string ls_type = (row as xdic).GetString("type");
								var row2 = rows.FirstOrDefault(row => (row as xdic).GetString("type") == ls_type + "门店" && (row as xdic).GetString("organ") == SYS.Organ) as xdic;
								if (row2 != null) (row as xdic)["OpenID"] = row2.GetString("AgentID");
							}
						}
					}
				}
				catch
				{
				}
			}
			// Wraps the list in commas, for example A,B becomes ,A,B,, so each entry has a comma
			// on both sides.
			SYS.posetup["sys_dzk"] = "," + SYS.posetup["sys_dzk"] + ",";
			switch (SYS.posetup["nfc_type"])
			{
				case "明华澳汉RF-EYE-U010":
				case "明华澳汉RF-EYE-U010-CY":
					break;
			}
			switch (SYS.posetup["creditcard_type2"])
			{
				case "新开普":
					SYS.CampusType = SYS.posetup["creditcard_type2"];
					break;
			}
			bill_status.corpid = SYS.corpid;
			SYS.RoundFS = SYS.posetup["price_bit_cutfs"];
			// A self-service terminal always shows two decimals with the 原始数据 rounding mode.
			// Otherwise only a setting of 2 changes DisplayDotNum.
			if (SYS.posetup["pType"] == "自助收银机")
            {
				bill_status.DisplayDotNum = 2;
				SYS.RoundFS = "原始数据" ;
            }
			else
			switch (SYS.posetup["DisplayDotNum"])
			{
				case "2":
					bill_status.DisplayDotNum = 2;
					break;
			}
			// This terminal's rows sort first, and only the first row per code is kept, so a
			// terminal-specific key replaces a shared one. The list is cleared first so reloading
			// does not duplicate entries.
			ls_sql = string.Format("select * from keymap order by (case when posid='{0}' then 0 else 1 end)", SYS.posid);
			var keyrows = sqlcnn.GetSQLJSon(ls_sql);
			SYS.__key_function.Clear();
			foreach (var rs in keyrows)
			{
				if (!SYS.__key_function.Exists(row => row.GetString("code") == rs.GetString("code")))
					SYS.__key_function.Add(rs);
			}
			// uf_salesitems_supply runs on a background thread so startup does not wait for it and
			// the thread does not keep the process alive. Its exceptions are logged.
			Thread th = new Thread(new ThreadStart(()=>
			{
				try
				{
					uf_salesitems_supply(null, zgcard, null);
				}
				catch(Exception e1)
				{
					xerr.save_exception(e1);
				}
			}));
			th.IsBackground = true;
			th.Start();
			// The printer device is created only once. It gets its own cloned connection, and if
			// opening that clone fails, its sqlca stays unset.
			if (n_printer == null)
			{
				n_printer = DeviceInterface.n_device_printer.GetDevice(SYS.PrinterType, SYS.posetup["printer_type"], SYS.posetup["printer_dev"]);
				n_printer.SYS = SYS;
				try
                {
					SQLDbConnection sqlca = ((SQLDbConnection)this.sqlca.Clone());
					sqlca.Open();
					n_printer.sqlca = sqlca;
				}
				catch { }
           }
			return 1;
		}
	}
}
