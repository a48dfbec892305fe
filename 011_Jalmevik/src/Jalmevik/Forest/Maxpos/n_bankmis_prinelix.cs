/*
 * Adapter that sends each request to a server through a TeroConnection instead of a local library.
 * InitTransParm fills the tables for BankType 正禾软件, and Authen copies the configured server into
 * posetup. SetQueryData adds today's date range for report operations. StartExecProcess merges
 * posetup and jin into one request for the Bankmis service and keeps the decoded JSON reply as
 * Result and jout.
 */
using System;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Xml.Schema;

namespace Jalmevik.Forest.Maxpos
{
    public class n_bankmis_prinelix : n_bankmis_str
    {
        public override string InitTransParm()
        {
           switch (BankType)
            {
                case "正禾软件":
                    Parmin = "{'交易代码':2,'交易金额':12,'POS流水号':6,'收款机号':10,'收款员号':10,'检索参考号':15,'授权号':6,'原交易日期':8,'卡片类型':1,'交易索引号':76,'二磁道':37,'三磁道':104,'原交易代码':2,'原终端号':15,'原授权号#':6,'缴费账户编号':3,'门店号':20,'单据号':30,'订单号':15,'原批次号':6,'原交易时间':6,'原交易金额':12}";
                    Parmout = "{'返回码':6,'返回码含义':40,'POS流水号':6,'授权号':6,'批次号':6,'卡号':19,'有效期':4,'银行号':2,'参考号':12,'终端号':15,'商户号':15,'交易金额':12,'交易索引号':16,'自定义域':74,'发卡行代码':8,'银行主机日期':8,'银行主机时间':6,'订单号':15,'交易代码':2,'小票打印方式':1}";
                    //opList中的键是交易代码,用10进制存储。值是刷卡机显示的内容。将刷卡机显示的内容与交易代码组合起来放在opList中。
                    opList = "01:消费,02:撤销,03:查余额,09:退货,12:重打印,14:当班结算";
                    break; 
            }
            return String.Empty;
        }

        public override bool CheckOperationEnabled(key_function fun,string opname="")
        {
            // Every operation is allowed, whatever state the bill is in.
            return true;
        }

        public override bool ReadCreditcard()
        {
            string ls_value = string.Empty;
            string ls_card = string.Empty;
            if (",查询,".IndexOf(OperationType) < 0) return true;
            return true;
        }

        public override bool Authen()
        {
            // The server that reaches the terminal (Bankmis) is the HQ server of posetup.
            g.xdic cardmsg = new g.xdic { ["Server"] = posetup["server_name"], ["Port"] = posetup["server_port"] };
                                                            
            if( cardmsg == null)
            {
                Result = null;
                return false;
            }

            // server_name and server_port are stored back into posetup under Server and Port,
            // where StartExecProcess looks them up.
            foreach(KeyValuePair<String, object> kvp in cardmsg)
            {
                 posetup[kvp.Key] = kvp.Value.ToString();
            }
            
            return true;
        }
        public override bool SetQueryData()
        {
            // Both dates are today, stored in posetup as DateTime text, and only for 明细浏览 and
            // 汇总对帐.
            g.xdic qs = new g.xdic( new object[] { "startdate",DateTime.Today,"enddate", DateTime.Today });
            if( OperationType != "明细浏览" && OperationType != "汇总对帐") return true;

            foreach(KeyValuePair<String,object> kvp in qs)
            {
                posetup[kvp.Key] = kvp.Value == null ? null : kvp.Value.ToString();
            }

            return true;
        }
       public override int StartExecProcess()
        {
            string ls_value = String.Empty;
            BaseConnection TC = new TeroConnection();
            g.xdic  objin =new g.xdic() ;
            // posetup entries go in first, and jin entries overwrite any with the same key.
            foreach (KeyValuePair<String, String> kvp in posetup)
            {
                objin[kvp.Key] = kvp.Value;
            }
            foreach (KeyValuePair<String, object> kvp in jin)
            {
                objin[kvp.Key] = kvp.Value;
            }

            TC.Server = objin.GetString("Server");
            TC.Port = objin.GetString("Port");
            // A missing server or a non-numeric port throws WarningException before any connection
            // is opened.
            if (TC.Server == string.Empty || !base_function.IsNumber (TC.Port)) throw new WarningException("服务器配置不正确");

            TC.Open();
            ls_value = TC.ServiceInvoke("Bankmis", objin) as string;
            bool decode = false;

            // The reply may be JSON text whose value is itself JSON text, so a string result is
            // parsed once more. Anything that is not a g.xdic gives -1.
            var Key = g.xjson.to_object(ls_value);
            if (Key is string)
            {
                Key = g.xjson.to_object(Key as string);
            }
            Result = (Key as g.xdic);
            if (Result == null) return -1;
            Result["isHandInput"] = ForestJson.GetItem(jin, "isHandInput");
            // The terminal's reply is the exchange's output, checked by the caller.
            jout = Result;
            return 0;

        }

    }
}
