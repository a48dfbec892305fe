/*
 * Loads a stored sale into the shared Bill object and implements cashier hotkeys that act on the
 * bill's last line: near-expiry repricing, quantity change (typed or read from a weighing scale),
 * and bank card payment. LoadReceiptInfo fills Bill from the sales header and from totals over
 * salesitems and salestender. The hotkey handlers then use Bill.id and Bill.lastrow to address the
 * line they change, write through sqlca, and refresh totals and the parent window. The handlers
 * return 1 on success and 0 after showing a message, and every text value put into SQL goes
 * through uf_quote_text.
 */
using g;
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Drawing.Printing;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Jalmevik.Ava;
using Jalmevik.Forest.Maxpos;
using static SSPOS.Hot.basicTableParameter;

namespace Jalmevik.Forest.Maxpos {
public partial class key_function 
{
	/// <summary>
	/// Each read checks the cached connection and replaces it with a newly opened clone of sqlca
	/// when it is null or its base connection is not Open, so a dropped connection is reopened on
	/// the next use; the setter stores a value without opening it.
	/// </summary>
	public SQLDbConnection sqlth{
		get{
			if(__sqlth==null || __sqlth.BaseConnection.State != System.Data.ConnectionState.Open){
				__sqlth=sqlca.Clone() as SQLDbConnection;
				__sqlth.Open();
			}
			return __sqlth;
		}
		set{__sqlth = value;}
	}
	public bill_status Bill
	{
		get {return __Bill;}
		set {__Bill = value;}
	}

