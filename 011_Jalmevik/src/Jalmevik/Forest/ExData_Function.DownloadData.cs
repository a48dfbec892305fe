/*
 * Builds one SQL text that extracts rows changed since a given time for a set of named tables,
 * scoped to a corporation, an organ (server) and a POS id. DownloadDataSQL walks the table names
 * in DataList, keeps those selected by the item filter, and normalises the start time. It then
 * asks MakeDataSQL for each table's SELECT and appends the non-empty results in list order.
 * MakeDataSQL escapes its text arguments first and then picks a query by lower-cased table name.
 */
using System;
using System.Linq;
using System.Text;

namespace Jalmevik.Forest
{
    public partial class ExData_Function
    {
        /// <summary>
        /// Returns the SELECT texts of all chosen tables appended one after another, or an empty
        /// string when none match. The connection argument is not read here.
        /// </summary>
        public string DownloadDataSQL(IForestConnection cnntor,string corpid, string organ, string posid, string item, string lastdate, string nowdate)
        {
            var T = DataList;
            string str = string.Empty;
            string txt = string.Empty;
            // Preallocates 20,480,000 characters so that large combined texts are built without
            // repeated buffer growth.
            System.Text.StringBuilder body = new System.Text.StringBuilder(2048000 * 10);
            string Moditime = string.Empty;

            foreach (string str1 in T)
            {
                // Selects a table when item is "%", equals the name exactly, or contains the name
                // wrapped in commas. A list therefore needs leading and trailing commas: with
                // ",sys_depart,commodity," the table "commodity" matches on ",commodity,", but
                // with "sys_depart,commodity" it does not.
                if ((item == "%") || str1 == item || (item.IndexOf(","+ str1 + ",") >= 0))
                {
						// For d_datadel the start time is passed on exactly as given. Every other
						// table gets it reparsed with DateTime.Parse (current culture), so an
						// unparseable lastdate throws a FormatException there. For example,
						// "2020/1/5 8:03" becomes "2020-01-05 08:03:00", so the string comparison
						// against moditime lines up.
						Moditime = lastdate;
                    if(str1.ToLower() != "d_datadel")
							Moditime = System.DateTime.Parse(lastdate).ToString("yyyy-MM-dd HH:mm:ss");
                    str = MakeDataSQL(corpid,organ,posid, str1, Moditime, nowdate);
                    // Unknown table names produce an empty query, and nothing is appended for
                    // them.
                    if (str == string.Empty) continue;
                    body.Append(str);
                }
            }
            return body.ToString();
        }

