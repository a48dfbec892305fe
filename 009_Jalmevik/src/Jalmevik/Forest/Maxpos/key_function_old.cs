/*
 * Authorizes cashier operations, voids the current sale and attaches member cards to it for a
 * point-of-sale terminal, as part of the key_function class. The methods share the current sale
 * held in Bill, the default connection sqlca and the settings in SYS. They report refusal by
 * throwing exceptions whose messages carry the reason, not through return values. Card lookups
 * first query the local vip_cards and vip_customers tables. When nothing is found, a background
 * thread asks a remote server for the card, writes the returned rows into the local tables through
 * a cloned connection and signals back, while the caller waits a bounded time and queries again.
 * uf_customerid needs Bill.id set before it is called, and with a refresh it reprices the sale
 * lines through uf_modify_amou and reloads the bill.
 */
namespace Jalmevik.Forest.Maxpos
{
    using Avalonia.Threading;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using g;
    using Velvovio;
    using MySqlConnector;
    using System;
    using System.Collections.Generic;
    using System.IO.Ports;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using Jalmevik;

    public partial class key_function
        {

            /// <summary>
            /// Checks that a cashier credential carried in dic may perform as_func, returning true
            /// or throwing a ServerWarningException. The credential text can be base64 text
            /// prefixed with "base64", JSON, "receid:password", or an id and password joined by the
            /// first "A" after position 0. After the login lookup against receiver, the function
            /// code (B2 when as_func is empty) must appear in the cashier's comma-delimited
            /// pur_grade list.
            /// </summary>
            public   bool uf_checkpur(SQLDbConnection sc,xdic dic,string as_func="") 
            {
                 

                 string xs_empID="";
                 string ls_sql="";
                 int jj=0;

                     xdic dic_par=null;

                 xs_empID=dic.GetString("operatorinfo");
                 // operatorinfo wins whenever the key exists, even when its value is empty;
                 // txtInfo is read only when operatorinfo is absent.
                 if(!dic.ContainsKey("operatorinfo") && dic.ContainsKey("txtInfo"))
                 {
                     xs_empID=dic.GetString("txtInfo");
                 }
                 // Falls back to code when there is neither an operatorinfo key nor a non-null
                 // txtInfo.
                 if(!dic.ContainsKey("operatorinfo") && (!dic.ContainsKey("txtInfo") || dic["txtInfo"]==null))
                 {
                     xs_empID=dic.GetString("code");
                 }
                 // The six-character prefix is removed and the rest decoded; the decoded text is
                 // then parsed as JSON further down, because dic_par is still null at that point.
                 if(xs_empID.ToLower().StartsWith("base64"))
                 {
                     xs_empID=xs_empID.Substring(6);
                     xs_empID=xapi.base64_decode(xs_empID);
                 }
                 else if(xs_empID.StartsWith("{"))
                 {
                      
                 }
                 else if(xs_empID.IndexOf(":")>0)
                 {
                     // A colon at index 0 does not split. Example: "1001:abc" gives receid 1001
                     // and password abc; only the first colon splits, so later colons stay in the
                     // password.
                     jj=xs_empID.IndexOf(":");
                     dic_par=new xdic( "receid",xs_empID.Substring(0,jj),"password",xs_empID.Substring(jj+1));
                 }  
                 else
                 { 
                     // Same split on the first "A" after position 0, e.g. "1001A123" gives receid
                     // 1001 and password 123; a leading "A" or no "A" leaves the string whole.
                     if(xs_empID.IndexOf("A")>0)
                     {
                         jj=xs_empID.IndexOf("A");
                         dic_par=new xdic( "receid",xs_empID.Substring(0,jj),"password",xs_empID.Substring(jj+1));
                     } 
                     else if(dic!=null)
                     {
                         // Without a separator the caller's own dictionary is used and modified:
                         // its receid is overwritten with its code value, and the stored code is
                         // written back into it after the lookup.
                         dic_par=dic;
                         dic_par["receid"]=dic["code"];
                     }
                 }
                 try
                 {
                      // JSON parsing runs only when no earlier branch built dic_par; a parse
                      // failure is swallowed and handled as an empty credential below.
                      dic_par=dic_par ?? xjson.to_object(xs_empID) as xdic;
                 }
                 catch
                 {
                 }
                 // An empty dictionary yields empty receid and password, so only the
                 // concatenated-text fallback can still find a cashier.
                 if(dic_par==null)dic_par=new xdic();
                
                {   
                    // Short keys r and p, as in {"r":"1001","p":"abc"}, are accepted as aliases
                    // for receid and password.
                    if( !dic_par.ContainsKey("receid") && dic_par.ContainsKey("r"))dic_par["receid"]=dic_par["r"];
                    if( !dic_par.ContainsKey("password") && dic_par.ContainsKey("p"))dic_par["password"]=dic_par["p"];

                    
                    // When SYS.SsposOperator is non-empty, the cashier id must occur inside it as
                    // a substring; an empty receid passes this test because IndexOf of an empty
                    // string returns 0.
                    if(SYS.SsposOperator!=string.Empty &&  SYS.SsposOperator.IndexOf(dic_par.GetString("receid"))<0)
                    {
                        throw new Jalmevik.ServerWarningException("该收银员不能进行本项操作1!");
                       
                    }  
                    // Ids or passwords containing a single quote are refused before any query is
                    // built.
                    if(dic_par.GetString("receid").IndexOf("'")>=0 || dic_par.GetString("password").IndexOf("'")>=0)
                    {
                        throw new Jalmevik.ServerWarningException("该收银员不能进行本项操作2!");
                       
                    }  
                    // Both values go through MySqlHelper.EscapeString before being placed in the
                    // statement.
                    ls_sql=string.Format("select * from receiver where code='{0}' and password='{1}'",MySqlHelper.EscapeString(dic_par.GetString("receid")),MySqlHelper.EscapeString(dic_par.GetString("password")));

                    List<xdic> dt=sc.GetSQLJSon(ls_sql);

                    // Second try: the raw credential text equal to code followed by password, e.g.
                    // "1001abc" for code 1001 and password abc, covering text with no usable
                    // separator.
                    if(dt==null || !(dt.Count > 0)  )
                    {
                        ls_sql=string.Format("select * from receiver where concat(code,password)='{0}'",MySqlHelper.EscapeString(xs_empID));
                        dt=sc.GetSQLJSon(ls_sql);
                    } 
                    if(dt==null || !(dt.Count > 0)  )
                    {
                        throw new Jalmevik.ServerWarningException("无效的授权用户!");
                       
                    }  
                    // The code from the matched row replaces the entered id, so the permission
                    // query uses the value stored in receiver.
                    dic_par["receid"]=dt.FirstOrDefault().GetString("code") ;
                    // pur_grade is matched as ",func,", so a list stored like ",A1,B2,C3," matches
                    // B2 but not B; the first and last entries match only when the stored value
                    // has commas around them.
                    ls_sql=string.Format("select 1 from receiver_pur where code='{0}' and pur_grade like '%,{1},%'",dic_par.GetString("receid"),as_func==string.Empty ?  "B2" : as_func    );
                   
                    if(!sc.Exists(ls_sql))
                    {
                        throw new Jalmevik.ServerWarningException("该收银员不能进行本项操作4!");
                       
                    } 


                }
                // Reached only when every check passed; each refusal leaves by exception.
                return true;   
                  
            }
            
