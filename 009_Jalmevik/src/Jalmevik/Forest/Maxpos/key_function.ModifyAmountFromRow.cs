/*
 * Changes the quantity of one line of the current sale. A zero or negative amount marks the line
 * deleted and recomputes the bill's total, payable sum, payable total and last line number from
 * the database. A positive amount fills in a missing code and passes the change to another
 * uf_modify_amou overload. Both paths then reload the remaining lines and pass them with the
 * totals to the parent window.
 */
using System;
using System.Collections.Generic;

namespace Jalmevik.Forest.Maxpos {
	public partial class key_function {
		public object uf_modify_amou(SQLDbConnection sqlcnn, g.xdic dic) {
			// 1) 更改销售列表的数量
			string s = string.Empty;
			object v = null;
			string ls_code = string.Empty;
			List<g.xdic> ddw_items = default!;

			// Any amount at or below zero removes the row rather than changing its quantity.
			if (dic.GetDecimal("amount") <= 0.0M) {   // 删除该行记录
				s = string.Format("update salesitems set type='删除' where id={0} and line_no={1}", Bill.receipt, dic.GetInt32("line_no"));
				sqlcnn.ExecuteTransaction(s);
				// Voided and deleted rows stay in the join but count as zero, so lastrow still
				// includes them while the totals skip them.
				s = string.Format(@"select 
						sum(salesitems.sum_sell * (case when salesitems.type in ('作废','删除') then 0 else 1 end)) as total, 
						-- round(sum(salesitems.sum_sell) * (case when ifnull(sales.discount,0)=0 then 100 else sales.discount end) * 0.01 - ifnull(sales.rebate,0),2) as pay_total,
						sum(round(salesitems.sum_sell * (case when ifnull(sales.discount,0)=0 then 100 else sales.discount end) * 0.01,2) * (case when salesitems.type in ('作废','删除') then 0 else 1 end)) - ifnull(sales.rebate,0) as pay_total,
						max(salesitems.line_no) as lastrow
					from salesitems,sales
					where sales.id={0} and salesitems.id={0} 
						and salesitems.id=sales.id
						-- and salesitems.type not in ('作废','删除')
					", Bill.id);
				List<g.xdic> ls = sqlcnn.GetSQLJSon(s);
				g.xdic dw1 = ls[0];
				Bill.total = dw1.GetDecimal("total");
				Bill.pay_sum = dw1.GetDecimal("pay_total");
				switch(SYS.posetup["price_bit_cutfs"]) {
				case @"向下取整":
					// Keeps one decimal, dropping the rest: a pay_total of 12.37 becomes 123.71,
					// is truncated to 123, and ends as 12.3.
					Bill.pay_total = Math.Truncate(((dw1.GetDecimal("pay_total") + 0.001M) * 10.00M)) * 0.10M;
					break;
				default:
					// Other settings round to two places after the same 0.001 nudge, so 12.3749
					// gives 12.38.
					Bill.pay_total = Math.Round(dw1.GetDecimal("pay_total") + 0.001M, 2);
					break;
				}
				
				Bill.lastrow = dw1.GetInt32("lastrow");
			} else {
				ls_code = dic.GetString("code");
				// An empty code is read back from the stored row.
				if (ls_code == string.Empty) {
					s = string.Format("select code from salesitems where id={0} and line_no={1}", Bill.receipt, dic.GetInt32("line_no"));
					ls_code = sqlca.GetString(s);
				}
				v = uf_modify_amou(sqlcnn, dic.GetInt32("line_no"), ls_code, 
					dic.GetString("barcode"), dic.GetDecimal("amount"), 0.0M, 0.0M, dic.GetDecimal("sum_sell"), dic.GetInt32("isplu"), true, "", "amount");
				// The overload's result must be a row list; the deletion path leaves v null and
				// returns null.
				if (v == null || !(v is List<g.xdic>)) throw new Exception("数据读取失败!");
			}
			// Corrected rows sort first and the others follow by line number.
			s = string.Format(@"select 
					s.line_no,
					s.code,
					s.amount,
					s.sum_sell,
					round(s.sum_sell / s.amount,2) as sell_price,
					round(s.sum_sell / s.amount,2) as sale_price,
					commodity.price as unitprice1,
					commodity.memprice,
					commodity.name,
					commodity.spec,
					commodity.unit,
					commodity.nature,
					commodity.provider,
					s.isplu,
					s.selltype,
					s.barcode,
					(case when commodity.nature='联营号' and commodity.price=0 then s.price else 0 end) as price,
					s.price as unitprice
				from salesitems s,commodity 
				where s.id={0} and commodity.code=s.code
					and s.type not in ('作废','删除')
				order by (case when s.type='更正' then 0 else 1 end),s.line_no asc", Bill.id);
			ddw_items = sqlcnn.GetSQLJSon(s);
			dic["total"] = Bill.total;
			dic["pay_total"] = Bill.pay_total;
			dic["salesitems"] = ddw_items;
			iw_parent?.DisplayTotalInfo(dic, "");
			return v;
		}
	}
}