        /// <summary>
        /// Doubles each backslash and each single quote so the value can sit inside a quoted SQL
        /// literal; for example O'Neil becomes O''Neil. A null input gives null, which string
        /// formatting then inserts as empty text.
        /// </summary>
        private static string SqlText(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Maps a table name, compared case-insensitively, to a SELECT filtered by corpid, organ
        /// and modification time, and returns an empty string for names not listed. In most
        /// string.Format calls {0} is corpid, {1} organ and {2} lastdate. nowdate only ever fills
        /// {3}, and the poslist case fills {3} with a POS pattern instead. Extra format arguments
        /// are ignored.
        /// </summary>
        public string MakeDataSQL(string corpid, string organ, string posid, string tbname, string lastdate, string nowdate)
        {
            corpid = SqlText(corpid);
            organ = SqlText(organ);
            posid = SqlText(posid);
            // posid is escaped here as well and then compared with the escaped organ. Both go
            // through the same escaping, so equal inputs stay equal.
            lastdate = SqlText(lastdate);
            string txt1 = string.Empty;
            switch (tbname.ToLower())
            {
                case "sys_depart":
                    // Uses a strict '>' on moditime, so rows stamped exactly at lastdate are not
                    // returned. Several other cases use '>='.
                    txt1 = string.Format(@"select RTRIM(CORPID) AS CORPID,RTRIM(ORGAN) AS ORGAN,RTRIM(CODE) AS CODE,NAME,GRADE,NATURE,ACREAGE,SELLERS,STATE,BRANCH_ID,PERIOD,IFPROCESS,ORGAN_CODE
							from SYS_DEPART WHERE CORPID='{0}' AND organ='{1}' and moditime>'{2}'"
                        , corpid, organ, lastdate, nowdate);
                    break;
                case "sys_organ":
                    // The organ argument has no placeholder here, so every organ of the
                    // corporation changed since lastdate is returned.
                    txt1 = string.Format(@"select CORPID,Code,Name,Centerid,Depart_price,Depart_area,Nature,State,Acreage,Sellers,Address,Distance,Style,Tel,Shopkeeper,Tel1,Server,Serverip,Manager,Tel2,fax,setuptime,runtime,opentime,pc_amou,pos_amou,ftppath,bank,account,taxnum,Main_Store,Proce_Place,Send_Mode,Finance,Client,Provider,STORE_ORGAN,ifnull(branch_id,'') as branch_id 
                            from SYS_ORGAN where corpid='{0}' and moditime>='{2}'", corpid, organ, lastdate, nowdate); 
                    break;
                case "sys_token":
                    txt1 = string.Format(@"select * from SYS_TOKEN where corpid='{0}' and organ='{1}' and moditime>='{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "code_list":
                    txt1 = $@"select 
	CODE_LIST.CORPID,
	CODE_LIST.CLASS,
	CODE_LIST.CODE,
	CODE_LIST.NAME,
	CODE_LIST.UNIT,
	CODE_LIST.OPTION1,
	CODE_LIST.OPTION2,
	CODE_LIST.OPTION1_C,
	CODE_LIST.OPTION2_C,
	CODE_LIST.OPTION3_C,
	CODE_LIST.OPTION4_C,
	CODE_LIST.OPTION5_C,
	CODE_LIST.STATE,
	CODE_LIST.NOTES
from code_list 
where code_list.moditime>='{lastdate}' 
AND code_list.corpid='{corpid}'";
                    break;
                case "runninginfo":
                    txt1 = $@"select
	RUNNINGINFO.CORPID,
	RUNNINGINFO.ORGAN,
	RUNNINGINFO.CLASS,
	RUNNINGINFO.CODE,
	RUNNINGINFO.NAME,
	RUNNINGINFO.UNIT,
	RUNNINGINFO.OPTION1,
	RUNNINGINFO.OPTION2,
	RUNNINGINFO.OPTION1_C,
	RUNNINGINFO.OPTION2_C,
	RUNNINGINFO.OPTION3_C,
	RUNNINGINFO.OPTION4_C,
	RUNNINGINFO.OPTION5_C,
	RUNNINGINFO.STATE,
	RUNNINGINFO.NOTES
from RUNNINGINFO
where RUNNINGINFO.moditime>='{lastdate}'
and RUNNINGINFO.organ='{organ}'
and RUNNINGINFO.CORPID='{corpid}'";
                    break;
                case "comm_sort":
                    // Uses no organ filter; categories are shared across the corporation.
                    txt1 = $@"select CORPID,CODE,NAME,SALE_TAX,REMARK,JDL_DK,JDL_SJ,JKV_HYJ,DISCOUNT,PIVOTS,DAYOUT from comm_sort where corpid='{corpid}' and moditime>='{lastdate}' ";
                    break;
                case "commodity":
                    // Joins each item with its selling record in departments of this organ whose
                    // nature is M1, M2 or M4. A row comes back when either side changed. For each
                    // price, the department's value is used when positive and the item's own value
                    // when it is zero, negative or null. In STATE the CASE branches are tried in
                    // order and the first match wins. Style 4, 8 or 9 on either row therefore
                    // overrides every later rule, and the contract lookup runs only if no earlier
                    // branch matched.
                    txt1 = string.Format(@"select
	RTRIM(COMMODITY.CORPID) AS CORPID,
	RTRIM(COMMODITY.CODE) AS CODE,
	RTRIM(SELL_DATA.DEPART) as DEPART,
	ifnull(COMMODITY.NAME,'') as NAME,
	COMMODITY.SPEC,
	COMMODITY.SORT,
	COMMODITY.UNIT,
	(case when sell_data.costprice<=0 or sell_data.costprice is null then COMMODITY.COSTPRICE else sell_data.costprice end) AS COSTPRICE,
	(case when sell_data.price<=0 or sell_data.price is null then COMMODITY.PRICE else sell_data.price end) as PRICE,
	(case when sell_data.memprice<=0 or sell_data.memprice is null then COMMODITY.MEMPRICE else sell_data.memprice end) as MEMPRICE,
	(CASE WHEN SELL_DATA.BATCHPRICE<=0 or sell_data.batchprice is null THEN COMMODITY.BATCHPRICE ELSE SELL_DATA.BATCHPRICE END) AS BATCHPRICE,
	COMMODITY.TRADEPRICE,
	COMMODITY.PROVIDER,
	COMMODITY.NATURE,
	IFNULL(COMMODITY.SPELL,'') as SPELL,
	(case when commodity.style in (4,8,9) or sell_data.style in (4,8,9) then '禁用' 
		  when commodity.nature='散货进货码' then '禁用'
		  when commodity.state in ('删除','禁用') then commodity.state
		  when ifnull(sell_data.state,'') in ('撤柜') then sell_data.state 
		  when ifnull(commodity.state,'') not in ('正常','禁用','撤柜','删除','撤场') then '正常'
		  when commodity.nature like '联营%' and exists(select 1 from contract_organ,contract where contract.provider=commodity.provider and contract_organ.id=contract.id and contract_organ.organ='{1}' and contract_organ.state='禁用') then '撤场'
		  else COMMODITY.STATE 
		end) AS STATE,
	COMMODITY.IFSALE,
	COMMODITY.JJFS,
	COMMODITY.MARK,
	SELL_DATA.SALEADD,
	IFNULL(SELL_DATA.SFLAG,1) AS SFLAG
from commodity,sell_data,sys_depart
where 
	(commodity.moditime>'{2}' or sell_data.moditime>'{2}')
	and commodity.code=sell_data.code
	and sys_depart.organ='{1}'
	and sell_data.depart=sys_depart.code
	and sys_depart.nature in ('M1','M2','M4')
	and commodity.corpid='{0}'
	and sell_data.corpid='{0}'
	and sys_depart.corpid='{0}'
", corpid, organ, lastdate, nowdate);
                    break;
                case "commodity_chi":
                    // This and the next two queries filter only on moditime, with no corpid or
                    // organ condition.
                    txt1 = $@"select corpid,id,code,amount,present_amou from commodity_chi where moditime>'{lastdate}'";
                    break;
                case "commodity_size":
                    txt1 = $@"select corpid,code,bar_no,bar_spec,size,color,costprice,price,memprice,batch_price,remark,state from commodity_size where moditime>='{lastdate}'";
                    break;
                case "commodity_spec":
                    txt1 = $@"select CORPID,CODE,AMOUNT,PRICE,MEMPRICE,STATE,REMARK,KD from commodity_spec where moditime>='{lastdate}'";
                    break;
                case "comm_barcode":
                    txt1 = string.Format(@"select RTRIM(CORPID) AS CORPID,RTRIM(BARCODE) AS BARCODE,RTRIM(CODE) AS CODE,BAR_SPEC,SIZE,COLOR,REMARK from COMM_BARCODE
where comm_barcode.corpid='{0}' and comm_barcode.moditime>'{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "comm_uncode":
                    txt1 = string.Format(@"select rtrim(CORPID) AS CORPID,RTRIM(UNCODE) AS UNCODE,RTRIM(CODE) AS COEDE,BAR_SPEC,SIZE,COLOR,REMARK from COMM_UNCODE
where comm_uncode.corpid='{0}' and comm_uncode.moditime>'{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "shop_stock":
                    // Stock is limited to this organ and its modification time; corpid is not part
                    // of the filter.
                    txt1 = string.Format(@"select corpid,organ,depart,code,accdate,amount,sum_cost,sum_price,nums,validate,min_accdate,max_accdate,min_validate,max_validate,provider,jyfs,state,kd from shop_stock
where shop_stock.moditime>='{2}' and organ='{1}'", corpid, organ, lastdate, nowdate);
                    break;
                case "pop_info":
                    // STARTTIME falls back to '00:00' and ENDTIME to '23:59' when the stored value
                    // is empty or its length is outside 5 to 8 characters. Full-width colons are
                    // replaced by ASCII ones. Promotions are kept while they ended or changed
                    // within the last three months. They must also belong to this organ, to one of
                    // its departments, or to one of the listed bill types.
                    txt1 = string.Format(@"select 
	POP_INFO.KD as ID,
	CORPID,
	BILLID,
	VIP_TYPE,
	ORGAN,
	DEPART,
	CODE,
	SPEC_PRICE,
	AGIO,
	STARTDATE,
	(case when ifnull(pop_info.starttime,'')='' or length(pop_info.starttime)<5 or length(pop_info.starttime)>8 then '00:00' else replace(pop_info.starttime,'：',':') end) as STARTTIME,
	ENDDATE,
	(case when ifnull(pop_info.endtime,'')='' or length(pop_info.endtime)<5 or length(pop_info.endtime)>8 then '23:59' else replace(pop_info.endtime,'：',':') end) as ENDTIME,
	MINAMOU_BUY,
	MAXAMOU_BUY,
	AMOUNT,
	LOW_AGIO,
	SUM_SELL,
	SPFW,
	(case when bill_type='刷卡优惠促销' and ifnull(type,'')='' then '商品折扣' else type end)  as TYPE,
	STATE,
	BILL_TYPE,
	KD,
	REMARK
from pop_info 
where 
	moditime>='{2}'
	and corpid='{0}'
	and (enddate>=date_add(now(),interval -3 month) or moditime>=date_add(now(),interval -3 month))
	and (pop_info.organ='{1}'
			or exists(select 1 from sys_depart depart where depart.corpid='{0}' and depart.organ='{1}' and depart.code=pop_info.depart)
			or (pop_info.bill_type in ('会员卡类折扣促销','刷卡优惠促销','会员卡类返利') and pop_info.depart='{1}') or pop_info.bill_type='收银机商品设置' or pop_info.bill_type='商品捆绑促销单xxxx')", corpid, organ, lastdate, nowdate);
                    break;
                case "integral_info":
                    // Rows match when they are tied to the organ directly or to any department
                    // that sys_depart lists under it.
                    txt1 = string.Format(@"select CORPID,BILLID,VIP_TYPE,ORGAN,DEPART,CODE,SPEC_PRICE,AGIO,STARTDATE,STARTTIME,ENDDATE,ENDTIME,MINAMOU_BUY,MAXAMOU_BUY,AMOUNT,LOW_AGIO,SUM_SELL,TYPE,BILL_TYPE,REMARK,KD from integral_info
						where corpid='{0}' and (organ='{1}' or depart in (select code from sys_depart where sys_depart.organ='{1}')) and moditime>='{2}'", corpid, organ, lastdate);
                    break;
                case "getfree_info":
                    // Adds the same three-month window as pop_info on top of the organ and
                    // department match.
                    txt1 = string.Format(@"select corpid,billid,organ,depart,code,vip_type,unit,type,startdate,enddate,amount,sum_sell,max_amou,send_code,send_amou,send_price,parm,remark,bill_type,kd,tick from getfree_info
						where corpid='{0}' and (organ='{1}' or depart in (select code from sys_depart where sys_depart.organ='{1}')) 
							and moditime>='{2}' and (enddate>=date_add(now(),interval -3 month) or moditime>=date_add(now(),interval -3 month)) ", corpid, organ, lastdate);
                    break;
                case "framecomm_info":
                    txt1 = string.Format(@"select corpid,organ,billid,code,frame,num_row,num_column,no,startdate,enddate,manager,bill_type,kd,remark from framecomm_info
						where moditime>='{2}' and organ='{1}' ", corpid, organ, lastdate);
                    break;
                case "salefq_info":
                    // The three-month window applies here too, and the organ must match exactly.
                    txt1 = string.Format(@"select corpid,id,billid,ifnull(organ,'') as organ,depart,code,vip_type,stype,ttype,unit,sum_sell,money_pre,max_amou,startdate,starttime,enddate,endtime,parm,state,type,spfw,bill_type,kd,remark from salefq_info
						where moditime>='{2}' and (enddate>=date_add(now(),interval -3 month) or moditime>=date_add(now(),interval -3 month)) and corpid='{0}' and organ='{1}'  ", corpid, organ, lastdate);
                    break;
                case "d_datadel":
                    // KD is returned twice, once as ID and once under its own name. lastdate
                    // arrives unformatted for this table.
                    txt1 = string.Format(@"select KD as ID,CORPID,TBNAME,DEPART,CODE,STATE,KD 
from d_datadel where d_datadel.moditime>'{2}' and d_datadel.corpid='{0}'  ", corpid, organ, lastdate, nowdate);
                    break;

                case "campus_list":
                    // This and several later queries (batch_client, vip_type, wkq_*,
                    // vip_customers, vip_cards, vip_bags) filter only on moditime.
                    txt1 = string.Format(@"select corpid,card_face,name,mobile,state,remark from campus_list where moditime>='{0}'", lastdate);
                    break;

                case "sh_scale":
                    // No time filter is applied, so the full scale list of the server is returned
                    // on every call. The organ value is matched against serverid.
                    txt1 = string.Format(@"select CORPID,CODE,NAME,IPADDRESS,TYPE,LASTDATE,SORT,STATE,SERVERID from sh_scale where corpid='{0}' and serverid='{1}'", corpid, organ);
                    break;
                case "sh_tld":
                    txt1 = $@"select plu,corpid,code,zh,pz,cfwb,taxno,bzq,tjq,gdzl,jjfs,gjbz,0 as dzbz from sh_tld where sh_tld.moditime>='{lastdate}'";
                    break;
                case "sell_data":
                    // The join mirrors the commodity case: selling records in M1, M2 or M4
                    // departments of this organ, returned when either the record or its item
                    // changed since lastdate.
                    txt1 = string.Format(@"select
	sell_data.KD AS ID,
	SELL_DATA.CORPID,
	rtrim(SELL_DATA.DEPART) as DEPART,
	rtrim(SELL_DATA.CODE) as CODE,
	SELL_DATA.ACCDATE,
	SELL_DATA.COSTPRICE,
	SELL_DATA.PRICE,
	SELL_DATA.MEMPRICE,
	SELL_DATA.BATCHPRICE,
	SELL_DATA.Emphases,
	SELL_DATA.modiprice,
	SELL_DATA.ordersite,
	SELL_DATA.ordertype,
	SELL_DATA.style,
	SELL_DATA.sale_start,
	SELL_DATA.sale_end,
	SELL_DATA.Sale_amount,
	SELL_DATA.Sum_price,
	SELL_DATA.ave_sale,
	SELL_DATA.safeday,
	SELL_DATA.period,
	SELL_DATA.leadtime,
	SELL_DATA.coefficient,
	SELL_DATA.min_stock,
	SELL_DATA.max_stock,
	SELL_DATA.moditime_fd,
	SELL_DATA.Sale_profit,
	SELL_DATA.EnterDate,
	SELL_DATA.Provider,
	SELL_DATA.STOCK_START,
	SELL_DATA.STOCK_END,
	SELL_DATA.NATURE,
	SELL_DATA.MAST_STOCK,
	SELL_DATA.SALEADD,
	SELL_DATA.STATE,
	SELL_DATA.OPERATOR
FROM SELL_DATA,SYS_DEPART,COMMODITY
WHERE 
	(SELL_DATA.MODITIME>='{2}' OR COMMODITY.MODITIME>='{2}')
	AND COMMODITY.CODE=SELL_DATA.CODE
	AND SYS_DEPART.organ='{1}'
	and SELL_DATA.CORPID='{0}' AND SYS_DEPART.CORPID='{0}'
	AND SELL_DATA.DEPART=SYS_DEPART.CODE
	AND SYS_DEPART.NATURE IN ('M1','M2','M4')", corpid, organ, lastdate, nowdate);
                    break;
                case "seller":
                    txt1 = string.Format(@"select CORPID,ORGAN,CODE,NAME,ADMI_DEPART,ZGCODE,MANAGER,STATE,REMARK from seller where corpid='{0}' and organ='{1}' and moditime>='{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "receiver":
                    // For the one CORPID named in the CASE, the cashier password comes from
                    // OPERATOR_PASS of the organ held under system_config code 'MS' when present.
                    // Otherwise RECEIVER.PASSWORD is used. An empty state is reported as the
                    // literal default state.
                    txt1 = string.Format(@"select 
	RECEIVER.CORPID,
	RECEIVER.CODE,
	RECEIVER.NAME,
	(case when RECEIVER.CORPID='502041' THEN IFNULL(OPERATOR_PASS.PASSWORD,RECEIVER.PASSWORD) ELSE RECEIVER.PASSWORD END) as PASSWORD,
	RECEIVER.PUR_ORDER,
	RECEIVER.ADMI_DEPART,
	RECEIVER.REMARK,
	(CASE WHEN IFNULL(RECEIVER.STATE,'')='' THEN '正常' else RECEIVER.STATE END) as STATE,
	RECEIVER.MOREITEM
from RECEIVER LEFT JOIN OPERATOR_PASS ON OPERATOR_PASS.CODE=RECEIVER.CODE AND OPERATOR_PASS.ORGAN=(SELECT MESSAGE FROM SYSTEM_CONFIG WHERE CODE='MS') AND OPERATOR_PASS.NATURE='收银员'
WHERE RECEIVER.CORPID='{0}' AND RECEIVER.MODITIME>='{2}'", corpid, organ, lastdate, nowdate);
                    break;
                case "receiver_pur":
                    // RECEIVER is aliased as RECEIVER_PUR. PUR_GRADE is taken from the row named
                    // by pur_order when that grade is longer than 4 characters, and otherwise from
                    // the user's own receiver_pur row.
                    txt1 = $@"select
	RECEIVER_PUR.CORPID,
	RECEIVER_PUR.CODE,
	IFNULL((SELECT receiver_group.PUR_GRADE  FROM receiver_pur receiver_group WHERE RECEIVER_PUR.pur_order=receiver_group.code and receiver_group.code<>'' AND receiver_group.PUR_GRADE IS NOT NULL AND LENGTH(receiver_group.PUR_GRADE)>4 LIMIT 1),receiver_pur1.PUR_GRADE) AS PUR_GRADE,
	RECEIVER_PUR1.REMARK
FROM RECEIVER RECEIVER_PUR LEFT JOIN RECEIVER_PUR RECEIVER_PUR1 ON RECEIVER_PUR1.CODE=RECEIVER_PUR.CODE
WHERE RECEIVER_PUR.CORPID='{corpid}' AND (RECEIVER_PUR.MODITIME>='{lastdate}' OR RECEIVER_PUR1.MODITIME>='{lastdate}')";
                    break;
                case "poslist":
                    // When posid equals organ, the pattern is '%' and every POS of the server
                    // matches; otherwise only that POS id matches through LIKE.
                    txt1 = string.Format(@"select CORPID,PosID,Ipaddress,MAC,GUID,Code,Area,RegCode,ServerID,Type,dbname,LastDate,NowDate,Remark,Statu,Down from poslist where corpid='{0}' and serverid='{1}' and posid like '{3}' and moditime>='{2}'",
                                             corpid, organ, lastdate, posid == organ ? "%" : posid);
                    break;
                case "batch_client":
                    txt1 = string.Format(@"select corpid,code,name,balance,paytime,balatime,baladay,keep_amou,credit_amou,credit,address,reg_money,lience,sendto,corporation,linkman,postcode,fax,phone,handset,bp,email,bank,account,domain,ratepaying,taxnum,manager,ent_type,ent_nature,note,saleto,markets,batches,sales,area1,area2,trucks,cansend,requirer,remark,operator,recdate,state,depart,thfs,kpj,send_tax,ifadd_comm,sort,grade,provider,organ_code from batch_client where moditime>='{0}'", lastdate);
                    break;
                case "client_comm":
                    txt1 = string.Format(@"select corpid,organ,client,code,price,last_price,remark,kd from client_comm where moditime>='{0}' and organ='{1}'", lastdate, organ);
                    break;
                case "posetup":
                    // The condition compares posid with the literal text "organ", not with the
                    // organ argument, and the same value is also used as the serverid. No time
                    // filter is applied.
                    txt1 = string.Format(@"select posid,item,value from posetup where posid like '{0}' or posid in (select posid from poslist where serverid='{0}')", posid == "organ" ? "%" : posid);
                    break;
                case "keymap":
                    // Three parts are joined with UNION ALL, each keyed by ID "POSID->CODE". The
                    // first gives the shared template rows to POS terminals that have no key with
                    // keycode above 0. The second returns each POS's own key rows changed since
                    // lastdate. The third adds KEY_FUNCTION entries the POS lacks, with keycode 0
                    // and an empty tag.
                    txt1 = $@"
select
	concat(RTRIM(POSLIST.POSID),'->',RTRIM(KEYMAP.CODE)) AS ID,
	POSLIST.CORPID,
	POSLIST.POSID,
	KEYMAP.CODE,
	KEYMAP.PROGRAM,
	KEYMAP.NOTES,
	KEYMAP.KEYCODE,
	KEYMAP.KEYTAG,
	KEYMAP.TYPE,
	KEYMAP.STATE
FROM KEYMAP,POSLIST
WHERE POSLIST.CORPID='{corpid}'
	AND POSLIST.SERVERID='{organ}'
	AND POSLIST.POSID LIKE '{(organ == posid ? "%" : posid)}'
	AND KEYMAP.CORPID='{corpid}'
	AND KEYMAP.POSID='通用模板'
	AND NOT EXISTS(SELECT 1 FROM KEYMAP K1 WHERE K1.posid=poslist.posid and k1.keycode>0)
UNION ALL
SELECT
	concat(RTRIM(KEYMAP.POSID),'->',RTRIM(KEYMAP.CODE)) AS ID,
	KEYMAP.CORPID,
	KEYMAP.POSID,
	KEYMAP.CODE,
	KEYMAP.PROGRAM,
	KEYMAP.NOTES,
	KEYMAP.KEYCODE,
	KEYMAP.KEYTAG,
	KEYMAP.TYPE,
	KEYMAP.STATE
FROM KEYMAP,POSLIST
WHERE POSLIST.CORPID='{corpid}'
	AND POSLIST.SERVERID='{organ}'
	AND POSLIST.POSID LIKE '{(organ == posid ? "%" : posid)}'
	AND KEYMAP.CORPID='{corpid}'
	AND POSLIST.POSID=KEYMAP.POSID
	AND (KEYMAP.MODITIME>'{lastdate}' OR POSLIST.MODITIME>'{lastdate}')
UNION ALL
select
	concat(RTRIM(poslist.POSID),'->',RTRIM(KEYMAP.CODE)) AS ID,
	KEYMAP.CORPID,
	POSLIST.POSID,
	KEYMAP.CODE,
	KEYMAP.PROGRAM,
	KEYMAP.NOTES,
	0 AS KEYCODE,
	'' AS KEYTAG,
	KEYMAP.TYPE,
	KEYMAP.STATE
FROM KEY_FUNCTION KEYMAP,POSLIST
WHERE POSLIST.CORPID='{corpid}'
	AND POSLIST.SERVERID='{organ}'
	AND POSLIST.POSID LIKE '{(organ == posid ? "%" : posid)}'
	AND NOT EXISTS(SELECT 1 FROM KEYMAP K1 WHERE K1.POSID=POSLIST.POSID AND K1.CODE=KEYMAP.CODE)
	AND (KEYMAP.MODITIME>'{lastdate}' OR POSLIST.MODITIME>'{lastdate}')
";
                    break;
                case "vip_type":
                    txt1 = string.Format(@"select TYPE,NAME,NATURE,DISC,STYLE,MEMDAY,BIRTH_CONFIG,NOTES from vip_type where vip_type.moditime>='{0}'", lastdate);
                    break;
                case "wkq_type":
                    txt1 = string.Format(@"select ID,NAME,NATURE,CARD_MONEY,STARTDATE,ENDDATE,TYPE from wkq_type where wkq_type.moditime>='{0}'", lastdate);
                    break;
                case "wkq_rule":
                    txt1 = string.Format(@"select CORPID,BILLID,ORGAN,CODE,NAME,STARTDATE,STARTTIME,ENDDATE,ENDTIME,AGIO,AMOUNT,INTEGRAL_PRE,PRICE,SUM_SELL,SEND_AMOU,MINAMOU_BUY,MAXAMOU_BUY,TYPE,BILL_TYPE,KD,REMARK from wkq_rule where wkq_rule.moditime>='{0}'", lastdate);
                    break;
                case "vip_customers":
                    // Trims NAME to 10 characters and ID_CARD to 18, and turns a null ID_CARD or
                    // MOBILE into an empty string.
                    txt1 = string.Format(@"select ID,substring(NAME,1,10) as NAME,ID_TYPE,substring(ifnull(ID_CARD,''),1,18) as ID_CARD,OPERATOR,STATE,SEX,BIRTHDAY,MARRIED,ifnull(MOBILE,'') as MOBILE,HOMEPHONE,FAX,EMAIL,PLATE_NO,POSTCODE,PROVINCE,CITY,DISTRICT,ADDRESS,JOB,INCOME,MANAGER,RECDATE,VIP_CARD,ENGLISH_NAME,EMPLOYER,OCCUPATION,AGENTS_NAME,HOBBY,QUALIFICATION,QQ,WechatNo,ORGAN,DEPART,remark from vip_customers where vip_customers.moditime>='{0}'", lastdate);
                    break;
                case "vip_integral_set":
                    // Returns the explicit integral settings of the organ, plus one synthesized
                    // row for each category code that has no setting of its own. A synthesized row
                    // takes its values from the longest matching sort prefix, and 0 if no prefix
                    // matches. For example, with settings for '01' and '0102', code '010203' takes
                    // the '0102' values.
                    txt1 = $@"select ORGAN,SORT,INTEGRAL_LINE,INTEGRAL,NOTES,STATE from vip_integral_set where organ='{organ}' and moditime>='{lastdate}'
union all
select
		'{organ}',
		comm_sort.code,
		ifnull((select vip_integral_set.integral_line from vip_integral_set where comm_sort.code like concat(vip_integral_set.sort,'%') and vip_integral_set.organ='{organ}' order by length(vip_integral_set.sort) desc limit 1 ),0) as integral_line,
		ifnull((select vip_integral_set.integral from vip_integral_set where comm_sort.code like concat(vip_integral_set.sort,'%') and vip_integral_set.organ='{organ}' order by length(vip_integral_set.sort) desc limit 1 ),0) as integral,
		'',
		'正常'
	from comm_sort
	where (comm_sort.moditime>='{lastdate}' or exists(select 1 from vip_integral_set v2 where v2.moditime>='{lastdate}' and v2.organ='{organ}' and comm_sort.code like concat(v2.sort,'%')))
		and not exists(select 1 from vip_integral_set v1 where v1.organ='{organ}' and v1.sort=comm_sort.code)
";
                    break;
                case "vip_cards":
                    txt1 = $@"select BOOK_ID,CARD_ID,CARD_FACE,customer_id,card_type,AGENT_TYPE,vip_type,password,STARTDATE,ENDDATE,STOPDATE,OPERATOR,STATE,RECDATE,INTEGRAL_STATE,INTEGRAL,INTEGRAL_ALL,CARD_MONEY,ORGAN,remark,(case when agent_type='WX' then now() else valitime end) as valitime,LRC,ND from vip_cards where vip_cards.moditime>='{lastdate}'";
                    break;
                case "vip_bags":
                    // The arguments are ordered organ, lastdate, so {1} here is lastdate.
                    txt1 = string.Format(@"select book_id,nature,nature_name,unit,state,card_money,acceptid,startdate,losedate,organ,crypt,remark,nd from vip_bags where moditime>='{1}'", organ, lastdate);
                    break;
                case "system_config":
                    // No time filter is applied; the whole table is returned on each call except
                    // the two excluded codes and messages of 100 characters or more.
                    txt1 = $@"select * from system_config where code not in ('Version_DB','ACC_ADC') and length(message)<100";
                    break;
                case "pos_config":
                    // For a server-wide request (posid equals organ), the SYSTEM window settings
                    // of the listed windows are added with organ 'ALL'. Any pos_config row whose
                    // code those settings cover is left out. A single POS gets only its pos_config
                    // rows.
                    if(posid==organ)
						txt1 = $@"select nd,corpid,organ,code,title,message,state from pos_config where moditime>='{lastdate}'
	and not exists(select 1 from window_config where operator='SYSTEM' and `window` in ('w_poslist_main','w_bill_zjcx','w_bill_hycz','w_customer_editon','w_sspos_main') and window_config.code=pos_config.code)
union all
select nd,corpid,'ALL' as organ,code,title,message,state from window_config pos_config where operator='SYSTEM' and `window` in ('w_poslist_main','w_bill_zjcx','w_bill_hycz','w_bill_clientsell','w_customer_editon','w_sspos_main') and moditime>='{lastdate}'";
					else
						txt1 = $@"select nd,corpid,organ,code,title,message,state from pos_config where moditime>='{lastdate}'";
                    break;
            }
            return txt1;
        }
    }
}
