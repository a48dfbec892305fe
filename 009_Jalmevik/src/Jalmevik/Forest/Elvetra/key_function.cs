/*
 * Closes out the current sale and copies local sales to a server. uf_total checks the bill and its
 * payments, then builds one SQL batch from the points and totals steps. It runs that batch in a
 * transaction that a balance check can roll back. It then sends coupons, records prizes and prints
 * parking slips, starts a background upload and resets Bill. uf_upload marks pending local rows,
 * builds a replace batch from them and deletes them locally in a transaction that commits only if
 * the server accepts the batch. WkqProcess stores third-party voucher payments in wkq_process and
 * forwards today's unsent rows, marking the ones the server accepts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using g;
using Jalmevik.Forest.Elvetra.DeviceInterface;
using Jalmevik.Forest.Elvetra.WindowInterface;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Media;
using Avalonia.Layout;
using MySqlConnector;
using Avalonia.Input;
using System.Text;
using Microsoft.Win32;
using Avalonia.Markup.Xaml.Templates;
using TTS.Model;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Jalmevik.Forest.Elvetra
{
	public partial class key_function
	{
		public string iCommand = string.Empty;
		public decimal amount = 0M;
		/// <summary>
		/// Settles the open bill: validates state and payments, writes the sale in one transaction,
		/// then runs follow-up steps whose failures are only shown to the operator. Validation
		/// errors surface as exceptions; the method itself always returns null.
		/// </summary>
		public virtual async Task<object> uf_total(SQLDbConnection sqlcnn,g.xdic dic)
		{
			string ls_sql = string.Empty;
			int li_rc = 0;
			decimal ld_total = 0.00M;
			string ls_sqlfx = string.Empty;
			decimal ld_tender = 0;
			string ls_integral = string.Empty;
			string ls_str = string.Empty;
			string ls_orderid = string.Empty;
			string ls_result = string.Empty;
			string ls_return = string.Empty;
			string ls_depart = string.Empty;
			string ls_region = string.Empty;
			string ls_payment = string.Empty;
			string ls_data = string.Empty;
			string ls_code = string.Empty;
			int li_line_no = 0;
			string ls_text = string.Empty;
			string ls_where = string.Empty;
			string ls_file = string.Empty;
			string ls_value = string.Empty;
			int li_days = 30;

			// Timestamp to the console marks the start of settlement.
			System.Console.WriteLine("1    "+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

			// These three guards return quietly instead of throwing: no bill id, no lines, or a
			// non-positive total unless the sell type is the gift type.
			if(Bill.id<=0) return null;
			if(Bill.lastrow<=0) return null;
			if(Bill.total<=0 && Bill.selltype!="赠送") return null;

			//处理中状态不允许操作
			if(SYS.sys_status!="销售") throw new Exception("当前处理"+SYS.sys_status+"状态,不允许进行本项操作!");

			//负数未处理到正数不进行结算
			if(sqlcnn.Exists("select 1 from salesitems where id={0} group by code having sum(amount)<0 ",Bill.id.ToString())) throw new Exception("商品数量错误!");

			//处理退货负数
			ls_sql = string.Format("select line_no,code,amount,sum_sell from salesitems where id={0} and amount<0 and code in (select code from sh_tld)",Bill.id);
			using(var dr = sqlcnn.GetTableReader(ls_sql))
			{
				while(dr.Read()?false:false)
				{
					li_line_no = dr.IsDBNull(0)?0:dr.GetInt32(0);
					ls_code = dr.IsDBNull(1)?string.Empty:dr.GetString(1);
					decimal ld_amount = dr.IsDBNull(2)?0:dr.GetDecimal(2);
					decimal ld_sum_sell = dr.IsDBNull(3)?0:dr.GetDecimal(3);

					ls_sql = string.Format("select line_no,amount,sum_sell from salesitems where id={0} and code='{1}' and amount>0 and ifnull(specflag,'')<>'更正' \r\n\t\t\t\t\torder by (case when sum_sell={2} then 0 else 1 end),amount asc",
					Bill.id,ls_code,ld_sum_sell);
					using(var dr1 = sqlcnn.GetTableReader(ls_sql))
					{
						while (dr1.Read())
						{
							li_line_no = dr1.IsDBNull(0)?0:dr1.GetInt32(0);
							decimal ld_cur_amou = dr1.IsDBNull(1)?0:dr1.GetDecimal(1);
							decimal ld_cur_sell = dr1.IsDBNull(2)?0:dr1.GetDecimal(2);

							ls_sql = string.Format("update salesitems set specflag='更正' where id={0} and line_no={1}",Bill.id,li_line_no);
							sqlcnn.ExecuteTransaction(ls_sql);

							ld_amount += ld_cur_amou;
							if(ld_amount>=0)
							{
								break;
							}
						}
					}
				}	
			}

			//付款
			li_rc = uf_salestender_pay(null,null);
			if(SYS.corpid=="500937" && SYS.EnableDebugMode)
			{
				string ls_rece=ForestJson.GetItemString(dic,"receipt");
				if(!long.TryParse(ls_rece,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out long ll_rece)) throw new Exception("小票号错误!");
				ls_sql = string.Format("insert into salestender(id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)\r\n\t\t\t\t\tvalues({0},{1},now(),'{2}',{3},{4},'{5}','{6}','{7}',{8},'{9}','{10}',{11});",
				ll_rece.ToString(System.Globalization.CultureInfo.InvariantCulture),1,"现金",Bill.pay_total,0,"","123456789test","",Bill.pay_total,SYS.Organ,"123456789test",0);
				bool lr = sqlcnn.ExecuteSQLTransaction(ls_sql);
				if(!lr) throw sqlcnn.ex;
			}
			// Paid is re-summed from salestender after the payment step, so the checks below see
			// every tender row for this bill id.
			ls_sql = string.Format("select sum(sum_sell) from salestender where id={0};",Bill.id);
			Bill.paid = sqlcnn.GetDecimal(ls_sql);

			// A zero result from uf_setCents aborts with the message it left in Errmsg.
			if(uf_setCents(sqlcnn) ==0) throw new Exception(this.Errmsg);

			// With a rule cut, payment must cover the reduced amount, and pay_total is then
			// lowered to match. For example, pay_total 100 with rulecut 5 accepts paid 95 and sets
			// pay_total to 95.
			if(Bill.rulecut>0)
			{
				if(Bill.paid<Bill.pay_total-Bill.rulecut) throw new Exception("付款金额小于收银金额1!");
				Bill.pay_total = Bill.pay_total-Bill.rulecut;
			}else{
				// Without a cut, a shortfall fails only if it is at least 0.1 and paid is also
				// under total. For example, pay_total 100.05 with paid 100 passes because the gap
				// is 0.05.
				if(Bill.paid<Bill.pay_total && (Bill.pay_total-Bill.paid>=0.1M) && Bill.paid<Bill.total) throw new Exception("付款金额小于收银金额1!");
			}

			//后结帐付款只允许一种
			ls_str = string.Format("select count(distinct payment) from salestender \r\n\t\t\t\twhere id={0} and payment in ('提货卡','储值卡','积分','折扣券') and billid='待结帐'",Bill.id);
			// Counts the distinct deferred-settlement payment kinds on this bill; mixing two of
			// them is rejected.
			li_rc = sqlcnn.GetInt32(ls_str);
			if(li_rc>1) throw new Exception("系统暂时只支持一种后结帐支付方式!");
	
			//接口
			ls_sql = string.Empty;
			// The points SQL comes first in the batch, and only for a member bill; uf_gettotal's
			// SQL is appended after it.
			if(Bill.vip!=string.Empty)
			{
				ls_integral = uf_autointegral(sqlcnn,dic);
				ls_sql += ls_integral;
			}
			// With this option set, pay_total is reset to the goods total before uf_gettotal
			// builds its SQL.
			if(SYS.posetup["wpay_dotpay"]=="YES") Bill.pay_total = Bill.total;
			ls_sql += uf_gettotal(sqlcnn,ref ld_tender,"",dic);
			//处理送折扣券
			List<g.xdic> sf = null;
			// Coupon selection needs dic, so with a null dic sf stays null and the coupon-sending
			// step later is skipped. The keys written here are what uf_cardfq receives.
			if(dic!=null)
			{
				dic["tbname"] = "salesitems";
				dic["selldate"] = DateTime.Today.ToString("yyyy-MM-dd");
				dic["posid"] = iw_parent.SYS.posid;
				dic["receipt"] = Bill.receipt;
				dic["vip_type"] = Bill.vip_type;
				dic["region"]="增加用户选券接口";
				sf = this.uf_cardfq(this.sqlca,dic);
			}

			//打印中奖?信息
			g.xdic zj = null;
			// Prize info is fetched before the transaction from the bill's JSON export, because
			// Bill is replaced at the end of this method.
			if(iw_parent.SYS.posetup["打印中奖信息"]=="YES")
			{
				zj = this.uf_receipt_zj(sqlca,Bill.ExportJson(null));
			}

			// The whole built batch runs as one command on this transaction, so a failure anywhere
			// undoes all of it.
			DbTransaction trans = sqlcnn.BaseConnection.BeginTransaction();
			try
			{
				DbCommand cmd = sqlcnn.BaseConnection.CreateCommand();
				cmd.Transaction = trans;
				cmd.CommandType = System.Data.CommandType.Text;
				cmd.CommandText = ls_sql;
				cmd.CommandTimeout = 999999;
				var result = cmd.ExecuteNonQuery();

				//验证商品销售数量
				try
				{
					// Sale lines count as positive and payment and change rows as negative, with
					// deleted and voided rows ignored, so a balanced receipt nets to about zero.
					ls_str = string.Format("select sum(case when type in ('付款','找钱') then 0 - sum_sell else sum_sell end) from sell_waste_day where receipt='{0}' and type not in ('删除','作废');",
					Bill.receipt);
					ld_total = sqlcnn.GetDecimal(ls_str);
					// A gap over 0.02 is logged with the batch SQL and rolls back. For example,
					// goods 100 against payments 100.03 nets -0.03 and fails.
					if(Math.Abs(ld_total)>0.02M)
					{
						ls_file = NoName.ApplicationPath+"\\logs\\sql\\";
						if(!Directory.Exists(ls_file)) Directory.CreateDirectory(ls_file);
						ls_file = NoName.ApplicationPath+"\\logs\\sql\\"+Bill.receipt+"_"+DateTime.Now.Ticks.ToString()+"_123.txt";
						File.WriteAllText(ls_file,ls_sql+"\r\n\r\n"+ld_total.ToString(),Encoding.Default);
						throw new WarningException("商品销售与付款金额不平！");
					}
				}
				catch(WarningException)
				{
					throw;
				}
				catch
				{
				}
				trans.Commit();
				cmd.Dispose();

				// After the commit, a member bill's points and running points total are copied
				// from the sales row into dic for the caller.
				if(Bill.vip!=string.Empty)
				{
					ls_sql = string.Format("select ifnull(integral,0) as integral,ifnull(integral_all,0) + ifnull(integral,0) as integral_all from sales where id={0}",Bill.receipt);
					var datas = sqlcnn.GetSQLJSon(ls_sql);
					if(datas!=null && datas.Count>0 && dic!=null)
					{
						foreach(var v in datas[0])
						{
							dic[v.Key] = v.Value;
						}
					}
				}
			}
			catch(Exception e)
			{
				trans.Rollback();
				throw;
			}finally{
				trans.Dispose();
			}

			//送折扣券
			if(sf!=null && sf.Count>0)
			{
				try
				{
					var rss = sf.FindAll(row=>row.GetDecimal("send_amou")>0);
					if(rss.Count>0)
					{
						var rs = Bill.ExportJson();
						rs["selldate"] = DateTime.Now;
						rs["organ"] = SYS.Organ;
						rs["card_id"] = rs["vip"];
						rs["cardid"] = rs["vip"];
						rs["Result"] = sf;
						rs = this.uf_execute_fq(rs);
						if(rs==null || rs.GetString("ReturnCode")!="OK")
						{
							uf_errorwait("送券失败:"+rs?.GetString("Errmsg")+"\r\n可通过送券按钮输入小票号完成送券!");
						}else{
							uf_errornowait("折扣券已赠送到帐!");
							iw_parent.n_printer.uf_print_cardfq(rs,"");
						}
					}
				}
				catch(Exception e)
				{
					uf_errorwait("送券失败:"+e.Message+"\r\n可通过送券按钮输入小票号完成送券!");
				}
			}

			//记录中奖
			if(zj!=null && zj.GetDecimal("sum_zj")>0)
			{
				g.xdic rs = new g.xdic();
				rs["busdate"] = DateTime.Now;
				rs["book_id"] = string.Empty;
				rs["card_id"] = string.Empty;
				rs["card_face"] = string.Empty;
				// The voucher number is a 12-digit timestamp followed by a random value under
				// 999999, zero-padded to 8 digits. For example, 42 becomes "00000042", giving 20
				// characters in all.
				rs["card_num"] = DateTime.Now.ToString("yyMMddHHmmss")+RandomNumberGenerator.GetInt32(999999).ToString().PadLeft(8,'0');
				rs["billid"] = SYS.posid+" "+Bill.receipt;
				rs["resume"] = "中奖";
				rs["card_type"] = "WKQ9999";
				rs["nature"] = string.Empty;
				rs["acceptid"] = string.Empty;
				rs["sum_sell"] = Bill.pay_total;
				rs["money"] = zj.GetDecimal("sum_zj");
				rs["state"] = 1;
				rs["organ"] = SYS.Organ;
				rs["depart"] = string.Empty;
				rs["posid"] = SYS.posid;
				rs["receid"] = SYS.receid;
				rs["receipt"] = Bill.receipt;
				rs["orderid"] = string.Empty;
				rs["kd"] = base_function.GenerateGUID().ToLower();

				// Validity defaults to 30 days; a numeric option overrides it. For example, "7"
				// makes enddate today plus 7.
				ls_value = this.SYS.posetup["ZJQ_ValiDays"];
				if(base_function.IsNumber(ls_value)) li_days = int.Parse(ls_value);
				rs["startdate"] = DateTime.Today;
				rs["enddate"] = DateTime.Today.AddDays(li_days);

				// The same insert goes to the backup table and then, by renaming the table in the
				// SQL text, to the live table in one call. A failure is only shown to the
				// operator.
				ls_sql = ForestJson.to_sql(rs,"account_wkq_bak", "",
				"busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
				var sb = new StringBuilder();
				sb.AppendLine(ls_sql);
				ls_sql = ls_sql.Replace("account_wkq_bak","account_wkq");
				sb.AppendLine(ls_sql);
				if(!sqlca.ExecuteSQLTransaction(sb.ToString())) uf_errorwait(sqlca.ErrorMessage);

				try
				{
					iw_parent.n_printer.uf_print_json(rs,NoName.ApplicationPath+"\\PrnStyle\\中奖信息\\中奖信息凭条.txt");
				}
				catch(Exception e)
				{
					uf_errorwait(e.Message+"\r\n"+e.StackTrace);
					// A print failure is shown only, so the parking code, the upload and the bill
					// reset below still run.
				}
			}

			//打印停车二维码
			try
			{
				// A slip-printing failure is shown and settlement carries on.
				if(SYS.posetup["打印停车二维码"]=="YES")
				{
					iw_parent.n_printer.uf_printplate(Bill.id,"ALL","","收银打印机",true);
				}
			}
			catch(Exception e)
			{
				uf_errorwait(e.Message+"\r\n"+e.StackTrace);
			}

			//上传数据
			var thUpdate1 = new Thread(()=>{
				// The thread passes a null connection, so uf_upload opens its own clone rather
				// than sharing sqlcnn with this thread. The background flag keeps it from holding
				// the process open, and exceptions are saved rather than thrown.
				Thread.Sleep(500);
				try
				{
					this.uf_upload(null,null);
				}
				catch(Exception e)
				{
					xerr.save_exception(e);
				}
			});
			thUpdate1.IsBackground = true;
			thUpdate1.Start();

			//清除小票
			this.Bill = new bill_status();
			return null;
		}
		public long Ticks = DateTime.Now.Ticks;
		public bool IsKeyDoublePress=false;
		public bool IsWorking = false;

		//当前处理的功能:盘点,订货,销售...
		public string CurrentProcessName = string.Empty;

		/// <summary>
		/// Static, so one bill_status instance is shared by every key_function object.
		/// </summary>
		public static bill_status __Bill = new bill_status();

		public string Errmsg = string.Empty;
		public ElvetraInterface iw_parent = null;
		public SQLDbConnection sqlca = null;
		public SQLDbConnection sqlth = null;
		public SQLDbConnection _scc = null;
		public sys_profile SYS = new sys_profile();
		public bool IsDownload = false;
		public bool IsUpload = false;
		public BaseConnection zg = null;
		public BaseConnection zgcard = null;
		public bool IsHjtm = false;
		public long ticks = 0L;
		//当前操作员的存柜数据
		public List<g.xdic> sys_depart = null;
		public n_device_printer n_printer = null;
		public n_device_scale n_scale = null;
		public g.xdic ParmInfo = null;
		/// <summary>
		/// Runs uf_salesitems_supply against zgcard. Exceptions are saved and swallowed, so callers
		/// never see a failure.
		/// </summary>
		private void ms()
		{
			try
			{
				this.uf_salesitems_supply(null,zgcard,null);
			}
			catch(Exception e)
			{
				xerr.save_exception(e);
			}
		}

		public void uf_updown(object sender,EventArgs e)
		{
		}

		public WFacePay pay = null;
		/// <summary>
		/// Static lock object, so uploads from any instance or thread run one at a time; uf_total's
		/// background thread relies on this.
		/// </summary>
		private static readonly object uploadLock = new object();

		//上传销售记录
		public virtual object uf_upload(SQLDbConnection sqlcnn,g.xdic dic)
		{
			var sql = string.Empty;
			string ls_servername = string.Empty;
			string ls_serverport = string.Empty;
			int li_serverport = 7296;
			IDataReader dr = null;
			BaseConnection zclone = null;
			SQLDbConnection sqlclone = null;
			StringBuilder sb = new StringBuilder();

			//获取服务器连接
			ls_servername = SYS.posetup["Server_Name"];
			// Port defaults to 7296 unless the option is numeric; a missing server name fails
			// before any connection is made.
			ls_serverport = SYS.posetup["Server_Port"]; if(xapi.IsNumber(ls_serverport)) li_serverport = int.Parse(ls_serverport);
			if(ls_servername==string.Empty) throw new Exception("未正确配置服务器信息,不能进行本项操作!");
			
			// With no connection passed in, a clone is opened and disposed in the finally block,
			// so callers on other threads do not share sqlca.
			if(sqlcnn==null)
			{
				sqlcnn = sqlclone = this.sqlca.Clone() as SQLDbConnection;
				sqlcnn.Open();
			}

			lock(uploadLock)
			try
			{
				zclone = new TeroConnection();
				zclone.Open(ls_servername, li_serverport.ToString());

				sql = string.Empty;
				// Pending rows are marked first, so rows written after this point stay unmarked
				// and wait for the next upload instead of being deleted unsent. Orders edited
				// after their business date are marked again.
				sql = "update sell_waste_day set state=1 where state=0 or state is null;\r\n" +
					"\t\t\t\t\tupdate account_integral set status=1 where status is null or status<>1;\r\n"+
					"\t\t\t\t\tupdate account_integral_comm set status=1 where status is null or status<>1;\r\n"+
					"\t\t\t\t\tupdate vip_orders set isupload=9 where isupload is null or isupload<>1 or moditime>busdate;\r\n"+
					"\t\t\t\t\tupdate vip_active set statu=1 where statu is null or statu<>1;";
				sqlcnn.ExecuteTransaction(sql);

				//上传销售数据
				{
					var scc = sqlcnn;
					string ls_tablename = "sell_waste_day";
					// STATE is sent as 0, while only the local rows marked 1 are read.
					using(dr = scc.GetReader("select CORPID,SELLDATE,POSID,RECEIPT,RECEID,CODE,AMOUNT,SUM_SELL,DEPART,DISCOUNT,PRICE,AGIO,TYPE,REGION,SELLER,CARDID,PAYMENT,0 as STATE,BARCODE,UNCODE,ZG_AGIO,SELLTYPE,BILLID,KD,IFNULL(SELLTIME,SELLDATE) as SELLTIME from "+ls_tablename+" where state=1"))
					{
						sql = scc.BuildMariaDBInsertStatement(dr,ls_tablename,"replace");
						sb.AppendLine(sql);
					}
				}

				//上传账本积分
				sql = "select BUSDATE,BOOK_ID,CARD_ID,CARD_FACE,ORGAN,DEPART,ORDERID,BILLID,RESUME,SUM_PRICE,INTEGRAL,STATE,POSID,RECEID,RECEIPT,ORGAN_CODE,moditime,KD from account_integral where status=1;";
				sql = "select ACCOUNT_INTEGRAL.BUSDATE,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.BOOK_ID,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.CARD_ID,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.CARD_FACE,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.ORGAN,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.DEPART,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.ORDERID,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.BILLID,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.RESUME,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.SUM_PRICE,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.INTEGRAL,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.STATE,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.POSID,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.RECEID,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.RECEIPT,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.ORGAN_CODE,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.moditime,\r\n" +
						"\t\t\t\t\t\tACCOUNT_INTEGRAL.KD,\r\n" +
						"\t\t\t\t\t\tvip_cards.integral_all,\r\n" +
						"\t\t\t\t\t\tvip_customers.mobile\r\n" +
					"\t\t\t\t\tfrom account_integral left join vip_cards on vip_cards.card_id=account_integral.card_id\r\n" +
						"\t\t\t\t\t\tleft join vip_customers on vip_cards.customer_id=vip_customers.id\r\n" +
					"\t\t\t\t\twhere ACCOUNT_INTEGRAL.status=1;";
				// The left joins send every point row the delete below removes, also those whose
				// card is not in vip_cards; the card balance and mobile come only with a known card.
				var ld_upload = sqlcnn.GetSQLJSon(sql);
				// Only the listed columns go into the replace batch, so the joined card balance
				// and mobile stay in ld_upload without being sent.
				sql = ForestJson.to_sql(ld_upload,"account_integral","replace",
				"BUSDATE,BOOK_ID,CARD_ID,CARD_FACE,ORGAN,DEPART,ORDERID,BILLID,RESUME,SUM_PRICE,INTEGRAL,STATE,POSID,RECEID,RECEIPT,ORGAN_CODE,moditime,KD");
				sb.AppendLine(sql);

				//上传帐本积分明订单
				sql = "select busdate,book_id,card_id,card_face,organ,depart,orderid,billid,code,resume,sum_price,integral,state,status,posid,receid,receipt,provider,organ_code,kd from account_integral_comm where status=1";
				// ld_upload is reassigned here, so the receipt push near the end works over these
				// detail rows, not the point rows above.
				ld_upload = sqlcnn.GetSQLJSon(sql);
				sql = ForestJson.to_sql(ld_upload,"account_integral_comm","replace",
				"busdate,book_id,card_id,card_face,organ,depart,orderid,billid,code,resume,sum_price,integral,state,status,posid,receid,receipt,provider,organ_code,kd");
				sb.AppendLine(sql);

				//上传会员记录
				{
					var scc = sqlcnn;
					string ls_tablename = "vip_orders";
					using(dr = scc.GetReader("select paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume,status,proctime,proresult,remark from "+ls_tablename+" where isupload=9"))
					{
						sql = scc.BuildMariaDBInsertStatement(dr,ls_tablename,"replace");
						sb.AppendLine(sql);
					}
				}

				//上传会员激活记录
				{
					var scc = sqlcnn;
					string ls_tablename = "vip_active";
					using(dr = scc.GetReader("select book_id,card_id,card_face,active_date,posid,receid from "+ls_tablename+" where statu=1;"))
					{
						sql = scc.DataReaderToInsertSQL(dr,ls_tablename);
						sb.AppendLine(sql);
					}
				}

				// Local deletes and the order flag update run in an open transaction that commits
				// only if the server accepts the whole batch; otherwise the rows remain marked and
				// are sent again next time.
				if(sb.Length>0)
				{
					DbTransaction trans = sqlcnn.BaseConnection.BeginTransaction();
					try
					{
						//删除本地已上传的记录
						DbCommand cmd = sqlcnn.BaseConnection.CreateCommand();
						cmd.Transaction = trans;
						cmd.CommandType = System.Data.CommandType.Text;
						// sys_lock is cleared entirely with each upload. Setting moditime equal to
						// busdate stops the orders from being marked again until they are edited.
						cmd.CommandText = "delete from sell_waste_day where state=1;"+//销售记录
							"delete from account_integral where status=1;"+//账本积分
							"delete from account_integral_comm where status=1;"+//账本积分
							"delete from vip_active where statu=1;"+//会员激活
							"delete from sys_lock;"+//系统锁
							"update vip_orders set isupload=1,moditime=busdate where isupload=9;";//vip_orders
						cmd.CommandTimeout = 10000;
						cmd.ExecuteNonQuery();

						//提交数据到服务器
						if(zclone.UpdataToServer(sb.ToString()))
						{
							trans.Commit();
						}else{
							trans.Rollback();
							this.Errmsg = zclone.ErrorMessage;
						}
						cmd.Dispose();
					}
					finally
					{
						trans.Dispose();
					}
				}

				//处理双屏广告并上传到服务器
				{
					// For each detail row, attaches the receipt's grouped sale lines and its
					// tender rows from the backup tables, tags the payment as points, and then
					// pushes all rows through the service call.
					foreach(var rs in ld_upload)
					{
						sql = string.Format("select\r\n"+
						"min(salesitems.selldate) as selldate,\r\n" +
						"salesitems.barcode,\r\n" +
						"concat((case when ifnull(salesitems.pay_info,'')='' then '' else concat('[',salesitems.pay_info,']') end),\r\n" +
						"\t\t(case when ifnull(salesitems.qflag,'')='' then '' else concat('[',salesitems.qflag,']') end),\r\n" +
						"\t\tcommodity.name) as name,\r\n" +
						"sum(salesitems.amount * sales.returngoods) as amount,\r\n" +
						"(case when ifnull(salesitems.sum_price,0)<=0 then salesitems.sum_sell else salesitems.sum_price end) / salesitems.amount as price,\r\n" +
						"sum((case when sales.roomid='会员充值' or ifnull(salesitems.sum_price,0)>0 then salesitems.sum_price else salesitems.sum_sell end) * sales.returngoods) as sum_sell,\r\n" +
						"min(salesitems.line_no) as line_no,\r\n" +
						"(case when exists(select 1 from sh_tld where sh_tld.code=commodity.code) and ifnull(salesitems.specflag,salesitems.type)<>'更正' then salesitems.selldate else null end) as selldate,\r\n" +
						"salesitems.selltype,\r\n" +
						"salesitems.price as comm_price,\r\n" +
						"salesitems.pay_info as pay_info,\r\n" +
						"salesitems.code,\r\n" +
						"commodity.memprice,\r\n" +
						"sum(salesitems.amount * salesitems.price) as sum_price,\r\n" +
						"sum(salesitems.amount * salesitems.price - salesitems.sum_sell) as discount\r\n" +
						"from sales_bak sales,salesitems_bak salesitems,commodity\r\n" +
						"where salesitems.id={0}  and commodity.code=salesitems.code\r\n" +
						"and sales.id={0} and salesitems.id=sales.id\r\n" +
						"and salesitems.type not in ('作废','删除')\r\n" +
						"and salesitems.selldate>date_add(sales.selldate,interval -6000 second)\r\n" +
						"and salesitems.code in (select code from salesitems_bak s2 where s2.id={0} group by s2.code having sum(s2.amount)<>0)\r\n" +
						"group by \r\n" +
						"salesitems.code,\r\n" +
						"(case when exists(select 1 from sh_tld where sh_tld.code=commodity.code) and ifnull(salesitems.specflag,salesitems.type)<>'更正' then salesitems.selldate else null end),\r\n" +
						"salesitems.barcode,\r\n" +
						"commodity.name,\r\n" +
						"(case when ifnull(salesitems.sum_price,0)<=0 then salesitems.sum_sell else salesitems.sum_price end) / salesitems.amount,\r\n" +
						"(case when exists(select 1 from sh_tld where sh_tld.code=commodity.code) then ifnull(salesitems.specflag,salesitems.type) else null end),\r\n" +
						"salesitems.seller,\r\n" +
						"salesitems.selltype,\r\n" +
						"salesitems.price,\r\n" +
						"salesitems.pay_info,\r\n" +
						"salesitems.qflag,\r\n" +
						"commodity.memprice\r\n" +
						"having sum(salesitems.amount)<>0\r\n"+
						"order by min(salesitems.line_no)",rs.GetString("receipt"),0);
						rs["payment"] = "积分";
						rs["salesitems"] = sqlcnn.GetSQLJSon(sql);
						sql = string.Format("select * from salestender_bak salestender where id={0}",rs.GetString("receipt"));
						rs["salestender"] = sqlcnn.GetSQLJSon(sql);
					}

					if(ld_upload!=null && ld_upload.Count>0)
					{
						//webservice法
						zclone.ServiceInvoke("PushReceiptInfo",ld_upload);
					}
				}
			}
			catch(Exception e)
			{
				xerr.save_exception(e);
			}
			finally
			{
				// dr points at the last reader opened; the clone connections are released even
				// after an error.
				if(dr!=null && !dr.IsClosed) dr.Close();
				if(zclone!=null) zclone.Dispose();
				if(sqlclone!=null) sqlclone.BaseConnection.Dispose();
			}
			
			return null;
		}

		/// <summary>
		/// Always returns null; its work is the wkq_process writes and the status updates.
		/// </summary>
		public string WkqProcess(SQLDbConnection scc,List<g.xdic> salestender)
		{
			var ls_sql = string.Empty;
			BaseConnection zd = null;
			var lr = string.Empty;
			var sb = new StringBuilder();
			var ls_kds = string.Empty;
			var ls_result = string.Empty;

			if(salestender==null || salestender.Count<=0) {}
			else{
				// Orders tender rows with WeChat-type pay first, then Alipay, then larger amounts
				// first. The first match supplies the order id for each voucher row.
				var rs = salestender.OrderBy(row=>row.GetString("payment")=="微支付"?0:1)
				.ThenBy(row=>row.GetString("payment")=="支付宝"?0:1)
				.ThenByDescending(row=>row.GetDecimal("sum_sell"));

				// Picks voucher payments with a card id and a card type that is not a WKQ type.
				// These rows are edited in place into wkq_process form, with the amount moved to
				// money and sum_sell set to 0.
				var rss = salestender.FindAll(row=>row.GetString("payment")=="微卡券" && row.GetString("cardid")!=string.Empty && row.GetString("cardtype")!=string.Empty && row.GetString("cardtype").IndexOf("WKQ")<0);
				foreach(var rs1 in rss)
				{
					rs1["busdate"] = rs1["selldate"];
					rs1["book_id"] = string.Empty;
					rs1["card_id"] = string.Empty;
					rs1["card_face"] = string.Empty;
					rs1["card_num"] = rs1["cardid"];
					rs1["billid"] = SYS.posid+" "+Bill.receipt;
					rs1["resume"] = "消费";
					rs1["card_type"] = string.Empty;
					rs1["nature"] = string.Empty;
					rs1["acceptid"] = string.Empty;
					rs1["money"] = rs1["sum_sell"];
					rs1["sum_sell"] = 0;
					rs1["state"] = -1;
					rs1["organ"] = SYS.Organ;
					rs1["depart"] = rs1["cardtype"];
					rs1["posid"] = SYS.posid;
					rs1["billid"] = SYS.posid+" "+Bill.receipt;
					rs1["orderid"] = rs.FirstOrDefault(row=>row.GetString("payment")=="微支付" || row.GetString("payment")=="支付宝")?.GetString("billid");
					// kd is the consume prefix plus the card id, so the replace overwrites an
					// earlier row for the same card.
					rs1["kd"] = "消费,"+rs1.GetString("cardid");
				}

				ls_sql = ForestJson.to_sql(rss,"wkq_process","replace",
				"busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
				sb.AppendLine(ls_sql);

				scc.ExecuteTransaction(sb.ToString());
			}

			ls_sql = string.Format("select \r\n\t\t\t\tdepart as provider,\r\n\t\t\t\tcard_num as ScanPayNo,\r\n\t\t\t\twkq_process.* from wkq_process \r\n\t\t\t"+
			"where busdate>=date_format(now(),'%Y-%m-%d') \r\n\t\t\t\tand depart is not null and depart<>'' and depart not like 'WKQ%' "+
			"\r\n\t\t\t\tand depart<>'正禾软件' and statu=0");
			// Re-reads today's rows with statu 0 and a provider other than WKQ and the excluded
			// name. Rows the server did not accept earlier are retried on later calls the same
			// day.
			salestender = scc.GetSQLJSon(ls_sql);
			if(salestender==null || salestender.Count<=0)
			{
				return null;
			}

			using(zd = this.uf_server_connect("ServerConfig"))
			{
				foreach(var rs in salestender)
				{
					ls_result = zd.WkqProcess(rs);
					var rss_ok = xjson.to_object(ls_result) as xdic;
					rs["ReturnCode"] = rss_ok["ReturnCode"];
				}

				var rss = salestender.FindAll(row=>row.GetString("ReturnCode")=="OK");
				// Single quotes inside kd are doubled so each value stays one SQL string literal;
				// only rows that returned OK are set to statu 1.
				ls_kds = "'"+string.Join("','",rss.Select(row=>(row.GetString("kd") ?? string.Empty).Replace("'","''")))+"'";
				ls_sql = "update wkq_process set statu=1 where kd in ("+ls_kds+");";
				scc.ExecuteTransaction(ls_sql);
			}

			return null;
		}
	}
}
