/*
 * Builds a goods acceptance document from a recent, unverified wholesale outbound bill or
 * wholesale sales bill, extending w_bill_jjd. The constructor stores a query template in is_sql.
 * RightMenuClicked handles the bill-picking menu entry. It merges both bill lists into a chooser
 * dialog and copies the choice into bf and the window title. It then fills the template with the
 * chosen bill id and reloads listdata. Every other menu entry is passed to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using g;
using Jalmevik.Forest;
using SSPOS;

namespace TALLEBEX
{
    public class w_bill_pfd : w_bill_jjd
    {
        public w_bill_pfd()
        {
            // The two union branches differ only in source: the first reads billdata_chi and the
            // second reads sell_chi under the same alias, so one bill id loads lines from
            // whichever table holds it. Every {0} gets the same id. ItemBackground compares
            // delivered against requested quantity: requested 10 and delivered 10 gives green,
            // delivered 4 gives amber, and no matching datachange_chi rows (null sum) gives red.
            // Rows are ordered by their earliest nd.
            is_sql = @"select 
	billdata_chi.code,
	commodity.name,
	commodity.main_barcode,
	commodity.spec,
	commodity.unit,
	commodity.sort,
	commodity.provider,
	commodity.costprice,
	commodity.price,
	commodity.memprice,
	commodity.producer,
	commodity.grade,
	sum(billdata_chi.amount) as sendapply_amou,
	sum(datachange_chi.amount) as send_amou,
	min(datachange_chi.nd) as nd1,
	(case when sum(datachange_chi.amount)>0 and sum(datachange_chi.amount)>=sum(billdata_chi.amount) then '#89D961' 
		  when sum(datachange_chi.amount)>0 and sum(datachange_chi.amount)<sum(billdata_chi.amount) then '#F5CC84'
		  else '#FF0000'
	end) as ItemBackground
from billdata_chi left join datachange_chi on datachange_chi.acceptid='{0}' and datachange_chi.code=billdata_chi.code
		inner join commodity on commodity.code=billdata_chi.code
where billdata_chi.id='{0}'
group by 
	billdata_chi.code,
	commodity.name,
	commodity.main_barcode,
	commodity.spec,
	commodity.unit,
	commodity.sort,
	commodity.provider,
	commodity.costprice,
	commodity.price,
	commodity.memprice,
	commodity.producer,
	commodity.grade
union all
select 
	billdata_chi.code,
	commodity.name,
	commodity.main_barcode,
	commodity.spec,
	commodity.unit,
	commodity.sort,
	commodity.provider,
	commodity.costprice,
	commodity.price,
	commodity.memprice,
	commodity.producer,
	commodity.grade,
	sum(billdata_chi.amount) as sendapply_amou,
	sum(datachange_chi.amount) as send_amou,
	min(datachange_chi.nd) as nd1,
	(case when sum(datachange_chi.amount)>0 and sum(datachange_chi.amount)>=sum(billdata_chi.amount) then '#89D961' 
		  when sum(datachange_chi.amount)>0 and sum(datachange_chi.amount)<sum(billdata_chi.amount) then '#F5CC84'
		  else '#FF0000'
	end) as ItemBackground
from sell_chi billdata_chi left join datachange_chi on datachange_chi.acceptid='{0}' and datachange_chi.code=billdata_chi.code
		inner join commodity on commodity.code=billdata_chi.code
where billdata_chi.id='{0}'
group by 
	billdata_chi.code,
	commodity.name,
	commodity.main_barcode,
	commodity.spec,
	commodity.unit,
	commodity.sort,
	commodity.provider,
	commodity.costprice,
	commodity.price,
	commodity.memprice,
	commodity.producer,
	commodity.grade
order by nd1";
        }

        /// <summary>
        /// Escapes a value for a single-quoted SQL literal by doubling backslashes and single
        /// quotes; for example O'Neil becomes O''Neil. Null is returned unchanged.
        /// </summary>
        private static string sqlquote(string as_value)
        {
            if (as_value == null)
                return as_value;
            return as_value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 右上角菜单事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public async override Task RightMenuClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            string ls_text = string.Empty, ls_sql = string.Empty, ls_provider = string.Empty;
            // Any sender other than a Button or MenuItem, or a label that is not a string, leaves
            // ls_text empty, so the call goes to the default branch.
            if (sender is Avalonia.Controls.Button)
            {
                ls_text = (sender as Avalonia.Controls.Button).Content as string;
            }
            else if (sender is Avalonia.Controls.MenuItem)
            {
                ls_text = (sender as Avalonia.Controls.MenuItem).Header as string;
            }
            switch (ls_text)
            {
                case "选择单据":
                    // Lists wholesale outbound bills from the last 7 days that have no verifier.
                    // The id is aliased as code, and name is built as client name, a dash, then
                    // the id, which is what the chooser shows.
                    ls_sql = string.Format(@"select 
		billdata_fath.id as code,
		billdata_fath.*,
		concat(ifnull(batch_client.name,''),'-',billdata_fath.id) as name
	from billdata_fath left join batch_client on batch_client.code=billdata_fath.provider
	where billdata_fath.recdate>=date_add(now(),interval -7 day)
		and billdata_fath.bill_type in ('批发出库单')
		and ifnull(billdata_fath.verifier,'')=''
");
                    var list = sqlca.GetSQLJSon(ls_sql);
                    ls_sql = string.Format(@"select 
		sell_fath.*,
		sell_fath.id as code,
		concat(ifnull(batch_client.name,''),'-',sell_fath.id) as name
	from sell_fath left join batch_client on batch_client.code=sell_fath.client
	where sell_fath.recdate>=date_add(now(),interval -7 day)
		and sell_fath.bill_type in ('客户批发销售单','批发销售单')
		and ifnull(sell_fath.verifier,'')=''
");
                    var rss = sqlca.GetSQLJSon(ls_sql);
                    // Sales-bill rows are appended after the outbound-bill rows. Both sets expose
                    // code and name.
                    list.AddRange(rss);
                    
                    DialogMode page = new w_basic_choose(list);
                    xdic rs1 = (xdic)await Navigation.ShowDialog(page, 9999, 9999);
                    // A null result means the dialog was closed without a choice.
                    if (rs1 == null)
                        return;
                    ls_provider = rs1.GetString("code");
                    // sourceid is overwritten before the empty check, so an empty code still
                    // clears it.
                    sourceid = ls_provider;
                    if (ls_provider == string.Empty)
                    {
                        return;
                    }
                    bf["import_organ"] = "";
                    // client and provider both receive the chosen bill id, not a client code.
                    bf["client"] = ls_provider;
                    bf["provider"] = ls_provider;
                    bf["import_organ"] = rs1.GetString("name");
                    RunningInfo["Title"] = "商品验收单  " + rs1.GetString("name");
                    // The stored header is updated only when this document already has an id. On
                    // failure, the error is shown and the method goes on to load the lines anyway.
                    if (bf.GetString("id") != string.Empty)
                    {
                        ls_sql =string.Format( "update datachange_fath set client='{0}' where id='{1}';", sqlquote(ls_provider),sqlquote(bf.GetString("id")));
                        try
                        {
                            sqlca.ExecuteTransaction(ls_sql);
                        }
                        catch(Exception ex)
                        {    await uf_errorwait(ex,false);
                        }
                    }
                    ls_sql = string.Format(is_sql, sqlquote(ls_provider));
                    list = sqlca.GetSQLJSon(ls_sql);
                    // Clearing listdata first keeps lines from a previously chosen bill out of the
                    // new list.
                    listdata.Clear();
                    filldata(list);
                    break;

                default:
                    await base.RightMenuClicked(sender, e);
                    break;
            }
        }
    }
}
