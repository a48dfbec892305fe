using Avalonia.Controls;
using g;
using Velvovio;
using SSPOS;
using Jalmevik.Forest.Maxpos.DeviceInterface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        public int uf_itemdiscount(long __id, int __lastrow)
        {
            string ls_sql = string.Empty;
            System.Data.IDataReader dr = null;
            decimal ld_sum_sell = 0.00m;
            decimal ld_agio = 100.00m;
            decimal ld_discount = 0.00m;
            decimal ld_org_sum = 0.00m;
            decimal ld_discountrate = 100.00m;
            decimal lda_sum = 0.00m;
            string ls_disc = string.Empty;
            string ls_code = string.Empty;

            if (__id <= 0) return 0;
            if (__lastrow < 1) return 0;
            if (iCommand == string.Empty) return 0;
            if (!base_function.IsNumber(iCommand)) return 0;
            ld_discountrate = decimal.Parse(iCommand);
            if (ld_discountrate > 100 || ld_discountrate < 10)
            {
                Errmsg = "商品折扣率错误!";
                goto typeEnd;
            }
            ls_sql = string.Format("select sum_sell,agio,discount,ifnull(disc_info,''),code from salesitems where id={0} and line_no={1}", __id, __lastrow);
            using (dr = this.sqlca.GetTableReader(ls_sql))
            {
                if (dr.Read())
                {
                    ld_sum_sell = dr.IsDBNull(0) ? 0.00m : dr.GetDecimal(0);
                    ld_agio = dr.IsDBNull(1) ? 100.00m : dr.GetDecimal(1);
                    ld_discount = dr.IsDBNull(2) ? 0.00m : dr.GetDecimal(2);
                    ls_disc = dr.IsDBNull(3) ? string.Empty : dr.GetString(3);
                    ls_code = dr.IsDBNull(4) ? string.Empty : dr.GetString(4);
                    ld_org_sum = ld_sum_sell;
                }
            }
            if (ld_discount >= (decimal)0.1m && ls_disc != string.Empty)
            {
                Errmsg = "商品已做过折让,不允许做折扣!";
                goto typeEnd;
            }

            if (ld_agio == 0) ld_agio = 100m;
            if (ld_agio > 100.00m || ld_agio <= 0.00m)
            {
                Errmsg = "商品当前折扣率异常!";
                goto typeEnd;
            }

            lda_sum = Math.Round(ld_sum_sell / (ld_agio * (decimal)0.01), 2);
            ld_sum_sell = Math.Round(lda_sum * ld_discountrate * (decimal)0.01, 2);

            ls_sql = string.Format(@"select agio * 1.000 as agio from pop_info where pop_info.code='{0}' 
					and pop_info.bill_type='商品自主打折促销'
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
					and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.starttime<=date_format(now(),'%H:%i')
					and pop_info.endtime>=date_format(now(),'%H:%i')", ls_code);
            using (dr = sqlca.GetTableReader(ls_sql))
            {
                if (dr.Read())
                {
                    //系统是有允许的促销折扣
                    ld_agio = dr.IsDBNull(0) ? -1m : dr.GetDecimal(0);
                    if (ld_agio > ld_discountrate)
                    {
                        if (CurrentProcessName == "生鲜自主打折")
                        {
                            Errmsg = "折扣率超出允许范围,不允许进行本项操作";
                            goto typeEnd;
                        }
                        if (!uf_checkpur("ue_key_itemdiscount")) return 0;
                    }
                    else
                    {
                        if (CurrentProcessName != "生鲜自主打折")
                        {
                            if (this.SYS.corpid == "501576")
                            {
                                if (!uf_checkpur("ue_key_itemdiscount")) return 0;
                            }
                        }
                    }
                }
                else
                {
                    if (CurrentProcessName == "生鲜自主打折")
                    {
                        Errmsg = "当前商品不允许进行本项操作";
                        goto typeEnd;
                    }
                    if (!uf_checkpur("ue_key_itemdiscount")) return 0;
                }
            }
            ls_sql = string.Format("update salesitems set sum_sell={2},sell_price=round({2}/amount,2),agio={3},selltype=32 where id={0} and line_no={1}", __id, __lastrow, ld_sum_sell.ToString("0.00"), ld_discountrate.ToString("0.00"));
            try
            {
                this.sqlca.ExecuteTransaction(ls_sql);
                Bill.total = Bill.total - (ld_org_sum - ld_sum_sell);
                Bill.pay_total = Bill.pay_total - (ld_org_sum - ld_sum_sell);
            }
            catch (Exception e)
            {
                xerr.save_exception($"{this.SYS.corpid}-{this.SYS.Organ}\r\n\r\n{e.Message}\r\n\r\n{ls_sql}\r\n\r\n{e.StackTrace}");
                xerr.save_exception(e);
                Errmsg = e.Message;
                goto typeEnd;
            }
            uf_reload_billinfo(__id, null, true);
            return 1;
        typeEnd: { }
            if (dr != null)
            {
                if (!dr.IsClosed)
                {
                    dr.Close();
                }
            }
            uf_errorwait(Errmsg);
            return 0;
        }

        public int ue_key_itemrebate()
        {
            string ls_sql = string.Empty;
            System.Data.IDataReader dr = null;
            decimal ld_sum_sell = 0.00m;
            decimal ld_org_sum = 0.00m;
            decimal ld_agio = 100.00m;
            decimal ld_discount = 0.00m;
            decimal ld_newdiscount = 0.00m;
            string ls_disc = string.Empty;
            xdic x = null;
            decimal ld_itemrebate;
            ld_itemrebate = 0;

            if (Bill.id <= 0) return 0;
            if (Bill.lastrow < 1) return 0;
            if (iCommand == string.Empty) return 0;
            if (!base_function.IsNumber(iCommand)) return 0;
            ls_sql = $"select sum_sell,agio,discount,ifnull(disc_info,'') as disc_info from salesitems where id={Bill.id.ToString()} and line_no={Bill.lastrow} and type not in ('作废','删除')";
            using (dr = this.sqlca.GetTableReader(ls_sql))
            {
                if (dr.Read())
                {
                    ld_sum_sell = dr.IsDBNull(0) ? 0.00m : dr.GetDecimal(0);
                    ld_agio = dr.IsDBNull(1) ? 100.00m : dr.GetDecimal(1);
                    ld_discount = dr.IsDBNull(2) ? 0.00m : dr.GetDecimal(2);
                    ls_disc = dr.IsDBNull(3) ? string.Empty : dr.GetString(3);
                    ld_org_sum = ld_sum_sell;
                }
            }
            ld_newdiscount = decimal.Parse(iCommand);
            ld_itemrebate = ld_newdiscount;
            if (ld_newdiscount >= ld_org_sum)
            {
                Errmsg = "商品折让金额错误!";
                goto typeEnd;
            }

            if (ls_disc != string.Empty)
            {
                ls_disc = $"{{{ls_disc}}}".Replace("#", "\"");
                x = xjson.to_object(ls_disc) as xdic;
                ld_itemrebate = ld_newdiscount + x.GetDecimal("itemrebate");
            }
            ld_sum_sell = Math.Round(ld_org_sum - ld_newdiscount, 1);
            ld_newdiscount = ld_discount + ld_newdiscount;
            ls_disc = $"#itemrebate#:{ld_itemrebate}";
            ls_sql = $"update salesitems set sum_sell={ld_sum_sell.ToString("0.00")},discount={ld_newdiscount.ToString("0.00")},disc_info='{ls_disc}',selltype=33,sell_price = round({ld_sum_sell.ToString("0.00")} / amount,2) where id={Bill.id.ToString()} and line_no={Bill.lastrow}";

            try
            {
                this.sqlca.ExecuteTransaction(ls_sql);
            }
            catch (Exception e)
            {
                xerr.save_exception($"{this.SYS.corpid}-{this.SYS.Organ}\r\n\r\n{e.Message}\r\n\r\n{ls_sql}\r\n\r\n{e.StackTrace}");
                xerr.save_exception(e);
                throw e;
            }
            uf_reload_billinfo(Bill.id, null, true);
            return 1;
        typeEnd: { }
            if (dr != null)
            {
                if (!dr.IsClosed)
                {
                    dr.Close();
                }
            }
            uf_errorwait(Errmsg);
            return 0;
        }

        public async Task<int> ue_key_logoff()
        {
            return await this.ue_key_logout();
        }

        public async Task<int> ue_key_logout()
        {
            string ls_sql = string.Empty;
            int li_row = 0;
            decimal ld_tender = 0.00m;
            string ls_file = NoName.ApplicationPath + "\\temp\\Logout.txt";
            xdic rs = null;

            if (this.iw_parent.SYS.OpeationType == string.Empty) this.iw_parent.SYS.OpeationType = "交班";
            if (File.Exists(ls_file)) File.Delete(ls_file);
            if (Bill.id > 0)
            {
#if DEBUG
                this.uf_errornowait("1:" + LapTimer.ExchangeTime().ToString());
#endif
                ls_sql = $"select 1 from salesitems where id={Bill.id} and type in ('单品销售','退货','赠送') ";
                if (sqlca.Exists(ls_sql))
                {
                    this.uf_errorwait("当前已录入商品，不允许交班！");
                    return 0;
                }
                ls_sql = $"select count(*) from salesitems where id={Bill.id}";
                var li_amount = this.sqlca.GetDecimal(ls_sql);
                if (li_amount != 0)
                {
                    ls_sql = this.uf_gettotal(ref ld_tender, "作废");
                    ls_sql = ls_sql + $@"update sell_waste_day set type='删除' where receipt='{Bill.receipt}' and type<>'授权操作';
						update sales set Suspend = 8 where id={Bill.id};update sales_bak set Suspend = 8 where id={Bill.id};";
#if DEBUG
                    this.uf_errornowait("A:" + LapTimer.ExchangeTime().ToString());
#endif
                    try
                    {
                        this.sqlca.ExecuteTransaction(ls_sql);
                    }
                    catch (Exception e)
                    {
                        this.uf_errorwait(e);
                        return 0;
                    }
#if DEBUG
                    this.uf_errornowait("B:" + LapTimer.ExchangeTime().ToString());
#endif
                }
            }
            this.uf_operator_log("交班1", "");
            ls_sql = "select count(*) from sales where suspend>0 and Suspend < 8 and Suspend<>5";
            li_row = this.sqlca.GetInt32(ls_sql);
            if (li_row > 0)
            {
                this.uf_errorwait("当前存在交易挂帐，不允许交班！");
                return 0;
            }
            this.uf_operator_log("交班2", "");
            ls_sql = $@"INSERT INTO sell_waste_day( Corpid,Selldate, Posid, Receipt, Receid, Depart, Code, Amount, Sum_Sell,
	 Discount, Price, Agio,zg_agio,Type, region,Seller,selltype, Cardid,barcode,uncode,payment,kd)
select
	'{this.iw_parent.SYS.corpid}' as Corpid,
	now(6) as selldate,
	'{this.iw_parent.SYS.posid}' as posid,
	null as receipt,
	'{this.iw_parent.SYS.receid}' as receid,
	null as depart,
	null as code,
	null as amount,
	null as sum_sell,
	null as discount,
	null as price,
	null as agio,
	null as zg_agio,
	'交班',
	null as region,
	null as seller,
	0 as selltype,
	null as cardid,
	null as barcode,
	null as uncode,
	null as payment,
	uuid();
";
            ls_sql = ls_sql + ls_sql.Replace("sell_waste_day", "sell_waste_bak");
            ls_sql = ls_sql + $@"update sales set suspend = 9 
				where not exists(select 1 from salesitems where salesitems.id=sales.id)
					and not exists(select 1 from salestender where salestender.id=sales.id);
replace into sell_waste_day(corpid,selldate,posid,receipt,receid,class,depart,code,amount,sum_sell,discount,price,agio,zg_agio,type,region,seller,selltype,client,cardid,card_face,barcode,uncode,payment,billid,kd,selltime)
	select corpid,selldate,posid,receipt,receid,class,depart,code,amount,sum_sell,discount,price,agio,zg_agio,type,region,seller,selltype,client,cardid,card_face,barcode,uncode,payment,billid,kd,selltime from sell_waste_bak
		where selldate>=date_format(now(),'%Y-%m-%d') and selldate<date_add(now(),interval 1 day) and 1<>1;
replace into account_card(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd)
	select busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd from account_card_bak
		where busdate>=date_format(now(),'%Y-%m-%d') and busdate<=date_add(now(),interval 1 hour);
update vip_hmcx set statu=0 where busdate>=date_format(now(),'%Y-%m-%d');
";
            this.uf_operator_log("交班3", "");
            try
            {
                this.sqlca.ExecuteTransaction(ls_sql);
            }
            catch (Exception e)
            {
                this.uf_errorwait(e);
                return 0;
            }
            ls_sql = "select 1 from sales where selldate>=date_format(now(),'%Y-%m-%d') and selldate<date_add(now(),interval 1 day);";
            if (sqlca.Exists(ls_sql))
            {
                ls_sql = @"truncate table sales;
replace into sales select * from sales_bak order by id desc limit 1;
replace into sales select * from sales_bak where selldate>=date_format(now(),'%Y-%m-%d');
replace into sales select * from sales_bak order by id desc limit 1;";
                try
                {
                    this.sqlca.Execute(ls_sql);
                }
                catch (Exception e)
                {
                    this.uf_errorwait(e.Message);
                    return 0;
                }
            }
            this.uf_operator_log("交班4", "");
            uf_errornowait("正在交班1......");
            var li_loop = 0;
            List<xdic>? rs_ = null;
            do
            {
                System.Threading.AutoResetEvent? signal = new System.Threading.AutoResetEvent(false);
                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.CurrentThread.IsBackground = true;
                    try
                    {
                        SYS.ValiTime = DateTime.Now;
                        if (IsUpload) System.Threading.Thread.Sleep(2000);
                        try
                        {
                            using (var c = sqlca.Clone() as SQLDbConnection)
                            {
                                c.Open();
                                uf_salesitems_supply(c, zgcard, null);
                            }
                        }
                        catch (Exception e) { xerr.save_exception(e); }
                        ue_key_upload();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                    finally
                    {
                        if (signal != null)
                        {
                            try { signal.Set(); } catch { }
                        }
                    }
                }).Start();
                signal.WaitOne(1000 * 20);
                signal.Close();
                signal = null;
                ls_sql = "select count(distinct receipt) as nums,sum(case when type in ('付款','找钱') then sum_sell else 0 end) as sum_sell from sell_waste_day where type in ('单品销售','退货','更正','赠送','付款','找钱') ";
                rs_ = sqlca.GetSQLJSon(ls_sql);
                if (rs_ != null && rs_.Count > 0 && rs_.FirstOrDefault().GetDecimal("nums") > 0)
                {
                    if (li_loop < 3)
                        li_loop += 1;
                    else
                    {
                        this.uf_errorwait("有单机数据未上传!");
                        break;
                    }
                    continue;
                }
                break;
            } while (true);
            rs = rs_?.FirstOrDefault();

            this.uf_operator_log("交班5", "");
            if (this.iw_parent.SYS.OpeationType == null || this.iw_parent.SYS.OpeationType == string.Empty) this.iw_parent.SYS.OpeationType = "交班";
            uf_errornowait("正在" + this.iw_parent.SYS.OpeationType + "......");
            this.uf_operator_log("交班6", "");
            try
            {
                if (iw_parent.SYS.posetup["IsOtherPayRunning"] != "YES") iw_parent.n_cashdrawer?.uf_opendrawer();
            }
            catch { }
            this.uf_operator_log("交班7", "");
            try
            {
                iw_parent.n_printer.uf_print_outmsg(rs);
            }
            catch { }
            this.uf_operator_log("交班8", "");
            if (this.iw_parent.SYS.OpeationType == null || this.iw_parent.SYS.OpeationType != "关机")
            {
                SessionInfo.sInfo.Remove("access_token");
                SessionInfo.Save(SessionInfo.sInfo);
                var pType = SessionInfo.sInfo.GetString("pType");
                switch (pType)
                {
                    default: iw_parent?.SetMain(new SSPOS.MaxposPage()); break;
                    case "移动收银机": iw_parent?.SetMain(new SSPOS.MobilePage()); break;
                }
            }
            this.uf_operator_log("交班9", "");
            return 1;
        }

