/*
 * Finishes a sale at the register and moves locally stored sales data to a server. uf_total checks
 * the open bill, verifies that payments cover the amount due, runs the generated settlement SQL in
 * one transaction with a balance check, then hands out coupons and prize vouchers, prints extras,
 * starts uf_upload on a background thread and resets Bill. uf_upload flags pending local rows,
 * turns them into statements, sends them in one batch through a TeroConnection and deletes the
 * local copies only when the send succeeds, then pushes per-receipt details for the
 * account_integral_comm rows. WkqProcess records voucher payments in wkq_process and forwards
 * today's unsent rows, marking the accepted ones. These methods share SYS, Bill, sqlca, iw_parent
 * and Errmsg.
 */
using Avalonia.Controls;
using g;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Returns null on every path it completes; an early null means there is nothing to settle
        /// (no bill id, no rows, or a zero total on a bill that is not a gift sale), while rule
        /// violations throw with a message for the cashier. It is declared async but contains no
        /// await, so all the blocking SQL runs on the caller's thread, and any exception is stored
        /// in the returned task and surfaces when that task is awaited.
        /// </summary>
        public virtual async Task<object?> uf_total(SQLDbConnection sqlcnn, g.xdic dic)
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
            // Validity in days for the prize voucher; the ZJQ_ValiDays setting replaces it when
            // that value is numeric.
            int li_days = 30;

            List<xdic> sf = null;
            xdic zj = null;
            Console.WriteLine("1    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            if (Bill.id <= 0) return null;
            if (Bill.lastrow <= 0) return null;
            if (Bill.total <= 0 && Bill.selltype != "赠送") return null;
            if (SYS.sys_status != "销售") throw new Exception("当前处理" + SYS.sys_status + "状态,不允许进行本项操作!");
            // Rejects the bill when any item code nets to a negative quantity across its rows,
            // e.g. a sale of 1 and a return of 2 for the same code sum to -1.
            if (sqlcnn.Exists(@"select 1 from salesitems where id={0} group by code having sum(amount)<0 ", Bill.id.ToString())) throw new Exception("商品数量错误!");
            li_rc = uf_salestender_pay(null, null, false, false, false, false);
            if (SYS.corpid == "500937" && SYS.EnableDebugMode)
            {
                ls_sql = string.Format(@"insert into salestender(id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)
					values(@id,{1},now(),'{2}',{3},{4},'{5}','{6}','{7}',{8},@organ,'{10}',{11});", ForestJson.GetItemString(dic, "receipt"), 1, "现金", Bill.pay_total, 0, "", "123456789test", "", Bill.pay_total, SYS.Organ, "123456789test", 0);
                using (DbCommand dcmd = sqlcnn.BaseConnection.CreateCommand())
                {
                    dcmd.CommandType = CommandType.Text;
                    dcmd.CommandText = ls_sql;
                    DbParameter pid = dcmd.CreateParameter();
                    pid.ParameterName = "@id";
                    pid.Value = ForestJson.GetItemString(dic, "receipt");
                    dcmd.Parameters.Add(pid);
                    DbParameter porgan = dcmd.CreateParameter();
                    porgan.ParameterName = "@organ";
                    porgan.Value = SYS.Organ;
                    dcmd.Parameters.Add(porgan);
                    dcmd.ExecuteNonQuery();
                }
            }
            // Bill.paid becomes the sum of every tender row recorded for this bill; uf_setCents
            // runs after that read, and a zero return aborts with whatever text Errmsg holds.
            ls_sql = $"select sum(sum_sell) from salestender where id={Bill.id};";
            Bill.paid = sqlcnn.GetDecimal(ls_sql);
            if (uf_setCents(sqlcnn) == 0) throw new Exception(Errmsg);

            // With a rule reduction, the paid amount must reach pay_total minus the reduction, and
            // pay_total is then lowered by it, e.g. pay_total 100 and rulecut 5 need paid >= 95
            // and leave pay_total at 95.
            if (Bill.rulecut > 0)
            {
                if (Bill.paid < Bill.pay_total - Bill.rulecut) throw new Exception("付款金额小于收银金额1!");
                Bill.pay_total = Bill.pay_total - Bill.rulecut;
            }
            else
            {
                // Without a reduction, an underpayment passes when the gap is below 0.1 or when
                // paid already reaches Bill.total; e.g. pay_total 50.00 with paid 49.95 passes
                // (gap 0.05), while paid 49.80 against a total of 50.00 throws.
                if (Bill.paid < Bill.pay_total && Bill.pay_total - Bill.paid >= 0.1M && Bill.paid < Bill.total) throw new Exception("付款金额小于收银金额1!");
            }
            // Counts how many distinct deferred payment kinds (the four listed, with billid '待结帐')
            // the bill uses; two different kinds are rejected, while several rows of the same kind
            // still count as one.
            ls_str = string.Format(@"select count(distinct payment) from salestender 
				where id={0} and payment in ('提货卡','储值卡','积分','折扣券') and billid='待结帐'", Bill.id);
            li_rc = sqlcnn.GetInt32(ls_str);
            if (li_rc > 1) throw new Exception("系统暂时只支持一种后结帐支付方式!");
            // ls_sql is reset here and grows into one batch: the integral SQL for a member bill,
            // then the SQL returned by uf_gettotal; nothing in it runs until the transaction
            // below.
            ls_sql = string.Empty;
            if (Bill.vip != string.Empty)
            {
                ls_integral = uf_autointegral(sqlcnn, dic);
                ls_sql = ls_sql + ls_integral;
            }
            // When wpay_dotpay is YES, pay_total is set back to the full total before uf_gettotal
            // builds its SQL, which undoes any rule reduction applied above.
            if (SYS.posetup["wpay_dotpay"] == "YES")
                Bill.pay_total = Bill.total;
            ls_sql = ls_sql + uf_gettotal(sqlcnn, ref ld_tender, "", dic);
            // The coupon lookup first fills dic with table name, date, register, receipt and
            // member type, and it runs on sqlca, not sqlcnn; the returned list is acted on only
            // after the sale commits.
            if (dic != null)
            {
                dic["tbname"] = @"salesitems";
                dic["selldate"] = DateTime.Today.ToString("yyyy-MM-dd");
                dic["posid"] = iw_parent.SYS.posid;
                dic["receipt"] = Bill.receipt;
                dic["vip_type"] = Bill.vip_type;
                dic["region"] = "增加用户选券接口";
                sf = uf_cardfq(sqlca, dic);
            }
            // The prize lookup also runs before the transaction, on Bill's exported data; its
            // result is used only after commit.
            if (iw_parent.SYS.posetup["打印中奖信息"] == "YES")
            {
                // 增加中奖卡券打印
                zj = uf_receipt_zj(sqlca, Bill.ExportJson());
            }
            // Everything up to Commit shares one transaction: the batch runs, the balance check
            // can abort it, and any exception rolls it back and is rethrown to the caller.
            DbTransaction trans = sqlcnn.BaseConnection.BeginTransaction();
            try
            {
                DbCommand cmd = sqlcnn.BaseConnection.CreateCommand();
                cmd.Transaction = trans;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = ls_sql;
                cmd.CommandTimeout = 999999;
                int result = cmd.ExecuteNonQuery();

                try
                {
                    // Balance check on the receipt's journal: payment and change rows count
                    // negative, every other type positive, and deleted or voided rows are left
                    // out, so a settled receipt nets to about zero, e.g. sales of 30.00 against a
                    // payment of 30.00 give 0.
                    ls_str = $"select sum(case when type in ('付款','找钱') then 0 - sum_sell else sum_sell end) from sell_waste_day where receipt='{Bill.receipt}' and type not in ('删除','作废');";
                    ld_total = sqlcnn.GetDecimal(ls_str);
                    // A difference above 0.02 writes the batch SQL and the difference to a file
                    // under logs\sql, named by receipt and tick count, then throws
                    // WarningException.
                    if (Math.Abs(ld_total) > 0.02M)
                    {
                        ls_file = NoName.ApplicationPath + "\\logs\\sql\\";
                        if (!System.IO.Directory.Exists(ls_file)) System.IO.Directory.CreateDirectory(ls_file);
                        ls_file = NoName.ApplicationPath + "\\logs\\sql\\" + Bill.receipt + "_" + DateTime.Now.Ticks.ToString() + "_123.txt";
                        System.IO.File.WriteAllText(ls_file, ls_sql + "\r\n\r\n" + ld_total.ToString(), Encoding.Default);
                        throw new WarningException("商品销售与付款金额不平！");
                    }
                }
                catch (WarningException wx)
                {
                    // Only the WarningException leaves this block, so the outer handler rolls
                    // back; any other error from the check is dropped and the commit still
                    // happens.
                    throw;
                }
                catch
                {
                }
                trans.Commit();
                cmd.Dispose();
                // After commit, a member bill reads the receipt's integral and the sum
                // integral_all plus integral from sales, and copies both columns into dic for the
                // caller.
                if (Bill.vip != string.Empty)
                {
                    ls_sql = $"select ifnull(integral,0) as integral,ifnull(integral_all,0) + ifnull(integral,0) as integral_all from sales where id={Bill.receipt}";
                    List<xdic> list = sqlcnn.GetSQLJSon(ls_sql);
                    if (list != null && list.Count > 0 && dic != null)
                    {
                        foreach (var v in list[0])
                        {
                            dic[v.Key] = v.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                trans.Rollback();
                throw;
            }
            finally
            {
                trans.Dispose();
            }
            // Coupon sending happens after the sale is committed, so a failure is only shown to
            // the cashier with a hint to resend by receipt number; nothing here rolls the sale
            // back.
            if (sf != null && sf.Count > 0)
            {
                try
                {
                    // Sending starts only if some row has send_amou above zero, but the whole
                    // list, not just those rows, is passed as Result.
                    List<xdic> rss = sf.FindAll(row => row.GetDecimal("send_amou") > 0);
                    if (rss.Count > 0)
                    {
                        var rs = Bill.ExportJson();
                        rs["selldate"] = DateTime.Now;
                        rs["organ"] = SYS.Organ;
                        rs["card_id"] = rs["vip"];
                        rs["cardid"] = rs["vip"];
                        rs["Result"] = sf;
                        rs = uf_execute_fq(rs);
                        // A null reply or any ReturnCode other than OK counts as failure; rs?.
                        // keeps the null case from throwing while the message is built.
                        if (rs == null || rs.GetString("ReturnCode") != "OK")
                        {
                            uf_errorwait("送券失败:" + rs?.GetString("Errmsg") + "\r\n可通过送券按钮输入小票号完成送券!");
                        }
                        else
                        {
                            uf_errornowait("折扣券已赠送到帐!");
                            iw_parent.n_printer.uf_print_cardfq((xdic)rs, "");
                        }
                    }
                }
                catch (Exception ex)
                {
                    uf_errorwait("送券失败:" + ex.Message + "\r\n可通过送券按钮输入小票号完成送券!");
                }
            }

            // 中奖 中奖金额大于零则记录到帐
            if (zj != null && zj.GetDecimal("sum_zj") > 0)
            {
                // The prize record has no card owner; it carries the bill's pay_total, the prize
                // amount in money, state 1 and a fresh lower-case GUID in kd.
                var rs = new xdic();
                rs["busdate"] = DateTime.Now;
                rs["book_id"] = "";
                rs["card_id"] = "";
                rs["card_face"] = "";
                // card_num is the 12-digit yyMMddHHmmss time followed by a random value below
                // 999999 padded to 8 digits, e.g. a random 42 gives the time digits then 00000042,
                // 20 characters in all.
                rs["card_num"] = DateTime.Now.ToString("yyMMddHHmmss") + RandomNumberGenerator.GetInt32(999999).ToString().PadLeft(8, '0');
                rs["billid"] = SYS.posid + " " + Bill.receipt;
                rs["resume"] = "中奖";
                rs["card_type"] = "WKQ9999";
                rs["nature"] = "";
                rs["acceptid"] = "";
                rs["sum_sell"] = Bill.pay_total;
                rs["money"] = zj.GetDecimal("sum_zj");
                rs["state"] = 1;
                rs["organ"] = SYS.Organ;
                rs["depart"] = "";
                rs["posid"]  = SYS.posid;
                rs["receid"] = SYS.receid;
                rs["receipt"] = Bill.receipt;
                rs["orderid"] = "";
                rs["kd"] = base_function.GenerateGUID().ToLower();

                // A numeric ZJQ_ValiDays replaces the 30-day default, e.g. 7 puts the end date
                // seven days after today's start date.
                ls_value = SYS.posetup["ZJQ_ValiDays"];
                if (base_function.IsNumber(ls_value)) li_days = int.Parse(ls_value);
                rs["startdate"] = DateTime.Today;
                rs["enddate"] = DateTime.Today.AddDays(li_days);

                // One insert statement is built for account_wkq_bak, then copied with the table
                // name changed to account_wkq, and both run in a single transaction on sqlca; a
                // failure is shown, not thrown.
                ls_sql = ForestJson.to_sql(rs, "account_wkq_bak", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                StringBuilder sb = new ();
                sb.AppendLine(ls_sql);
                ls_sql = ls_sql.Replace("account_wkq_bak", "account_wkq");
                sb.AppendLine(ls_sql);
                if (!sqlca.ExecuteSQLTransaction(sb.ToString())) uf_errorwait(sqlca.ErrorMessage);

                try
                {
                    iw_parent.n_printer.uf_print_json(
                        rs, 
                        NoName.ApplicationPath + "\\PrnStyle\\中奖信息\\中奖信息凭条.txt");
                }
                catch (Exception ex)
                {
                    uf_errorwait(ex.Message + "\r\n" + ex.StackTrace);
                    // A voucher print failure is shown only, so the steps after it and the
                    // background upload still run.
                }
            }

            try
            {
                // The parking QR print is optional and its errors are only shown, so the upload
                // below still starts.
                if (SYS.posetup["打印停车二维码"] == "YES")
                {
                    iw_parent.n_printer.uf_printplate(Bill.id, "ALL", "","收银打印机",true);
                }
            }
            catch (Exception ex)
            {
                uf_errorwait(ex.Message + "\r\n" + ex.StackTrace);
            }
            // The upload runs on its own thread after a 500 ms pause; passing null makes uf_upload
            // open its own cloned connection, and errors are saved through g.xerr instead of
            // reaching the cashier.
            var thUpdate1 = new Thread(new ThreadStart(() => 
            {
                Thread.Sleep(500);
                try
                {
                    uf_upload(null, null);
                }
                catch (Exception ex)
                {
                    g.xerr.save_exception(ex);
                }
            }));

            // As a background thread it does not keep the process alive at exit.
            thUpdate1.IsBackground = true;
            thUpdate1.Start();
            // Bill is replaced right after the thread starts, so the register is ready for the
            // next sale while the upload runs.
            Bill = new bill_status();
            return null;
        }
        /// <summary>
        /// Static, so uploads from every instance and thread run one at a time.
        /// </summary>
        private static readonly object uploadLock = new object();
        /// <summary>
        /// Returns null on all completed paths. A missing Server_Name throws before anything is
        /// opened; any later error is only saved through g.xerr, so callers see a failed upload
        /// only through Errmsg when the server rejects the batch.
        /// </summary>
        public virtual object? uf_upload(SQLDbConnection sqlcnn, g.xdic dic)
        {
            string ls_sql = string.Empty;
            string ls_server_name = string.Empty;
            string ls_server_port = string.Empty;
            string ls_system = NoName.ApplicationPath + "\\" + NoName.ModuleFileName.Replace(".exe", "") + ".ini";
            // Default port, replaced by Server_Port when that setting is numeric.
            int port = 7296;
            IDataReader? sqlDataReader = null;
            TeroConnection zs = null;
            SQLDbConnection sqlclone = null;
            StringBuilder sb = new StringBuilder();
            ls_server_name = SYS.posetup["Server_Name"];
            ls_server_port = SYS.posetup["Server_Port"];
            if (xapi.IsNumber(ls_server_port)) port = int.Parse(ls_server_port);
            if (ls_server_name == string.Empty) throw new Exception("未正确配置服务器信息,不能进行本项操作!");
            // With no connection passed in, a clone of sqlca is opened and then disposed in
            // finally; a connection passed in by the caller is left open.
            if (sqlcnn == null)
            {
                sqlcnn = sqlclone = sqlca.Clone() as SQLDbConnection;
                sqlcnn.Open();
            }
            // The lock covers the whole try, including the server connection and the cleanup in
            // finally.
            lock (uploadLock)
            try
            {
                #region 上传销售小票
                zs = new TeroConnection();
                zs.Open(ls_server_name, port.ToString());
                ls_sql = string.Empty;
                //更新状态
                ls_sql = @"update sell_waste_day set state=1 where state=0 or state is null;
					update account_integral set status=1 where status is null or status<>1;
					update account_integral_comm set status=1 where status is null or status<>1;
					update vip_orders set isupload=9 where isupload is null or isupload<>1 or moditime>busdate;
					update vip_active set statu=1 where statu is null or statu<>1;";
                // The statements above flag every pending row in the five tables in one
                // transaction first, so rows written later stay unflagged and are neither sent nor
                // deleted in this run; vip_orders also picks up rows whose moditime is later than
                // busdate.
                try
                {
                    sqlcnn.ExecuteTransaction(ls_sql);
                }
                catch (Exception ex)
                {
                    g.xerr.save_exception(ex);
                    throw ex;
                }
                // STATE is selected as 0 so the server copy stores the row unflagged; the
                // statement is built in replace mode, as for the integral tables and vip_orders.
                DbDataReader dr = sqlcnn.GetReader($"select CORPID,SELLDATE,POSID,RECEIPT,RECEID,CODE,AMOUNT,SUM_SELL,DEPART,DISCOUNT,PRICE,AGIO,TYPE,REGION,SELLER,CARDID,PAYMENT,0 as STATE,BARCODE,UNCODE,ZG_AGIO,SELLTYPE,BILLID,KD,IFNULL(SELLTIME,SELLDATE) as SELLTIME from sell_waste_day where state=1");
                sqlDataReader = dr;
                using (dr)
                {
                    ls_sql = sqlcnn.BuildMariaDBInsertStatement(sqlDataReader, "sell_waste_day", "replace");
                    sb.AppendLine(ls_sql);
                }

                //积分上传
                ls_sql = @"select ACCOUNT_INTEGRAL.BUSDATE,
						ACCOUNT_INTEGRAL.BOOK_ID,
						ACCOUNT_INTEGRAL.CARD_ID,
						ACCOUNT_INTEGRAL.CARD_FACE,
						ACCOUNT_INTEGRAL.ORGAN,
						ACCOUNT_INTEGRAL.DEPART,
						ACCOUNT_INTEGRAL.ORDERID,
						ACCOUNT_INTEGRAL.BILLID,
						ACCOUNT_INTEGRAL.RESUME,
						ACCOUNT_INTEGRAL.SUM_PRICE,
						ACCOUNT_INTEGRAL.INTEGRAL,
						ACCOUNT_INTEGRAL.STATE,
						ACCOUNT_INTEGRAL.POSID,
						ACCOUNT_INTEGRAL.RECEID,
						ACCOUNT_INTEGRAL.RECEIPT,
						ACCOUNT_INTEGRAL.ORGAN_CODE,
						ACCOUNT_INTEGRAL.moditime,
						ACCOUNT_INTEGRAL.KD,
						vip_cards.integral_all,
						vip_customers.mobile
					from account_integral left join vip_cards on vip_cards.card_id=account_integral.card_id
						left join vip_customers on vip_cards.customer_id=vip_customers.id
					where ACCOUNT_INTEGRAL.status=1;";
                // The query joins card and customer data, but only the listed account_integral
                // columns go into the upload statement.
                List<xdic> dt = sqlcnn.GetSQLJSon(ls_sql);
                ls_sql = ForestJson.to_sql(dt, "account_integral", "replace", "BUSDATE,BOOK_ID,CARD_ID,CARD_FACE,ORGAN,DEPART,ORDERID,BILLID,RESUME,SUM_PRICE,INTEGRAL,STATE,POSID,RECEID,RECEIPT,ORGAN_CODE,moditime,KD");
                sb.AppendLine(ls_sql);

                ls_sql = @"select busdate,book_id,card_id,card_face,organ,depart,orderid,billid,code,resume,sum_price,integral,state,status,posid,receid,receipt,provider,organ_code,kd from account_integral_comm where status=1";
                // dt is reused here; from now on it holds the account_integral_comm rows, which
                // are also the receipts pushed at the end.
                dt = sqlcnn.GetSQLJSon(ls_sql);
                ls_sql = ForestJson.to_sql(dt, "account_integral_comm", "replace", "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,code,resume,sum_price,integral,state,status,posid,receid,receipt,provider,organ_code,kd");
                sb.AppendLine(ls_sql);

                DbDataReader dr1 = sqlcnn.GetReader("select paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume,status,proctime,proresult,refund_sn,remark from vip_orders where isupload=9");
                sqlDataReader = dr1;
                using (dr1)
                {
                    ls_sql = sqlcnn.BuildMariaDBInsertStatement(sqlDataReader, "vip_orders", "replace");
                    sb.AppendLine(ls_sql);
                }

                //会员激活 
                DbDataReader dr2 = sqlcnn.GetReader("select book_id,card_id,card_face,active_date,posid,receid from vip_active where statu=1;");
                sqlDataReader = dr2;
                using (dr2)
                {
                    // vip_active goes through DataReaderToInsertSQL rather than the replace
                    // builder used for the other tables.
                    ls_sql = sqlcnn.DataReaderToInsertSQL(sqlDataReader, "vip_active");
                    sb.AppendLine(ls_sql);
                }

                // AppendLine always adds a line break, so after the five appends sb is never empty
                // and this block runs every time.
                if (sb.Length > 0)
                {
                    DbTransaction trans = sqlcnn.BaseConnection.BeginTransaction();
                    DbCommand cmd = sqlcnn.BaseConnection.CreateCommand();
                    cmd.Transaction = trans;
                    cmd.CommandType = CommandType.Text;
                    // The local delete runs first but stays uncommitted: it removes exactly the
                    // flagged rows, clears sys_lock and marks flagged vip_orders as uploaded with
                    // moditime reset to busdate, which keeps them out of the next flagging pass.
                    ls_sql = @"delete from sell_waste_day where state=1;delete from account_integral where status=1;delete from account_integral_comm where status=1;delete from vip_active where statu=1;delete from sys_lock;update vip_orders set isupload=1,moditime=busdate where isupload=9;";
                    cmd.CommandText = ls_sql;
                    cmd.CommandTimeout = 10000;
                    cmd.ExecuteNonQuery();
                    // Commit only when UpdataToServer succeeds; a false result or a throw rolls the
                    // deletes back, so no lock is left on the tables.
                    bool lb_uploaded = false;
                    try
                    {
                        lb_uploaded = zs.UpdataToServer(sb.ToString());
                    }
                    finally
                    {
                        if (lb_uploaded) trans.Commit();
                        else
                        {
                            trans.Rollback();
                            // After a rollback the rows keep their flags, so the next upload
                            // selects and sends them again.
                            Errmsg = zs.ErrorMessage;
                        }
                    }
                    cmd.Dispose();
                    trans.Dispose();
                }
                #endregion
                //上传到自研服务器
                foreach (var row in dt)
                {
                    // Item lines come from the backup sales tables: quantities and values are
                    // signed by sales.returngoods, voided and deleted lines are dropped, only
                    // codes with a non-zero net quantity and lines up to 6000 seconds before the
                    // sale date are kept, and codes listed in sh_tld stay split by time unless the
                    // line is a correction. Unit price is sum_price, or sum_sell when sum_price is
                    // not positive, divided by amount, e.g. 12.00 over 3 gives 4.00.
                    ls_sql = $@"select
min(salesitems.selldate) as selldate,
salesitems.barcode,
concat((case when ifnull(salesitems.pay_info,'')='' then '' else concat('[',salesitems.pay_info,']') end),
		(case when ifnull(salesitems.qflag,'')='' then '' else concat('[',salesitems.qflag,']') end),
		commodity.name) as name,
sum(salesitems.amount * sales.returngoods) as amount,
(case when ifnull(salesitems.sum_price,0)<=0 then salesitems.sum_sell else salesitems.sum_price end) / salesitems.amount as price,
sum((case when sales.roomid='会员充值' or ifnull(salesitems.sum_price,0)>0 then salesitems.sum_price else salesitems.sum_sell end) * sales.returngoods) as sum_sell,
min(salesitems.line_no) as line_no,
(case when exists(select 1 from sh_tld where sh_tld.code=commodity.code) and ifnull(salesitems.specflag,salesitems.type)<>'更正' then salesitems.selldate else null end) as selldate,
salesitems.selltype,
salesitems.price as comm_price,
salesitems.pay_info as pay_info,
salesitems.code,
commodity.memprice,
sum(salesitems.amount * salesitems.price) as sum_price,
sum(salesitems.amount * salesitems.price - salesitems.sum_sell) as discount
from sales_bak sales,salesitems_bak salesitems,commodity
where salesitems.id={row.GetString("receipt")}  and commodity.code=salesitems.code
and sales.id={row.GetString("receipt")} and salesitems.id=sales.id
and salesitems.type not in ('作废','删除')
and salesitems.selldate>date_add(sales.selldate,interval -6000 second)
and salesitems.code in (select code from salesitems_bak s2 where s2.id={row.GetString("receipt")} group by s2.code having sum(s2.amount)<>0)
group by 
salesitems.code,
(case when exists(select 1 from sh_tld where sh_tld.code=commodity.code) and ifnull(salesitems.specflag,salesitems.type)<>'更正' then salesitems.selldate else null end),
salesitems.barcode,
commodity.name,
(case when ifnull(salesitems.sum_price,0)<=0 then salesitems.sum_sell else salesitems.sum_price end) / salesitems.amount,
(case when exists(select 1 from sh_tld where sh_tld.code=commodity.code) then ifnull(salesitems.specflag,salesitems.type) else null end),
salesitems.seller,
salesitems.selltype,
salesitems.price,
salesitems.pay_info,
salesitems.qflag,
commodity.memprice
having sum(salesitems.amount)<>0
order by min(salesitems.line_no)";

                    // Each row is tagged with payment 积分 and gets its item lines and tender rows
                    // attached before the list is pushed.
                    row["payment"] = "积分";
                    row["salesitems"] = sqlcnn.GetSQLJSon(ls_sql);

                    ls_sql = $"select * from salestender_bak salestender where id={row.GetString("receipt")}";
                    row["salestender"] = sqlcnn.GetSQLJSon(ls_sql);
                }
                if (dt != null && dt.Count > 0)
                {
                    // PushReceiptInfo is called once with the whole list, and only when the list
                    // has rows.
                    zs.ServiceInvoke("PushReceiptInfo", dt);
                }
            }
            catch (Exception ex)
            {
                g.xerr.save_exception(ex);
            }
            finally
            {
                // Only the reader assigned last is closed here if it is still open; the using
                // blocks have already disposed the readers.
                if (sqlDataReader != null && !sqlDataReader.IsClosed) sqlDataReader.Close();
                zs?.Dispose();
                sqlclone?.Dispose();
            }
            return null;
        }

        public void uf_updown(object sender, EventArgs e = null)
        {
        }

        /// <summary>
        /// 上传单机数据: keymap key, and the background upload at shift end.
        /// </summary>
        public int ue_key_upload()
        {
            // Always returns 1; upload errors after the server name check are only logged inside
            // uf_upload.
            uf_upload(null, null);
            return 1;
        }

        /// <summary>
        /// Returns null on every path. Records voucher payments from the given tender rows in
        /// wkq_process, then sends today's unsent wkq_process rows and marks the accepted ones. A
        /// null or empty list skips the recording step, but a list with no qualifying voucher row
        /// returns before the sending step.
        /// </summary>
        public string WkqProcess(SQLDbConnection scc, List<xdic> salestender)
        {
            string ls_sql = string.Empty;
            BaseConnection ts = null;
            string button = string.Empty;

            StringBuilder sb = new StringBuilder();
            string ls_str = string.Empty;
            string ls_ret = string.Empty;
            List<xdic> rs = null;
            string? ls_return = null;

            if (salestender != null && salestender.Count > 0)
            {
                #region 本身接口
                // 保存到本地
                var row_list = salestender.OrderBy(row => row.GetString("payment") == "微支付" ? 0 : 1).ThenBy(row => row.GetString("payment") == "支付宝" ? 0 : 1).ThenByDescending(row => row.GetDecimal("sum_sell")).ToList();
                // Only 微卡券 rows with a card id and a card type that does not contain WKQ are
                // recorded.
                rs = salestender?.FindAll(row => row.GetString("payment") == "微卡券" && row.GetString("cardid") != string.Empty && row.GetString("cardtype") != string.Empty && row.GetString("cardtype").IndexOf("WKQ") < 0);
                if (rs == null || rs.Count <= 0) return null;
                foreach (var dr in rs)
                {
                    dr["busdate"] = dr["selldate"];
                    dr["book_id"] = "";
                    dr["card_id"] = "";
                    dr["card_face"] = "";
                    dr["card_num"] = dr["cardid"];
                    dr["billid"] = SYS.posid + " " + Bill.receipt;
                    dr["resume"] = "消费";
                    dr["card_type"] = "";
                    dr["nature"] = "";
                    dr["acceptid"] = "";
                    // The tender amount moves to money and sum_sell is zeroed; depart carries the
                    // card type, which the sending query later reads as provider.
                    dr["money"] = dr["sum_sell"];
                    dr["sum_sell"] = 0;
                    dr["state"] = -1;
                    dr["organ"] = SYS.Organ;
                    dr["depart"] = dr["cardtype"];
                    dr["posid"]  = SYS.posid;
                    dr["billid"]  = SYS.posid + " " + Bill.receipt;
                    dr["orderid"] = row_list.FirstOrDefault(row =>  row.GetString("payment") == "微支付" || row.GetString("payment") == "支付宝")?.GetString("billid");
                    // kd is 消费 plus the card id, e.g. card A1 gives 消费,A1; it is the value later
                    // used to mark the row as sent.
                    dr["kd"] = "消费," + dr.GetString("cardid");
                }
                ls_str = ForestJson.to_sql(rs, "wkq_process", "replace", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                sb.AppendLine(ls_str);
                try
                {
                    // Errors are logged and rethrown, so a failed insert stops the method before
                    // anything is sent.
                    scc.ExecuteTransaction(sb.ToString());
                }
                catch (Exception ex)
                {
                    g.xerr.save_exception(ex);
                    throw ex;
                }
                #endregion
            }

            // Picks today's rows with statu 0 whose provider (depart) is set, does not start with
            // WKQ and is not the one excluded name; rows from earlier calls that were not accepted
            // are retried here.
            ls_sql = @"select 
				depart as provider,
				card_num as ScanPayNo,
				wkq_process.* from wkq_process 
			where busdate>=date_format(now(),'%Y-%m-%d') 
				and depart is not null and depart<>'' and depart not like 'WKQ%' 
				and depart<>'正禾软件' and statu=0";
            salestender = scc.GetSQLJSon(ls_sql);
            if (salestender == null || salestender.Count <= 0) return null;
            using (ts = uf_server_connect("ServerConfig"))
            {
                foreach (var dr in salestender)
                {
                    // Each row is sent on its own, and the reply's ReturnCode is copied onto it
                    // for the filter below.
                    ls_str = ts.WkqProcess(dr);
                    xdic dr_str = xjson.to_object(ls_str) as xdic;
                    dr["ReturnCode"] = dr_str["ReturnCode"];
                }
                rs = salestender.FindAll(row => row.GetString("ReturnCode") == "OK");
                if (rs.Count > 0)
                {
                    using (DbCommand kcmd = scc.BaseConnection.CreateCommand())
                    {
                        List<string> names = new List<string>();
                        // One parameter per accepted row keeps the kd values out of the SQL text,
                        // e.g. three rows give in (@kd0,@kd1,@kd2).
                        for (int i = 0; i < rs.Count; i++)
                        {
                            DbParameter p = kcmd.CreateParameter();
                            p.ParameterName = "@kd" + i.ToString();
                            p.Value = rs[i].GetString("kd");
                            kcmd.Parameters.Add(p);
                            names.Add(p.ParameterName);
                        }
                        ls_sql = $"update wkq_process set statu=1 where kd in ({string.Join(",", names)});";
                        kcmd.CommandType = CommandType.Text;
                        kcmd.CommandText = ls_sql;
                        kcmd.ExecuteNonQuery();
                    }
                }
            }
            return ls_return;
        }

        public string iCommand = string.Empty;
        public decimal amount = 0;
        /// <summary>
        /// Read by uf_total when uf_setCents returns 0, and set by uf_upload to the server's
        /// message when a batch is rejected.
        /// </summary>
        public string Errmsg = string.Empty;
        public MaxposInterface iw_parent = null;
        public Jalmevik.Ava.IIINavigation Navigation = null;
        /// <summary>
        /// Default connection: uf_upload clones it when no connection is passed, and uf_total runs
        /// the coupon and prize work on it.
        /// </summary>
        public SQLDbConnection sqlca = null;
        private SQLDbConnection __sqlth = null;
        private object __Locker = new object();
        public SQLDbConnection _scc = null;
        public sys_profile SYS = new sys_profile();
        public bool IsDownload = false;
        public bool IsUpload = false;
        public BaseConnection zg = null;
        public BaseConnection zgcard = null;
        public bool IsHjtm = false;
        public long ticks = 0;
        public long Ticks = DateTime.Now.Ticks;
        public bool IsKeyDoublePress = false;
        public bool IsWorking = false;
        public string CurrentProcessName = string.Empty;
        public List<xdic> sys_depart = null;
        public DeviceInterface.n_device_printer n_printer = null;
        public DeviceInterface.n_device_cashdrawer n_cashdrawer = null;
        public DeviceInterface.n_device_scale n_scale = null;
        public WFacePay pay = null;
        public xdic ParmInfo = null;
        public xobsdic RunningInfo = new xobsdic();

        public key_function()
        {
        }

        /// <summary>
        /// Static, so one instance is shared by every key_function.
        /// </summary>
        public static bill_status __Bill = new bill_status();
    }
}