	/// <summary>
	/// Returns null on every path; the result is carried in Bill. obj may be a connection, null, or
	/// an already-read sales row as xdic.
	/// </summary>
	public virtual object LoadReceiptInfo(object obj,string as_receipt,string as_func="",bool ab_doit=false)
	{ // 读取当前小票信息 小票读取
		
		string ls_sql = string.Empty ,ls_mbshy = string.Empty,ls_date_from=string.Empty;
		List<xdic> ldsc_list=null;
		string ls_roomid = string.Empty;
		
		 xdic ldsc_d=null;
		SQLDbConnection ldba_trans=null;
		decimal ll_rate;
		long ll_receipt;
		// Example: as_receipt "1005" equal to Bill.receipt with ab_doit false only sets Bill.id to
		// 1005 and returns; a non-numeric receipt here makes long.Parse throw.
		if((as_receipt==Bill.receipt || as_receipt==string.Empty) && !ab_doit) {
			if (as_receipt != string.Empty)
			{
				Bill.id = long.Parse(as_receipt);
			}
			return null ; //处理前小票号和处理后小票号一样，不处理
		}
		// A null obj falls back to sqlca. When obj is an xdic row, ldba_trans stays null: the
		// member lookups use sqlca, and the item totals and the paid amount are not recomputed.
		if(obj is SQLDbConnection || obj==null ){
			ldba_trans=obj as SQLDbConnection;
			if(ldba_trans==null)ldba_trans=sqlca;
			// A receipt that fails to parse leaves ll_receipt at 0, so the query looks for id 0
			// and normally finds no row, which throws.
			long.TryParse(as_receipt, out ll_receipt);
			ls_sql="select * from sales where id="+ll_receipt ;
			ldsc_list = ldba_trans.GetSQLJSon(ls_sql) ;
			if(ldsc_list==null || ldsc_list.Count<=0)throw new Exception("读取当前小票号失败!");
			ldsc_d=ldsc_list[0];
		}
		else if(obj is xdic ){
			ldsc_d=(obj as xdic);
		}

		Bill.id = ldsc_d.GetLong("id") ;
		Bill.receipt = as_receipt ;
		Bill.receid=ldsc_d.GetString("receid");
		Bill.selldate = ldsc_d.GetDateTime("selldate") ; 
		Bill.posid = ldsc_d.GetString("posid") ;
		Bill.seller = ldsc_d.GetString("seller");
		Bill.vip = ldsc_d.GetString("cardid") ;
		Bill.card_face=ldsc_d.GetString("card_face");
		Bill.cardtype=ldsc_d.GetString("cardtype");
		Bill.vip_type=Bill.cardtype;
		// Suspend 8 or 9 marks a finished trade. The Bill fields above are already overwritten by
		// then; the two certify functions clear Bill.id and leave quietly, and any other caller
		// gets an exception.
		if(ldsc_d.GetInt32("suspend")==9 || ldsc_d.GetInt32("suspend")==8){
			if(as_func=="CANCELTRADECERTIFY" || as_func=="FINISHCERTIFY"){
				Bill.id=0;
				return null;
			}
			throw new Exception("该小票已完成交易,不允许重复使用!");
		}
		
		//读取卡折扣
		uf_card_discount(ldba_trans);
		ll_rate=Bill.skyh;
        Bill.skyh=ll_rate;

		// The member type's nature is read only when the card has a type; the fallback to sqlca
		// keeps the xdic path working without a connection.
		if(Bill.vip_type!=null && Bill.vip_type!=string.Empty){
			ls_sql= string.Format("select nature from vip_type where type='{0}' ",uf_quote_text(Bill.vip_type)) ;
			ls_mbshy=(ldba_trans ?? sqlca).GetString(ls_sql) ;
			Bill.nature = ls_mbshy ;
            //读取会员有效期
            if (SYS.posetup["VIP_DATECTRL"] == "YES")
            {
                // A card with no stop date is treated as stopping on 2099-12-31, so it never
                // expires; a stop date before today turns off Bill.ib_agio.
                ls_sql = string.Format("select date_format(ifnull(stopdate,'2099-12-31'),'%Y-%m-%d') as stopdate from vip_cards where card_id='{0}' ",uf_quote_text(Bill.vip));
                ls_date_from = (ldba_trans ?? sqlca).GetString(ls_sql);
                if (g.xapi.IsDateTime(ls_date_from))
                {
                    if (DateTime.Parse(ls_date_from) < DateTime.Today)
                        Bill.ib_agio = false;
                }
            }
			
		}
		Bill.ReturnGoods=ldsc_d.GetInt32("returngoods");
		Bill.rebate=ldsc_d.GetDecimal("rebate");
		Bill.discount=ldsc_d.GetDecimal("discount");
		ls_roomid = ForestJson.GetItem(ldsc_d,("roomid"));
		Bill.Line_no = ldsc_d.GetInt32("line_no");
		// A room id of 盘点 switches the global status into stocktaking, which ue_key_amount checks
		// to relax its quantity rules.
		if(ls_roomid=="盘点") SYS.sys_status="盘点" ;

		// One row of aggregates: the total of lines not voided or deleted, the highest line
		// number, and 赠送 when any line has that type (the max over type-or-empty).
		ls_sql = "select " + 
			string.Format(" sum(case when type in ('作废','删除') then 0 else sum_sell end),max(line_no),max(case when type='{0}' then type else '' end)" ,"赠送" ) +
			" from salesitems where id={0}" ;	
		ls_sql = string.Format(ls_sql,Bill.id) ;
		if(ldba_trans!=null){
			using(var xdr=ldba_trans.GetTableReader(ls_sql)){
				if(xdr.Read()) { //情况只会一行 直接读取第一行
					Bill.total = (xdr.IsDBNull(0)?0:xdr.GetDecimal(0)) ;
					// The payable amount applies the discount percent and subtracts the rebate.
					// The 0.0001 nudge lifts exact halves above the midpoint before banker's
					// rounding: total 100, discount 95, rebate 2 gives 93.0001, which rounds to
					// 93.00, and 10.125 becomes 10.1251, which rounds to 10.13.
					Bill.pay_sum = Math.Round(Bill.total * Bill.discount * .01m - Bill.rebate+0.0001m,2);
                    switch(SYS.posetup["price_bit_cutfs"])
                    {
                        case "向下取整":
                            // Truncates to one decimal place: 93.57 becomes Truncate(935.7) = 935,
                            // times 0.10, giving 93.50.
                            Bill.pay_total = Math.Truncate(Bill.pay_sum*10.00m)*0.10m;
                            break;
                        default:
                            Bill.pay_total = Math.Round(Bill.pay_sum + 0.001m, 2);
                            break ;
                    }

					// An empty bill gives lastrow 0, which the hotkeys read as no goods entered.
					Bill.lastrow = xdr.IsDBNull(1)?0:xdr.GetInt32(1);
					Bill.selltype = xdr.IsDBNull(2)?string.Empty:xdr.GetString(2);
					
				}
			}
			ls_sql=string.Format("select sum(sum_sell) from salestender where id={0}",Bill.id);
			Bill.paid=ldba_trans.GetDecimal(ls_sql);
		}

		// A return bill (ReturnGoods -1) forces state 4; any other bill keeps its previous state.
		// ue_key_amount refuses to run for states above 1.
		Bill.state = (Bill.ReturnGoods ==-1 ? 4 : Bill.state) ;
		return null;
	}