#if DEBUG
        /// <summary>
        /// Debug timing of ue_key_logout: milliseconds since the previous ExchangeTime call.
        /// </summary>
        private static class LapTimer
        {
            private static long __last = DateTime.Now.Ticks;
            public static long ExchangeTime()
            {
                long now = DateTime.Now.Ticks;
                return (now - System.Threading.Interlocked.Exchange(ref __last, now)) / TimeSpan.TicksPerMillisecond;
            }
        }
#endif

        public async Task<int> ue_key_price()
        {
            string ls_code = string.Empty;
            decimal ld_amount = 0.00m;
            decimal ld_sum_sell = 0.00m;
            int li_line_no = 0;
            int li_isplu = 0;
            decimal ld_comm_price = 0.00m;
            string ls_barcode = string.Empty;
            string ls_nature = string.Empty;
            if (Bill.id <= 0 || Bill.lastrow <= 0)
            {
                this.uf_errornowait("未录入商品");
                return 0;
            }
            if (Bill.state > 1)
            {
                string ls_staname = this.uf_get_staname(Bill.state);
                this.uf_errorwait("当前处于" + ls_staname + "状态,不允许进行此项操作");
                return 0;
            }
            xdic? x;
            if ((x = await this.iw_parent.ShowDialog<w_invoice>()) == null)
            {
                return 0;
            }

            iCommand = x.GetString("txtInfo");
            string ls_sql;
            if (!base_function.IsNumber(iCommand))
            {
                this.uf_errornowait("价格输入错误");
                return 0;
            }
            decimal ld_price = decimal.Parse(iCommand);
            if (ld_price <= 0)
            {
                this.uf_errornowait("价格输入错误");
                return 0;
            }
            if (ld_price > 9999999)
            {
                this.uf_errornowait("价格输入错误");
                return 0;
            }
            ls_sql = $@"select 
					salesitems.line_no,
					commodity.code,
					(case when ifnull(salesitems.barcode,'')='' then salesitems.code else salesitems.barcode end) as barcode, 
					commodity.nature,
					commodity.price,
					salesitems.amount,
					salesitems.sum_sell,
					ifnull(salesitems.isplu,0) as isplu
				from salesitems,commodity 
			where salesitems.id={Bill.id} 
				and salesitems.line_no={Bill.lastrow} 
				and salesitems.type not in ('作废','删除')
				and commodity.code=salesitems.code 
				and commodity.state<>'禁用'";
            using (var dr = this.sqlca.GetReader(ls_sql))
            {
                if (dr.Read())
                {
                    li_line_no = dr.IsDBNull(0) ? 0 : dr.GetInt32(0);
                    ls_code = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
                    ls_barcode = dr.IsDBNull(2) ? string.Empty : dr.GetString(2);
                    ls_nature = dr.IsDBNull(3) ? string.Empty : dr.GetString(3);
                    ld_comm_price = dr.IsDBNull(4) ? 0 : dr.GetDecimal(4);
                    ld_amount = dr.IsDBNull(5) ? 0 : dr.GetDecimal(5);
                    ld_sum_sell = dr.IsDBNull(6) ? 0 : dr.GetDecimal(6);
                    li_isplu = dr.IsDBNull(7) ? 0 : dr.GetInt32(7);
                }
            }
            if (ld_comm_price > 0m)
            {
                this.uf_errorwait("仅联营号商品才能使用联营单价功能!");
                return 0;
            }
            var best = uf_modify_amou(this.sqlca, li_line_no, ls_code, ls_barcode, ld_amount, ld_sum_sell, ld_price, 0, li_isplu, true, Bill.vip_type, "price");
            if (best == null || best is not List<xdic>)
            {
                this.uf_errorwait("提取收银结果失败!");
                return 0;
            }

            this.iw_parent?.DisplayItemInfo(best);
            this.iw_parent?.DisplayTotalInfo(Bill.ExportJson());
            return 1;
        }

        public int ue_key_quantity()
        {
            return this.ue_key_amount();
        }

        public async Task<int> ue_key_reprint()
        {
            return await this.ue_key_billrecur();
        }
    }
}