            public  bool uf_checkpur(string as_receid,string as_func) 
            {   
                

                 return false;
            }

         
         
            /// <summary>
            /// Voids the current sale unless it is already cleared, then zeroes the amounts in Bill
            /// and returns null. The receipt from dic is compared with sales.id, and a row with
            /// suspend 8 or 9 counts as cleared and skips straight to the reset. Otherwise the void
            /// is refused when settled payments exist, when a member order for the receipt has
            /// status 1, when a 会员充值 or 会员办卡 sale's order has status 1, or when the sale holds a
            /// 收银续款 line.
            /// </summary>
            public virtual object uf_clear(SQLDbConnection sqlcnn,xdic dic)
            {
               
                
                string Sql="";

                string encode="";
                decimal total=0;
                string ls_payment = "";
                string receipt=string.Empty;
                
                receipt=ForestJson.GetItem(dic,"receipt");
                 
                Sql=string.Format("select 1 from sales where id='{0}' and suspend in (8,9)",MySqlHelper.EscapeString(receipt));

                if(!sqlcnn.Exists(Sql))
                {
                    // Each payment type has its own test of being settled: for the card types a
                    // billid other than 待结帐 and a status other than -1, for credit cards a
                    // recorded card type or id, for the mobile payments any billid. The first
                    // matching payment name goes into the error message.
                    Sql=string.Format(@"select payment from salestender 
							where id={0} 
							and ((payment='提货卡' and ifnull(billid,'')<>'待结帐' and status<>-1)
									or (payment='储值卡' and ifnull(billid,'')<>'待结帐' and status<>-1)
									or (payment='信用卡' and (ifnull(cardtype,'')<>'' or ifnull(cardid,'')<>''))
									or (payment='平台支付' and ifnull(billid,'')<>'待结帐')
									or (payment='积分' and ifnull(billid,'')<>'待结帐')
									or (payment='支付宝' and ifnull(billid,'')<>'')
									or (payment='微支付' and ifnull(billid,'')<>'')
									or (payment='翼支付' and ifnull(billid,'')<>'')
							) limit 1", Bill.id);
                

                    ls_payment=sqlcnn.GetString(Sql);

                    if(ls_payment!=string.Empty)
                    {
								 
                        throw new System.Exception("存在" + ls_payment + "消费,不允许清除!");
                  
                    }
			 
					
                    // Checked only when the bill has both an id and a receipt number.
                    if(Bill.id>0 && Bill.receipt!=string.Empty)
                    {
                    
                        Sql=string.Format("select 1 from vip_orders where receipt='{0}' and status in (1)",Bill.receipt);

                        if(sqlcnn.Exists(Sql))
                        { 
                       
                             throw new System.Exception("当前状态不允许清除!");
                      
                        }
                    
                    }
                 
                    // For recharge or card-issue sales, the card id stored on the sale is looked
                    // up as the billid of a vip_orders row; status 1 there blocks the void.
                    Sql=string.Format("select cardid from sales where id={0} and roomid in('会员充值','会员办卡')",Bill.id.ToString());

                    encode=sqlcnn.GetString(Sql);

                    if(encode!=string.Empty)
                    {
                        Sql=string.Format("select 1 from vip_orders where billid='{0}' and status=1",encode);

                        if(sqlcnn.Exists(Sql))
                        {
                       
                            throw new System.Exception("会员充值已完成,不允许清除!");
                       
                        }
                    }
                    Sql=string.Format("select 1 from salesitems where id={0} and code='收银续款'",Bill.id.ToString());
                 
                    if(sqlcnn.Exists(Sql))
                    {
                    
                         throw new System.Exception("收银续款不允许清除!");
                   
                    }
              
                    // uf_gettotal returns SQL text for the 作废 total, and the status updates are
                    // appended so everything runs in one transaction. Waste-day rows other than
                    // 授权操作 are retyped, and both sales and sales_bak get suspend 8, a value the
                    // opening check treats as cleared.
                    Sql=uf_gettotal(sqlcnn,ref total,"作废") ;

                    Sql+=string.Format(@"update sell_waste_day set type='作废' where receipt='{0}' and type<>'授权操作';
						update sales set Suspend = 8 where id={1};update sales_bak set Suspend = 8 where id={1};", Bill.receipt, Bill.id);

                    sqlcnn.ExecuteTransaction(Sql);
                }
                
                // The reset runs on both paths, including when the sale was already cleared, so
                // Bill no longer carries the sale id afterwards.
                Bill.id=0;
                Bill.paid=0; 
                Bill.pay_total=0; 
                Bill.pay_sum=0; 
                Bill.total=0; 

              
                return null;

            }
               

            /// <summary>
            /// Builds the request from the current bill via Bill.ExportJson and uses the default
            /// connection; it returns 1 whether or not the inner call returns null, and errors
            /// still arrive as exceptions.
            /// </summary>
            public int uf_customerid(bool ab_refresh=false,string sssss="")
            {
                xdic dic=Bill.ExportJson();
                return uf_customerid(dic,null,ab_refresh)!=null ? 1 : 1;
            }
      
            /// <summary>
            /// Attaches a member card to the current sale. The card text is looked up by mobile
            /// number or by card id or face, with a remote fetch as fallback. The chosen row must
            /// pass the check-value and state tests before sales, dic and Bill receive the card
            /// fields. With ab_refresh, qualifying lines are re-entered through uf_modify_amou, and
            /// dic receives the new totals and line list; the method returns null.
            /// </summary>
            public virtual object uf_customerid(xdic dic,SQLDbConnection sqlcnn=null,bool ab_refresh=false)
            {   
               //会员卡程序
                string ls_cardid = string.Empty;
                string ls_face="";
				string ls_sql="";
                int li_try=0;

                xdic dr=null;
                string lrc=string.Empty;
                string ls_barcode=string.Empty;
                List<xdic> dtd=null;
                decimal ls_integral_t=0;
				bool is_last=false;
				int mi=0;
				  
                // sqlcnn defaults to sqlca, but the card-id queries in the retry loop run on sqlca
                // in every case.
                if(sqlcnn==null)sqlcnn=sqlca;
             
                // A sale must already exist; Bill.id of 0 is refused before any lookup.
                if(!(Bill.id>0))throw new System.Exception("获取收银小票信息失败!");
                

                ls_cardid=ForestJson.GetItem(dic,"vip_card");
                if(ls_cardid==string.Empty)ls_cardid=dic.GetString("card_id");
                if(ls_cardid==string.Empty)throw new System.Exception("未能提取到会员卡信息");


                // The mobile lookup runs when the caller marks the input as 手机号 or when the text
                // is 11 characters and passes IsMobilePhone; it can return several cards for one
                // customer.
                if(ForestJson.GetItem(dic,"input_fs")=="手机号" || ( ls_cardid.Length==11 &&  base_function.IsMobilePhone(ls_cardid)))
                {
                    ls_sql=string.Format(@"
				select 
					vip_cards.state,
					vip_cards.card_face,
					vip_cards.vip_type,
					(case when vip_cards.VALITIME is not null or  vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,
					vip_cards.card_type,
					vip_cards.integral_all,
					vip_customers.name as name,
					vip_cards.card_id
				from vip_cards,vip_customers 
				where 
					vip_customers.mobile='{0}'
					and vip_cards.customer_id=vip_customers.id
				",MySqlHelper.EscapeString(ls_cardid));
                    dtd=sqlcnn.GetSQLJSon(ls_sql);
                }
		
                if(!(dtd!=null && dtd.Count>0))
                {
                    // Strips ;, ? and + and the full-width ； and ？ from the entered text before
                    // the card-id lookup.
                    ls_cardid=ls_cardid.Replace(";","").Replace("?","").Replace("+","");
                    ls_cardid=ls_cardid.Replace("；","").Replace("？","");
                    int  xs_id0=ls_cardid.IndexOf("00000000");

                    // Strings of 16 or more characters with eight zeros after position 0 carry a
                    // check value: the last 3 characters become lrc and the last 11 are dropped.
                    // Example: "12345678" + "00000000" + "XYZ" (19 characters) gives card id
                    // "12345678" and lrc "XYZ".
                    if(xs_id0>0  && ls_cardid.Length>=16)
                    {
                        lrc=ls_cardid.Substring(ls_cardid.Length-3);
                        ls_cardid=ls_cardid.Substring(0,ls_cardid.Length-11);
                    }

                    if(ls_cardid!=string.Empty)
                    {
				        // Matches either card_id or card_face, preferring an exact card_id hit,
				        // and returns at most one row; lrc is selected here for the check below.
				        ls_sql=string.Format(@"select 
					vip_cards.state,
					vip_cards.card_face,
					vip_cards.vip_type,
					(case when vip_cards.VALITIME is not null or  vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,
					vip_cards.card_type,
					vip_cards.integral_all,
					(select name from vip_customers where vip_customers.id=vip_cards.customer_id limit 1) as name,
					vip_cards.card_id,
					vip_cards.lrc
				from vip_cards where card_id='{0}' or card_face='{0}' order by (case when card_id='{0}' then 0 else 1 end) limit 1",MySqlHelper.EscapeString(ls_cardid));  
                    }

              
                    // Two passes: query, and when nothing is found ask the remote server on a
                    // background thread and wait for it before the next pass.
                    for(li_try=0;li_try<=1;li_try++) 
			        {
				        dtd=sqlca.GetSQLJSon(ls_sql);

				        if(dtd!=null && dtd.Count>0) break;

                        // The thread signals in finally, so the wait ends early whether the remote
                        // call succeeds or fails; every error inside the thread is swallowed.
                        AutoResetEvent signal11=new AutoResetEvent(false);
                        (new Thread(()=>
				        {
                            Thread.CurrentThread.IsBackground=true;
                            try
                            {
                                using(BaseConnection conn= uf_server_connect("ServerConfig"))
                                {    
                                    // Asks the server's GetCardMoney for the card list of this
                                    // card id; the reply is read for vip_cards and vip_customers
                                    // arrays.
                                    xdic dic_par=new xdic("PayType","储值卡","item","cardlist","card_id",ls_cardid);
                                    string all_do=conn.GetCardMoney(xjson.to_string(dic_par));  

                                    dic_par=xjson.to_object(all_do) as xdic;

                                    if(dic_par!=null)
                                    {
                                        // Returned rows become replace statements keyed on
                                        // authcode and mobile1 and are written through a cloned
                                        // connection, so the thread does not use the caller's
                                        // connection.
                                        string ms=ForestJson.to_sql(dic_par["vip_cards"],"vip_cards","replace","","authcode",";",0);
								        ms+=ForestJson.to_sql(dic_par["vip_customers"],"vip_customers","replace","","mobile1",";",0);

                                           
                                        if(ls_sql.Length>10)
                                        {
                                            using (SQLDbConnection conn1=sqlca.Clone() as SQLDbConnection) 
                                            {
                                                conn1.Open();
                                                conn1.ExecuteSQLTransaction(ms);       
                                            }
                                        }
                                    }
                                }

                            }
                            catch
                            {

                            }
                            finally
                            {
                                 if(signal11!=null)
                                 {
                                    try
                                    {
                                        signal11.Set();
                                    }
                                    catch
                                    {
                                    }
                                 }
                            }
                   
				        })).Start();
                         // 0.06m*100000 is 6000 milliseconds; after that the loop moves on whether
                         // or not the thread finished. Setting the captured variable to null makes
                         // a late thread skip Set, and a Set on the closed event is caught.
                         signal11.WaitOne((int)(0.06m*100000));
                         signal11.Close();
                         signal11=null;
			       }
                }

		 
                // A null result means the query failed, so the connection's stored exception is
                // rethrown; an empty list means the card is unknown.
                if(dtd==null)
                {
                    throw sqlcnn.ex;
                }
				
			    if(dtd.Count==0)
                {
                    throw new System.Exception("无效的会员卡");
                }

                // With several rows, cards in state 正常 come first, then the one with the highest
                // integral_all.
                dr=dtd.OrderBy(row=>row.GetString("state")=="正常" ? 0 : 1).ThenByDescending(row=>row.GetDecimal("integral_all")).FirstOrDefault();
					    
                ls_face=ForestJson.GetItem(dr,"state");

			    // The check value split from the input must equal the card's stored lrc.
			    if(lrc!=ForestJson.GetItem(dr,"lrc"))
                {
                    throw new System.Exception("卡校验位校验失败!");
                }

                // Cards whose state is anything but 正常 are refused, with the state shown in the
                // message.
                if(ls_face!="正常")
                {
					
				    throw new System.Exception("该卡当前状态为"+ls_face+"不可用!");
                }
 
							
				 // The sale records card_id, card face, vip_type as cardtype and the current
				 // points total before the in-memory bill is updated.
				 ls_sql=string.Format("update sales set cardid='{1}',card_face='{2}',cardtype='{3}',integral_all={4} where id={0};",
				    Bill.id,dr.GetString("card_id"),dr.GetString("card_face"),dr.GetString("vip_type"),dr.GetDecimal("integral_all"));

			     sqlcnn.ExecuteTransaction(ls_sql); 


                // Every column of the chosen row is copied into the caller's dic, overwriting keys
                // of the same name.
                foreach(var aaa in dr)
                {
                    dic[aaa.Key]=aaa.Value;
                }
                Bill.vip=dr.GetString("card_id");
                Bill.card_face=dr.GetString("card_face");
                Bill.vip_type=dr.GetString("vip_type");


                if(ab_refresh)
                {  
                    dtd=null;

                    // Lines qualify when selltype is under 30 and not 4 or 9, and when member
                    // pricing applies. That covers memprice below price with SYS.MempriceON set to
                    // YES, a running pop_info promotion for this vip_type, the vip type listed in
                    // VIPZK_VIPTYPE, or any running 会员卡类折扣促销 promotion. 更正 lines are processed
                    // first, then the rest by line number.
                    ls_sql=string.Format(@"select 
						s.line_no,
						s.code,
						s.amount,
						s.sum_sell,
						round(s.sum_sell / s.amount,2) as sell_price,
						commodity.price,
						commodity.memprice,
						s.isplu,
						s.selltype,
						s.barcode,
						(case when commodity.nature='联营号' and commodity.price=0 then s.price else 0 end) as price
					from salesitems s,commodity 
					where s.id={0} and commodity.code=s.code 
						and s.selltype<30
						and s.selltype not in (4,9)
						and (('{1}'='YES' and commodity.memprice>0 and commodity.memprice<commodity.price)
							or commodity.code in (select code from pop_info where enddate>=date_format(now(),'%Y-%m-%d') and vip_type like '%{2}%') 
							or '{3}' like '%{2}%'
							or exists(select 1 from pop_info where pop_info.bill_type='会员卡类折扣促销' and pop_info.enddate>=date_format(now(),'%Y-%m-%d')) )
					order by (case when s.type='更正' then 0 else 1 end),s.line_no asc",Bill.id,SYS.MempriceON,Bill.vip_type,SYS.posetup["VIPZK_VIPTYPE"]);
                    
                    dtd=sqlcnn.GetSQLJSon(ls_sql);
                    foreach(var row in dtd)
                    {
                        string sell_code=ForestJson.GetItem(row,"code");
                        int line_no=row.GetInt32("line_no");
                        string barcode=ForestJson.GetItem(row,"barcode");
                        int isplu=row.GetInt32("isplu");
                        var sell_amou=row.GetDecimal("amount");
                        decimal sell_price=row.GetDecimal("price");

                        int sell_type=row.GetInt32("selltype");
                        
                        ls_barcode="";
                        Bill.barcode=barcode;

                        // Weighed items (isplu 1 with a 13- or 18-character barcode) carry an
                        // amount inside the barcode.
                        if(isplu==1 && (barcode.Length==13 || barcode.Length==18 ))
                        {
                            // Characters 8 to 12 are scaled by 0.1 or 0.01 per SYS.hjtm_prec and
                            // given the line's sign. Example: barcode 2001234005673 yields
                            // "00567", so 5.67 at 0.01 or 56.7 at 0.1, and -5.67 for a negative
                            // quantity.
                            ls_integral_t=System.Math.Round(decimal.Parse(barcode.Substring(7,5)) * (SYS.hjtm_prec==1?0.1m:0.01m),2 )*(sell_amou<0?-1:1);

                            // The quantity is passed on only for selltype 2 or 3, flagged 会员卡, and
                            // is 0 for other types. This does not apply when an 18-character
                            // barcode meets sys_hjtm JEAMOU with SALE_PRICE_TYPE1 set to 1, where
                            // the quantity is kept.
                            if(!(Bill.barcode.Length==18 && SYS.sys_hjtm=="JEAMOU" &&  SYS.posetup["SALE_PRICE_TYPE1"]=="1"))
                            {   
                                if(sell_type==2 || sell_type==3)
                                {   
                                    sell_amou=row.GetDecimal("amount");
                                    ls_barcode="会员卡";
                                } 
                                else
                                {
                                    sell_amou=0;
                                }
                            }
                            
                        }
                        else
                        {
                           ls_integral_t=0;
                        }

						// is_last is passed to uf_modify_amou as true only for the final
						// qualifying line.
						mi+=1;
						is_last=mi==dtd.Count;

                        object anss=uf_modify_amou(sqlcnn,line_no,sell_code,barcode,sell_amou,0,sell_price,ls_integral_t,isplu,is_last,vipType:Bill.vip_type,flag:ls_barcode);
                       
                        // Each call must return a list of rows; anything else aborts the refresh
                        // with an exception.
                        if(anss==null || !(anss is List<xdic>))
                        {
                            throw new System.Exception("提取收银结果失败!");
                        }

                    }

                    // Reloads every line of the sale with product details, not only the repriced
                    // ones, for return to the caller.
                    ls_sql=string.Format(@"select 
						s.line_no,
						s.code,
						s.amount,
						s.sum_sell,
						round(s.sum_sell / s.amount,2) as sell_price,
						round(s.sum_sell / s.amount,2) as sale_price,
						commodity.price,
						commodity.memprice,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.nature,
						commodity.provider,
						s.isplu,
						s.selltype,
						s.barcode,
						(case when commodity.nature='联营号' and commodity.price=0 then s.price else 0 end) as price
					from salesitems s,commodity 
					where s.id={0} and commodity.code=s.code
					order by (case when s.type='更正' then 0 else 1 end),s.line_no asc",Bill.id);
                    
                    dtd=sqlcnn.GetSQLJSon(ls_sql);

                    // Bill totals and the reloaded lines are written into dic before the bill info
                    // is reloaded from the database.
                    dic["total"]= Bill.total;
                    dic["pay_total"]= Bill.pay_total;
                    dic["pay_sum"]= Bill.pay_sum;
                    dic["salesitems"]= dtd;
                    uf_reload_billinfo(Bill.id,null,true);
                }

                return null; 
            }

            #region  根据手机号获取卡列表
            /// <summary>
            /// 根据手机号或会员卡卡号获取多个会员列表
            /// </summary>
            public virtual List<xdic>  GetCustomeridList(xdic dic,SQLDbConnection sqlcnn=null)
            {   
                
                // Runs the same mobile or card lookup and remote fallback as uf_customerid without
                // needing a sale, and returns the rows without the lrc or state tests. The mobile
                // path can return several cards, and valistate here depends only on VALITIME.
                string ls_cardid = string.Empty;
				string ls_sql="";
                int li_try=0;
               
                string lrc=string.Empty;
                List<xdic> dtd=null;

                if(sqlcnn==null)sqlcnn=sqlca; 

                ls_cardid=ForestJson.GetItem(dic,"vip_card");
                if(ls_cardid==string.Empty)ls_cardid=dic.GetString("card_id");

                if(ls_cardid==string.Empty)  throw new System.Exception("未能提取到会员卡信息");
                
                if(ForestJson.GetItem(dic,"input_fs")=="手机号" || ( ls_cardid.Length==11 &&  base_function.IsMobilePhone(ls_cardid)))
                {
                    ls_sql=string.Format(@"
				select 
					vip_cards.state,
					vip_cards.card_face,
					vip_cards.vip_type,
					(case when vip_cards.VALITIME is null then 'NO' else 'YES' end) as valistate,
					vip_cards.card_type,
					vip_cards.integral_all,
					vip_customers.name as name,
					vip_cards.card_id
				from vip_cards,vip_customers 
				where 
					vip_customers.mobile='{0}'
					and vip_cards.customer_id=vip_customers.id
				",MySqlHelper.EscapeString(ls_cardid));
                    dtd=sqlcnn.GetSQLJSon(ls_sql);
                }
		
                if(!(dtd!=null && dtd.Count>0))
                {
                    ls_cardid=ls_cardid.Replace(";","").Replace("?","").Replace("+","");
                    ls_cardid=ls_cardid.Replace("；","").Replace("？","");
                    int  xs_id0=ls_cardid.IndexOf("00000000");

                    // Same check-value split as in uf_customerid, but lrc is never compared
                    // afterwards.
                    if(xs_id0>0  && ls_cardid.Length>=16)
                    {
                        lrc=ls_cardid.Substring(ls_cardid.Length-3);
                        ls_cardid=ls_cardid.Substring(0,ls_cardid.Length-11);
                    }

                    if(ls_cardid!=string.Empty)
                    {
				        ls_sql=string.Format(@"select 
					vip_cards.state,
					vip_cards.card_face,
					vip_cards.vip_type,
					(case when vip_cards.VALITIME is null then 'NO' else 'YES' end) as valistate,
					vip_cards.card_type,
					vip_cards.integral_all,
					(select name from vip_customers where vip_customers.id=vip_cards.customer_id limit 1) as name,
					vip_cards.card_id,
					vip_cards.lrc
				from vip_cards where card_id='{0}' or card_face='{0}' order by (case when card_id='{0}' then 0 else 1 end) limit 1",MySqlHelper.EscapeString(ls_cardid));  
                    }

              
                    // Same two-pass query with a background remote fetch; the last query result is
                    // returned whether or not the fetch filled it.
                    for(li_try=0;li_try<=1;li_try++) 
			        {
				        dtd=sqlca.GetSQLJSon(ls_sql);

				        if(dtd!=null && dtd.Count>0) break;
                           AutoResetEvent signal=new AutoResetEvent(false);
                        (new Thread(()=>
                        {
                            Thread.CurrentThread.IsBackground=true;
                            try
                            {
                               using(BaseConnection conn= uf_server_connect("ServerConfig"))
                                {    
                                    xdic dic_par=new xdic("PayType","储值卡","item","cardlist","card_id",ls_cardid);
                                    string asss=conn.GetCardMoney(xjson.to_string(dic_par));  

                                    dic_par=xjson.to_object(asss) as xdic;

                                    if(dic_par!=null)
                                    {
                                        string ms=ForestJson.to_sql(dic_par["vip_cards"],"vip_cards","replace","","authcode",";",0);
								        ms+=ForestJson.to_sql(dic_par["vip_customers"],"vip_customers","replace","","mobile1",";",0);

                                    
                                        if(ls_sql.Length>10)
                                        {
                                           
                                            using (SQLDbConnection conn1=sqlca.Clone() as SQLDbConnection) 
                                            {
                                
                                                conn1.Open();
                                                conn1.ExecuteSQLTransaction(ms);        
                                            }
                                        }
                                    }
                                }

                            }
                            catch
                            {

                            }
                            finally
                            {
                                 if(signal!=null)
                                 {
                                    try
                                    {
                                        signal.Set();
                                    }
                                    catch
                                    {
                                    }
                                 }
                            }
                   
				        })).Start();
                         // Waits at most 6000 milliseconds (0.06m*100000) per pass.
                         signal.WaitOne((int)(0.06m*100000));
                         signal.Close();
                         signal=null;
			       }
                }

                // null means the last query failed; callers must handle both null and an empty
                // list.
                return dtd;
            
            }
            #endregion

            #region       
            /// <summary>
            /// Resolves entered text to a card id for later lookups, or throws WarningException;
            /// obj1 must be an SQLDbConnection. When the local search finds any card, the entered
            /// text itself is returned unchanged. Only a remote fetch replaces it with a card_id
            /// from the server.
            /// </summary>
            object sFunc(object obj1,string ls_cardid)
            {

				string ls_sql="";
				// Candidates exclude cards whose card_id equals the customer id, cards not in a
				// blank or 正常 state, and SV cards other than the book card. Customers that are 禁用
				// or have id 不记名 or 自动新建 are not joined. sort ranks an exact card_id hit, then a
				// face hit, then the customer's VIP_CARD, with SV cards last.
				string select_sql = "select\r\n" +
                    "	vip_cards.card_id as card_id,\r\n" +
                    "	vip_cards.card_face,\r\n"+
                    "	vip_cards.card_face as code,\r\n"+
                    "	ifnull(vip_customers.name,'') as name,\r\n"+
                    "	vip_customers.id_card as id_card,\r\n"+
                    "	vip_customers.homephone as homephone,\r\n"+
                    "	vip_customers.mobile as mobile,\r\n"+
                    "	'' as smallmobile,\r\n"+ 
                    "	vip_cards.integral_all as integral_all,\r\n"+
                     "	 (case when vip_cards.card_id='{0}' then -9999 \r\n"+
                    "			when vip_cards.card_face='{0}' then -8888 \r\n"+       
                    "			when vip_customers.VIP_CARD=vip_cards.card_face then -7777 \r\n"+    
                    "			when vip_cards.vip_type='SV' then 9999 else 0 end) as sort,\r\n"+
                    "	vip_cards.state,\r\n"+
                    "	vip_cards.vip_type,\r\n"+
                    "	(case when vip_cards.VALITIME is not null or  vip_cards.agent_type='WX' then 'YES' else 'NO' end) as valistate,\r\n"+
                    "	vip_cards.card_type,\r\n"+
                    "	vip_cards.card_money,\r\n"+
                    "	ifnull(vip_cards.stopdate,'2199-12-31') as stopdate,\r\n"+
                    "	vip_cards.organ\r\n"+
                    "from vip_cards left join vip_customers on vip_customers.id = vip_cards.customer_id and ifnull(vip_customers.state,'')<>'禁用' and vip_customers.id<>'不记名' and vip_customers.id<>'自动新建'\r\n"+
                    " where  \r\n"+
                    "	vip_cards.card_id<>vip_cards.customer_id   \r\n"+
                    "	and  vip_cards.state in ('','正常','  ',' ') \r\n"+
                    "	and (vip_cards.vip_type<>'SV' or vip_cards.card_id=vip_cards.book_id)";
				// The entered text may match card id, face, mobile, home phone, id card or work
				// phone.
				string cond = "vip_cards.card_id='{0}' or vip_cards.card_face='{0}' or vip_customers.mobile='{0}' or vip_customers.homephone='{0}' or vip_customers.id_card = '{0}' or vip_customers.workphone='{0}'";

				// The input is padded with zeros and the face matched as a suffix after six zeros,
				// so leading zeros may differ: input 123 matches face 00123, and input 00123
				// matches face 123.
				if( SYS.posetup["FACE_PadLeft"] == "YES" )cond = cond + " or '00000000000000000000000{0}' like concat('%000000',vip_cards.card_face)";

				// cond is formatted first and gf_format_where adds it to the select; the second
				// Format fills the {0} still left in the sort expression.
				cond=string.Format(cond,MySqlHelper.EscapeString(ls_cardid));

				select_sql = base_function.gf_format_where(select_sql, cond);
				ls_sql=string.Format(select_sql, MySqlHelper.EscapeString(ls_cardid));
				ls_sql+=" order by sort asc";


				SQLDbConnection scc=obj1 as SQLDbConnection;
				var dtc = scc.GetSQLJSon(ls_sql);

				// The remote server settings are read from the ServerConfig section of the
				// module's .ini file in the application path.
				string iniFile =Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";
				string ls_result="";

				// The remote fallback runs once, and only when the local search found nothing.
				if(dtc==null || !(dtc.Count>0))
				{  
					string ls_found=string.Empty;
					AutoResetEvent signal1=new AutoResetEvent(false);
					(new Thread(()=>
					{
						Thread.CurrentThread.IsBackground=true;
						try
						{
						   using(TeroConnection conn= new TeroConnection())
							{    
								conn.Open(iniFile,"ServerConfig");

								xdic dic_par=new xdic("PayType","储值卡","item","cardlist","card_id",ls_cardid);
								ls_result=conn.GetCardMoney(xjson.to_string(dic_par));  

								dic_par=xjson.to_object(ls_result) as xdic;

								if(dic_par!=null)
								{
									ls_sql=ForestJson.to_sql(dic_par["vip_cards"],"vip_cards","replace","","authcode",";",0);
									ls_sql+=ForestJson.to_sql(dic_par["vip_customers"],"vip_customers","replace","","mobile1",";",0);

									if(ls_sql.Length>10)
									{
											
										using (SQLDbConnection conn1=scc.Clone() as SQLDbConnection) 
										{
								
											conn1.Open();
											conn1.ExecuteSQLTransaction(ls_sql);        
										}
									}
									// Among the returned cards, one whose card_id, then one whose
									// card_face, equals the reply's card_id is preferred; its
									// card_id becomes the result.
									var  sss=(from row in dic_par["vip_cards"] as object[]
										orderby  (row as xdic).GetString("card_id")==dic_par.GetString("card_id") ? 0 : 9999,
										         (row as xdic).GetString("card_face")==dic_par.GetString("card_id") ? 0 : 9999
										select row);

									ls_found=(sss.FirstOrDefault() as xdic)?.GetString("card_id");
								}
								else
								{
									ls_found=string.Empty;  
								}
							}

						}
						catch
						{

						}
						finally
						{
								if(signal1!=null)
								{
								try
								{
									signal1?.Set();
								}
								catch
								{
								}
								}
						}
				  
					})).Start();
					// 0.04m*100000 is 4000 milliseconds; on timeout ls_cardid becomes empty and
					// the invalid-card exception follows.
					bool lb_done=signal1.WaitOne((int)(0.04m*100000));
					signal1.Close();
					signal1=null;
					ls_cardid=lb_done ? (ls_found ?? string.Empty) : string.Empty;
				}     
				if(ls_cardid==string.Empty)
				{
					throw new Jalmevik.WarningException("无效的会员卡卡号");
				}

				return ls_cardid;
            }
            #endregion

            /// <summary>
            /// Throws in every case, carrying ls_info as the message.
            /// </summary>
            public void uf_errormsg(string ls_info)
		    {
                throw new System.Exception(ls_info);
            }

		    public void uf_errornowait(string ls_info)
		    {
                
            }

            /// <summary>
            /// Logs the message through uf_operator_log, ignoring any failure of the log, then
            /// throws it so the caller's flow stops.
            /// </summary>
            public void uf_errorwait(string ls_info)
		    {
			     
				try
                {
					uf_operator_log(ls_info, "");//计入系统工作日志
				}
				catch
                {
				}  

                throw new System.Exception(ls_info);
			  

		    }
    }
}