	/// <summary>
	/// Reprices the bill's last line that is not voided or deleted, by one of two rules chosen by
	/// that line's sell type.
	/// </summary>
	public int ue_key_advent()
	{ //快捷键2 按临期时间打折 (快捷键)
		string ls_code = string.Empty ;
		decimal ld_new=0 ;
		string lsc_sql;
		IDataReader ldsr_1=null;
		decimal ld_amount=0;
		decimal ld_sum_sell=0;
		int ll_buyfs=0;
		decimal ld_memprice=0;
		decimal ld_cost_price=0,ld_single_buynum=0;
		int li_amount_type=0;
		if(Bill.id<=0 || Bill.lastrow<=0) {
			uf_errornowait("未录入商品");
			return 0;
		}
		lsc_sql=string.Format("select code,amount,sum_sell,selltype from salesitems where id={0} and line_no={1} and type not in ('作废','删除')",Bill.id,Bill.lastrow);
		using(ldsr_1=sqlca.GetTableReader(lsc_sql)){
			if(ldsr_1.Read()){
				ls_code=ldsr_1.IsDBNull(0)?string.Empty:ldsr_1.GetString(0);
				ld_amount=ldsr_1.IsDBNull(1)?0:ldsr_1.GetDecimal(1);
				ld_sum_sell=ldsr_1.IsDBNull(2)?0:ldsr_1.GetDecimal(2);
				// A null sell type counts as 0, which never matches 祈福款, so such a line takes the
				// near-expiry promotion branch.
				ll_buyfs=ldsr_1.IsDBNull(3)?0:(int)ldsr_1["selltype"];
			}
		}
		if(ll_buyfs==(int)SalesType.祈福款){
			lsc_sql=string.Format("select price,memprice from commodity where code='{0}'",uf_quote_text(ls_code));
			using(ldsr_1=sqlca.GetTableReader(lsc_sql)){
				if(ldsr_1.Read()){
					ld_memprice=ldsr_1.IsDBNull(0)?0:ldsr_1.GetDecimal(0);
					ld_cost_price=ldsr_1.IsDBNull(1)?0:ldsr_1.GetDecimal(1);
				}
			}
			// The quantity passed on is the sum over all active lines with the same code, so the
			// price lookup sees the whole quantity on the bill rather than only the last line.
			ld_amount=sqlca.GetDecimal("select sum(amount) from salesitems where id={0} and code='{1}' and type not in ('作废','删除') ",Bill.id.ToString(),uf_quote_text(ls_code));
			ld_new=uf_getprice(ls_code,ref ld_memprice,ref ld_cost_price,ref ld_single_buynum,ld_amount,ref li_amount_type,ref ll_buyfs);
			if(ld_new>0){
				// The line is rewritten with the returned unit price, both values rounded to
				// cents, and with whatever sell type uf_getprice left in ll_buyfs.
				lsc_sql=string.Format(
					@"update salesitems set sum_sell = round(amount*{2},2),sell_price={2},discount=round(amount*price - amount * {2},2),selltype={3}
						where salesitems.id={0} and salesitems.line_no={1}" , Bill.id , Bill.lastrow ,ld_new,ll_buyfs);
				try{sqlca.ExecuteTransaction(lsc_sql);}
				catch(Exception er){uf_errorwait(er); return 0;}
				
				uf_reload_billinfo();
			}
		}
		else{
			// Finds the near-expiry promotion valid today for this code: either a fixed special
			// price or an agio percent of the list price, where agio must be at least 20. It must
			// also be open to all members (empty vip_type) or list the bill's member type, and the
			// earliest end date wins. Example: list price 10 and agio 70 give 7.00.
			lsc_sql = string.Format(
				@"select (case when pop_info.spec_price>0 then pop_info.spec_price else round(commodity.price * pop_info.agio * 0.01,2) end) as spec_price from pop_info,commodity 
					where pop_info.code='{0}' and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and commodity.code='{0}'
							and pop_info.startdate<=date_format(now(),'%Y-%m-%d') 
							and (pop_info.spec_price>0 or pop_info.agio>=20) 
							and pop_info.bill_type='临期商品促销'
							and ((pop_info.vip_type like '%{1}%' and '{1}'<>'') or pop_info.vip_type='')
						order by pop_info.enddate asc limit 1"  , uf_quote_text(ls_code),uf_quote_text(Bill.vip_type));
			ld_new=sqlca.GetDecimal(lsc_sql);


			// The promotion applies only if it lowers the line total. Example: amount 2, sum_sell
			// 20 and new price 7 give 20 > 14, so the line becomes 14 with sell type 4.
			if(ld_new>0 && ld_sum_sell>ld_amount*ld_new){
				lsc_sql=string.Format(
					@"update salesitems set sum_sell=amount * {2},sell_price={2},discount=amount * price - amount * {2},selltype=4
						where id={0} and line_no={1};" ,
						Bill.id , Bill.lastrow , ld_new);

				try{sqlca.ExecuteTransaction(lsc_sql);}
				catch(Exception er){uf_errorwait(er); return 0;}
				
				uf_reload_billinfo();
			}
		}

		// Also returns 1 when no promotion or price applied and nothing changed.
		return 1;
	}

	/// <summary>
	/// Changes the last line's quantity, either from the typed command text iCommand or from the
	/// scale for weighed goods, then recalculates promotions and refreshes the display.
	/// </summary>
	public int ue_key_amount()  
	{ //快捷键3 修改商品数量 ( 快捷键 & 命令行 )
		decimal ld_amount_old=0, ld_amount, ld_weight, ld_sum_sell=0;
		string ls_code = string.Empty, ls_barcode = string.Empty;
		string ls_plu = string.Empty,ls_unit=string.Empty,ls_type=string.Empty,ls_disc_info=string.Empty;
		string lsc_sql;
		decimal ld_ysh;
		decimal ld_skyh=0;
		int ll_selltype=0;
		int li_isplu=0;
		int li_unit=1;
		bool lb_rebate;
		decimal ld_pfprice=0.0m;
		ld_weight=0;
		if(Bill.id<=0 || Bill.lastrow<=0){
			return 0;
		}
		if(Bill.state>1){
			string state = uf_get_staname(Bill.state);
			uf_errorwait("当前处于" + state + "状态,不允许进行此项操作");
			return 0;
		}
		// The price column is non-zero only for 联营号 goods with commodity price 0 and is used only
		// for the line display at the end. jjfs is read into li_unit, where 0 marks weighed goods.
		lsc_sql =	string.Format(@"select salesitems.code,
					salesitems.barcode,
					salesitems.isplu,
					(case when commodity.nature='联营号' and commodity.price=0 then salesitems.price else 0 end) as price,
					salesitems.selltype,
					ifnull(salesitems.disc_info,''),
					salesitems.amount,
					commodity.jjfs,
					commodity.unit,
					salesitems.type,
					salesitems.isplu,
					salesitems.sum_sell
				from salesitems,commodity 
				where salesitems.id={0} and salesitems.line_no={1} and commodity.code=salesitems.code
					and salesitems.type not in ('作废','删除')" , Bill.id , Bill.lastrow);
		using(var sdr_1=sqlca.GetReader(lsc_sql)){
			if(sdr_1.Read()){
				ls_code=sdr_1.IsDBNull(0)?string.Empty:sdr_1.GetString(0);
                ls_barcode = sdr_1.IsDBNull(1) ? string.Empty : sdr_1.GetString(1);
                li_isplu = sdr_1.IsDBNull(2) ? 0 : sdr_1.GetInt32(2);
                ld_pfprice = sdr_1.IsDBNull(3) ? 0.0m : sdr_1.GetDecimal(3);
                ll_selltype = sdr_1.IsDBNull(4) ? 0 : sdr_1.GetInt32(4);
                ls_disc_info = sdr_1.IsDBNull(5) ? string.Empty : sdr_1.GetString(5);
                ld_amount_old = sdr_1.IsDBNull(6) ? 0 : sdr_1.GetDecimal(6);
                li_unit = sdr_1.IsDBNull(7) ? 1 : sdr_1.GetInt32(7);
                ls_unit = sdr_1.IsDBNull(8) ? string.Empty : sdr_1.GetString(8);
                ls_type = sdr_1.IsDBNull(9) ? string.Empty : sdr_1.GetString(9);
                li_isplu = sdr_1.IsDBNull(10) ? 0 : sdr_1.GetInt32(10);
                ld_sum_sell = sdr_1.IsDBNull(11) ? decimal.Zero : sdr_1.GetDecimal(11);
			}
		}
		if(ls_code==string.Empty) {
			uf_errornowait("未录入商品");
			return 0;
		}
		if(ls_type=="作废") {
			uf_errornowait("更正商品不允许修改数量!");
			return 0;
		}
		if(li_isplu==2) {
			uf_errorwait("当前商品不允许修改数量!");
			return 0;
		}
		
		// The scale path is taken only when nothing is typed, the line is not PLU, the goods are
		// weighed, a scale is configured and present, and the store is not stocktaking.
		if(iCommand==string.Empty && li_isplu==0 && li_unit==0 && iw_parent.SYS.posetup["UseWeigthScale"] == "YES" && iw_parent.n_scale != null && iw_parent.SYS.sys_status != "盘点")
		{
			ld_weight = 0;
			// A background thread polls the scale up to 50 times, 80 ms apart (about 4 s). It
			// accepts a reading only when the status is normal and ReadTime falls within the last
			// 200 ms, and it resets ReadTime so the next attempt needs a fresh reading. The caller
			// waits at most 5 s, then nulls the signal so a late thread skips writing.
			AutoResetEvent signal = new AutoResetEvent(false);
			new Thread(()=>{
				System.Threading.Thread.CurrentThread.IsBackground=true;
				int li_num = 0;
				decimal ld_read = -1;
				iw_parent.n_scale.ReadTime = new DateTime(2000, 1, 1);
				while (li_num < 50)
				{
					if (signal == null)
						break;
					ld_read = iw_parent.n_scale.NetWeight;
					if (iw_parent.n_scale.status == "正常" && iw_parent.n_scale.ReadTime >= DateTime.Now.AddMilliseconds(-200))
					{
						iw_parent.n_scale.ReadTime = new DateTime(2000, 1, 1);
						if (ld_read >= 0)
							break;
					}
					Thread.Sleep(80);
					li_num++;
				}
				if (signal != null)
				{
					ld_weight = ld_read;
					signal.Set();
				}
			}).Start();
			signal.WaitOne(5000);
			signal.Close();
			signal = null;
			// No accepted reading leaves the initial -1, so a missing reading and a zero weight
			// both fail here.
			if (ld_weight <= 0) {
				uf_errornowait("电子称读取失败，请检查！");
				return 0;
			}
			ld_amount=ld_weight;
			if(iw_parent!=null){
				iw_parent?.SetStatusBarInfo(new xdic("status","重量:"+ld_weight.ToString("0.0000")));
			}
			else uf_errornowait("重量:"+ld_amount.ToString("0.000"));
		}
		else
		{
			if (iCommand == string.Empty)
				return 0;
			if (!base_function.IsNumber(iCommand))
			{
				uf_errorwait("无效的数量!");
				return 0;
			}
			ld_amount= decimal.Parse(iCommand) ;
			// A zero or negative typed quantity passes this check only while stocktaking.
			if (ld_amount <= 0 && iw_parent.SYS.sys_status != "盘点")
			{
				uf_errorwait("无效的数量!");
				return 0;
			}
			// For 8, 13 or 18 character barcodes, lowering the quantity needs the CS permission
			// unless stocktaking.
			if(ls_barcode.Length==13 || ls_barcode.Length==18 || ls_barcode.Length==8){
				if(ld_amount<ld_amount_old && !uf_checkpur("CS") && iw_parent.SYS.sys_status != "盘点")
				{
					uf_errorwait("无数量改小权限!");
					return 0;
				}
				
				if(ls_barcode.Length==13 || ls_barcode.Length==18)
				{
					// A price-embedded barcode is recognised when its first 7 characters equal
					// those of the item code; an item code shorter than 7 characters never matches.
					if (iw_parent.SYS.hjtm_fs == "商品编号" && ls_code.Length >= 7 && ls_barcode.Substring(0, 7) == ls_code.Substring(0, 7))
					{
						li_isplu = 0;
						if(SYS.posetup["sh_amou"]!="YES"){
							uf_errorwait("含价条码不允许修改数量!");
							return 0;	
						}
					}
					else if (iw_parent.SYS.hjtm_fs == "PLU" && base_function.IsNumber(ls_barcode))
					{
						// The PLU is the five characters after the first two: barcode
						// 2812345000012 gives 12345.
						ls_plu = ls_barcode.Substring(2, 5);
						if (sqlca.Exists("select 1 from sh_tld where code='{0}' and plu={1}", uf_quote_text(ls_code), ls_plu))
						{
							li_isplu = 0;
							if(SYS.posetup["sh_amou"]!="YES"){
								uf_errorwait("含价条码不允许修改数量!");
								return 0;	
							}
						}
					}
				}
			}
		}
			
		// Fractional quantities are allowed only for weighed goods or goods sold by 米; 1.5 of a
		// piece item is rejected.
		if(ld_amount!=Math.Floor(ld_amount) && li_unit!=0 && ls_unit!="米") {
			uf_errornowait("该商品数量不允许存在小数!");
			return 0;
		}
		// Accepted quantities run from 0.0001 to 10000 inclusive.
		if(ld_amount<0.0001m || ld_amount>10000m){
			uf_errornowait("商品数量错误!");
			return 0;
		}
		object ldsc_ds=null;
		switch(ll_selltype){
			case (int)SalesType.优惠商品2:
			case (int)SalesType.优惠商品3:
			case (int)SalesType.优惠商品4:
				lb_rebate=true;
				break;
			default:
				// IndexOf must be above 0, so itemrebate at the very start of disc_info does not
				// count.
				lb_rebate=ls_disc_info.IndexOf("itemrebate")>0;
				break;
		}
		if(lb_rebate){
			// The line is scaled at its current unit value. MySQL applies single-table UPDATE
			// assignments left to right, so sell_price uses the new values: sum_sell 30 over
			// amount 3 changed to 5 gives 50 and a sell price of 10.
			lsc_sql=string.Format("update salesitems set sum_sell=round(sum_sell / amount * {2},2),amount={2},IsPlu=0,sell_price=round(sum_sell / amount,2) where id={0} and line_no={1}",Bill.id,Bill.lastrow,ld_amount);
			sqlca.ExecuteTransaction(lsc_sql);
			lsc_sql=string.Format("select * from salesitems where id={0} and line_no={1}",Bill.id,Bill.lastrow);
			ldsc_ds=sqlca.GetSQLJSon(lsc_sql);
			uf_reload_billinfo(Bill.id,null,true);
		}
		else{
			int lastrow=Bill.lastrow;
			lsc_sql=string.Format("select * from salesitems where id={0} and line_no={1}",Bill.id,Bill.lastrow);
			var dlsc=sqlca.GetSQLJSon(lsc_sql);
			var ldsc=dlsc.FirstOrDefault();
			ldsc["amount_old"]=ldsc["amount"];
			// Lines of sell type 1 or below are repriced at list price (price 4, new amount 5
			// gives 20); others keep their current realized unit price. The old amount is kept for
			// uf_modify_amou.
			ldsc["sum_sell"]=ldsc.GetInt32("selltype")<=1?ldsc.GetDecimal("price")*ld_amount:ldsc.GetDecimal("sum_sell")/ldsc.GetDecimal("amount")*ld_amount;
			ldsc["amount"]=ld_amount;
			ldsc["status"]=1;
			ldsc_ds=uf_modify_amou(sqlca,ldsc, true,"","amount") ;
			if(ldsc_ds==null || !(ldsc_ds is List<xdic>)) {
				uf_errorwait("提取收银结果失败!");
				return 0;
			}
			// Clears the PLU flag on this line and on any later lines.
			lsc_sql=string.Format("update salesitems set isplu=0 where id={0} and line_no>={1};",Bill.id,lastrow);
			sqlca.ExecuteTransaction(lsc_sql);
		}
		
		// Rule promotions are recalculated. The card discount is recomputed only when that setting
		// is on; otherwise skyh is reset to 0.
		ld_ysh = uf_calculate_ms(null) ;
		if(SYS.posetup["刷卡优惠促销"]=="YES"){
			uf_card_discount(sqlca);
			ld_skyh=Bill.skyh;
		}
		Bill.skyh=ld_skyh;
		Bill.rulecut = ld_ysh ;
		iw_parent?.DisplayItemInfo(ldsc_ds) ;
		iw_parent?.DisplayTotalInfo(Bill.ExportJson(null));
        iw_parent?.DisplayBillInfo(Bill.ExportJson(null));

		// itemnum counts each weighed line as 1 and other lines by amount, across all lines of the
		// bill regardless of type.
		lsc_sql=string.Format(@"select salesitems.id,sum(case when commodity.jjfs=0 then 1 else salesitems.amount end) as itemnum,sum(salesitems.amount) as amount from salesitems,commodity
				where salesitems.id={0} and commodity.code=salesitems.code
					group by salesitems.id",Bill.id) ;
		var list=sqlca.GetSQLJSon(lsc_sql) ;
		if(list!=null && list.Count>0) iw_parent?.DisplayVipInfo(list[0]);
		// Customer display errors are swallowed so they never fail an applied quantity change.
		try{
			iw_parent.n_linedisplay?.DisplayText("单价", ld_pfprice);
		}
		catch{
			
		}
		return 1;
	}

	public async Task<int> ue_key_bankmis() {
		var ls_res=await uf_bankmis(null,"","");
		// A failed exchange of n_bankmis_prinelix ends with its Result: its message is shown here.
		if (ls_res is not int) {
			await uf_errorwait(Errmsg);
			return 0;
		}
		return (int)ls_res;
	}
    /// <summary>
    /// The bank payment key runs the same card exchange as ue_key_bankmis.
    /// </summary>
    public Task<int> ue_key_bankpay() => ue_key_bankmis();

	private static string uf_quote_text(string value)
	{ // 转义字符串常量中的反斜杠与引号
		if (value == null) return string.Empty;
		// Backslashes are doubled first so the backslash added for double quotes is not doubled
		// again. O'Neil becomes O''Neil, and null becomes an empty string.
		return value.Replace("\\", "\\\\").Replace("'", "''").Replace("\"", "\\\"");
	}
}
}
