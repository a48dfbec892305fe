/*
 * Base class for bank card-terminal adapters, together with the transport variants built on it.
 * GetBankmis picks a subclass by name and calls its InitTransParm, which fills the Parmin and
 * Parmout width tables and the operation list. It also loads the terminal library once per
 * process. SetOperationType then parses those tables into optin and optout and resets jin; the
 * Set… steps read optin and Parmin, so they need it first. StartExecProcess sends jin and fills
 * jout, which CheckProcessResult and CheckPayResult then judge. The str, json and structure
 * subclasses differ only in how they pack jin and jout around the ref-object overload of
 * StartExecProcess.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices; 
using System.Data; 
using System.Data.Common;
using System.Drawing.Printing;
using System.Security.AccessControl;

namespace Jalmevik.Forest.Maxpos
{
    /// <summary>
    /// 银行MIS类
    /// </summary>
    public class n_bankmis
    {
        /// <summary>
        /// Name passed to GetBankmis(as_type). Subclasses switch on it in InitTransParm, and it is
        /// handed to GetResultFile and to SetMoney(String, decimal).
        /// </summary>
        public string BankType = string.Empty;
        /// <summary>
        /// Request layout as JSON-like text mapping each field name to its width, such as
        /// {'交易代码':2,…}. SetOperationType turns single quotes into double quotes before parsing,
        /// and GetBankConfig searches it for the quoted field name.
        /// </summary>
        public string Parmin = string.Empty;
        /// <summary>
        /// Response layout in the same form. SetOperationType parses it into optout, and its key
        /// order gives the order of fields in the reply.
        /// </summary>
        public string Parmout = string.Empty;
        public string KeyValueInConfig = string.Empty;
        public string KeyValueOutConfig = string.Empty;

        /// <summary>
        /// Either text of the form "code:name,code:name" or a List&lt;g.xdic&gt; whose items carry
        /// "code" and "name"; SetOperationType reads only these two shapes.
        /// </summary>
        public object opList = null;
        //定义两个json对象，一个用于传入银联系统，一个用于获取银联系统返回的参数数据
        public g.xdic jin = new g.xdic();
        public g.xdic jout = new g.xdic();
        public g.xdic dic = new g.xdic();
        public g.xdic Result = new g.xdic();

        public string OperationCode = string.Empty;
        public string OperationType = string.Empty;
        /// <summary>
        /// Operation name that SetOperationType looks for when the caller names none.
        /// </summary>
        public string DefaultType = String.Empty;

        public string Posid = string.Empty;
        public string Receid = string.Empty;
        public string Receipt = string.Empty;
        public string OrderSN = string.Empty;
        public int    ReturnGoods = 0;

        /// <summary>
        /// Set by the checking methods before they return false, so callers can show the reason.
        /// </summary>
        public string Errmsg = String.Empty;
        /// <summary>
        /// Amount used by the parameterless SetMoney, so it must be set before that call.
        /// </summary>
        public decimal ad_pay = 0.00m;

        /// <summary>
        /// Parsed Parmin, mapping field name to width. uf_invoice, SetLRC and SetMoney read it, and
        /// n_bankmis_str uses it to pack the request.
        /// </summary>
        public g.xdic optin = new g.xdic();
        public g.xdic optout = new g.xdic();

        /// <summary>
        /// Last value that SetLRC placed into jin.
        /// </summary>
        public string LRC = string.Empty;

        /// <summary>
        /// Receipt file name; DeleteResultFile also accepts several names separated by ';'.
        /// </summary>
        public string ResultFile = string.Empty;
        /// <summary>
        /// Separator that uf_bankpay_print uses to split the receipt file.
        /// </summary>
        public string SplitStr = string.Empty;

        public MaxposInterface iw_parent = null;

        /// <summary>
        /// In n_bankmis_str this is appended after each request field and is used to split a
        /// StringBuilder reply.
        /// </summary>
        public String ParmSplitStr = string.Empty;

        /// <summary>
        /// Store settings. CheckOperationEnabled reads creditcard_empty from it, and subclasses add
        /// connection values to it.
        /// </summary>
        public g.xdicstring posetup = null;
        //mis系统路径
        public String path = @"C:\gmc\"; 
        /// <summary>
        /// Terminal library file name, looked up under path. GetBankmis loads it only when it
        /// contains no ':' and the file exists.
        /// </summary>
        public String dllname = String.Empty;
        public SQLDbConnection sqlca = null;

        //定义静态变量__dll_handler，用于存储加载的dll，因为每一个动态链接库只能加载一次
        static IntPtr __dll_handler = IntPtr.Zero;

        [DllImport("kernel32.dll", EntryPoint = "LoadLibrary", SetLastError = true)]
        private static extern IntPtr LoadLibrary(String path); //加载一个动态链接库
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        private static extern bool FreeLibrary(IntPtr handler); //释放一个动态链接库
        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        private static extern uint GetLastError(); //加载一个动态链接库失败后返回失败代码，如果这里的动态链接库包含入口函数，这个返回值可能返回动态链接库入口函数返回的代码

        /// <summary>
        /// Finalizing any instance releases the handle shared by every instance and sets it back to
        /// zero, so the next GetBankmis call loads the library again.
        /// </summary>
        ~n_bankmis()
        {
            if (__dll_handler != IntPtr.Zero)
            {
                FreeLibrary(__dll_handler);                
                __dll_handler = IntPtr.Zero;
            }
        }
        #region   根据银行名称生成相应mis对象
        /// <summary>
        /// Maps a display name to a subclass name, for example "银联商务(3.4)" to n_bankmis_ylsw34. A
        /// name with no match leaves as_bankmis empty and returns null, as does any failure to
        /// create or cast the type.
        /// </summary>
        public static n_bankmis GetBankmis(string as_type)
        {
            n_bankmis bank_mis = null;

            string as_bankmis = string.Empty;
            switch (as_type.ToUpper())
            {
                case "建行百富"://建行MIS授权管理
                    as_bankmis = "n_bankmis_jhbf";
                    break;
                case "捷文STR":
                    as_bankmis = "n_bankmis_jwstr";
                    break;
                case "捷文MIS":
                    as_bankmis = "n_bankmis_jwmis";
                    break;
                case "捷文MIS326":
                case "捷文MIS3.26":
                    as_bankmis = "n_bankmis_jwmis326";
                    break;
                case "捷文MIS327":
                case "捷文MIS3.27":
                    as_bankmis = "n_bankmis_jwmis327";
                    break;
                case "创识BMP":
                    as_bankmis = "n_bankmis_bmp";
                    break;
                case "Mispos建行":
                case "MISPOS建行":
                    as_bankmis = "n_bankmis_mispos";
                    break;
                case "Mispos":
                case "MISPOS":
                    as_bankmis = "n_bankmis_mispos";
                    break;
                case "银联商务":
                    as_bankmis = "n_bankmis_ylsw";
                    break;
                case "银联商务(GMC)":
                case "银联商务(新)":
                    as_bankmis = "n_bankmis_gmc";
                    break;
                case "银联商务34":
                case "银联商务(3.4)":
                    as_bankmis = "n_bankmis_ylsw34";
                    break;
                case "新利":
                    as_bankmis = "n_bankmis_xl";
                    break;
                case "通联支付":
                    as_bankmis = "n_bankmis_tlzf";
                    break;
                case "北京亚大":
                    as_bankmis = "n_bankmis_bjyd";
                    break;
                case "银石DLL":
                    as_bankmis = "n_bankmis_njys";
                    break;
                case "正禾软件":
                case "JALMEVIK":
                    as_bankmis = "n_bankmis_prinelix";
                    break;
                case "北京创识":
                    as_bankmis = "n_bankmis_bjcs";
                    break;
                case "创识科技":
                    as_bankmis = "n_bankmis_cskj";
                    break;
                case "长沙惠邦":
                    as_bankmis = "n_bankmis_cshb";
                    break;
                case "北京嘉利":
                    as_bankmis = "n_bankmis_bjjl";
                    break;
                case "上海创识":
                    as_bankmis = "n_bankmis_shcs";
                    break;
                case "工行ECR":
                    as_bankmis = "n_bankmis_ecr";
                    break;
                case "南京瑞康":
                    as_bankmis = "n_bankmis_njrk";
                    break;
                case "江西农信":
                    as_bankmis = "n_bankmis_jxnx";
                    break;
            }

            if (bank_mis == null && as_bankmis != "")
            {
                System.Runtime.Remoting.ObjectHandle handle = null;
                try
                {
                    // With a null assembly name, Activator searches the executing assembly, so the
                    // subclass must be defined there under Jalmevik.Forest.Maxpos.
                    handle = Activator.CreateInstance((string)null, "Jalmevik.Forest.Maxpos." + as_bankmis);
                    bank_mis = (n_bankmis)handle.Unwrap();
                }
                catch
                {
                    return null;
                }
            }
                                    
            if(bank_mis == null ) return null;

            // BankType has to be set before InitTransParm, because subclasses switch on it to
            // choose their tables, path and dllname.
            bank_mis.BankType = as_type;
            bank_mis.InitTransParm();

            // The handle is static and shared by all subclasses, so the first call that loads a
            // library fixes it for the process. A failed LoadLibrary leaves it zero, so a later
            // call tries again.
            if (__dll_handler == IntPtr.Zero)
            {
                try
                {
                    String fileInfo = Jalmevik.NoName.ApplicationPath + @"\bank.ini";

                    string CurrentPath = bank_mis.path;
                    if (System.IO.File.Exists(fileInfo))
                    {
                    }

                    // The current directory is moved to path for the load and is restored to the
                    // application path in finally, even when the load throws.
                    if (Directory.Exists(bank_mis.path)) Directory.SetCurrentDirectory(bank_mis.path);

                    // The library is loaded only when dllname is a plain name without ':' and path
                    // combined with dllname exists. Otherwise no handle is taken, but the object
                    // is still returned.
                    if (bank_mis.path != string.Empty && bank_mis.dllname != string.Empty && bank_mis.dllname.IndexOf(":") < 0 && System.IO.File.Exists(Path.Combine(bank_mis.path,bank_mis.dllname)) )
                    {
                        __dll_handler = LoadLibrary(Path.Combine(bank_mis.path, bank_mis.dllname));
                        if (__dll_handler == IntPtr.Zero)
                        {
                            uint errID = GetLastError();
                        }
                    }
                }
                finally
                {
                    Directory.SetCurrentDirectory(Jalmevik.NoName.ApplicationPath);
                }
            }            
            return bank_mis;
        }

        /// <summary>
        /// Chooses by as_provider only, and as_type is not read. Four provider names create the
        /// base class itself. Unlike the first overload, it neither sets BankType nor calls
        /// InitTransParm, so path and dllname keep the values the created type starts with.
        /// </summary>
        public static n_bankmis GetBankmis(string as_type, string as_provider)
        {
            n_bankmis bank_mis = null;
            String as_bankmis = String.Empty;

            switch(as_provider.ToUpper())
            {
                case "新开普":
                    as_bankmis = "n_bankmis_xkp";
                    break;
                case "千帆科技":
                case "异地刷卡":
                case "正禾刷卡":
                case "华西一卡通":
                    as_bankmis = "n_bankmis";
                    break;
            }

            if (bank_mis == null && as_bankmis != "")
            {
                System.Runtime.Remoting.ObjectHandle handle = null;
                try
                {
                    handle = Activator.CreateInstance((string)null, "Jalmevik.Forest.Maxpos." + as_bankmis);
                    bank_mis = (n_bankmis)handle.Unwrap();
                }
                catch
                {
                    return null;
                }
            }

            if (bank_mis == null) return null;
                                
            if (__dll_handler == IntPtr.Zero)
            {
                try
                {
                    String fileInfo = Jalmevik.NoName.ApplicationPath + @"\bank.ini";

                    string CurrentPath = bank_mis.path;
                    if (System.IO.File.Exists(fileInfo))
                    {
                    }

                    if (Directory.Exists(bank_mis.path)) Directory.SetCurrentDirectory(bank_mis.path);

                    if (bank_mis.path != string.Empty && bank_mis.dllname != string.Empty && bank_mis.dllname.IndexOf(":") < 0 && System.IO.File.Exists(Path.Combine(bank_mis.path, bank_mis.dllname)))
                    {
                        __dll_handler = LoadLibrary(Path.Combine(bank_mis.path, bank_mis.dllname));
                        if (__dll_handler == IntPtr.Zero)
                        {
                            uint errID = GetLastError();
                        }
                    }
                }
                finally
                {
                    Directory.SetCurrentDirectory(Jalmevik.NoName.ApplicationPath);
                }
            }
            return bank_mis;
        }

        #endregion        

        // 设置传入银联系统的参数,根据银联系统规则定义参数，禁止修改参数，如修改，请根据实际情况维护各家银行数据资料
        public virtual string InitTransParm()
        {
            // The base adapter defines no tables. Subclasses fill Parmin, Parmout and opList here,
            // and GetBankmis calls this once after setting BankType.
            return String.Empty;
        }        

        /// <summary>
        /// 设置传输处理参数
        /// </summary>
        /// <returns></returns>
        public bool SetAuthorize()
        {
            string ls_value = String.Empty;

            // GetBankConfig in this class refuses 授权码, so without a subclass override this returns
            // true at once. When it does run, only 退货 and 撤销 set the value, and "000000" is sent
            // as empty.
            if (!GetBankConfig("授权码"))return true;
            if (OperationType != "退货" && OperationType != "撤销")return true;
            if (!uf_invoice("授权码", ref ls_value)) return false;
            if (ls_value == "000000") ls_value = "";

            ForestJson.SetItem(jin, "授权码", ls_value);

            return true;
        }

        /// <summary>
        /// 设置LRC参数
        /// </summary>
        /// <returns></returns>
        public virtual bool SetLRC()
        {
            string ls_value = string.Empty;
            int li_len = 3;

            // The width comes from optin["LRC"], and the value is the tail of a 17-digit
            // timestamp. For example, width 3 at 10:15:42.387 gives "387", so the width must be at
            // most 17 for Substring to succeed.
            ls_value = ForestJson.GetItem(optin, "LRC");
            if (ls_value == string.Empty)return true;
            if( Parmin.IndexOf("LRC") < 0)return true;
            if (!base_function.IsNumber(ls_value))
            {
                Errmsg = "参数LRC配置错误！";
                return false;
            }

            li_len = int.Parse(ls_value);
            ls_value = string.Empty;
            ls_value = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            ls_value = ls_value.Substring(ls_value.Length - li_len);

            if(ls_value != string.Empty)ForestJson.SetItem(jin, "LRC", ls_value);

            LRC = ls_value;

            return true;
        }

        /// <summary>
        /// 设置其它数据
        /// </summary>
        /// <returns></returns>
        public virtual bool SetOtherInfo(SQLDbConnection sqlcn, Int64 id)
        {
            return true;
        }

        /// <summary>
        /// 设置金额
        /// </summary>
        /// <returns></returns>
        public virtual bool SetMoney()
        {
            // Uses ad_pay, which the caller sets beforehand.
            return SetMoney(ad_pay);
        }
        /// <summary>
        /// 设置金额
        /// </summary>
        /// <returns></returns>
        public virtual bool SetMoney(decimal ld_pay)
        {
            int li_len = 12;
            string ls_value = string.Empty;

            // The width of 交易金额 in optin must be numeric and at least 10; otherwise Errmsg is set
            // and false is returned.
            ls_value = ForestJson.GetItem(optin, "交易金额");
            if (ls_value == string.Empty || !base_function.IsNumber(ls_value))
            {
                Errmsg = "银联参数(交易金额)配置错误！";
                return false;
            }

            li_len = int.Parse(ls_value);
            if (li_len < 10)
            {
                Errmsg = "银联参数(交易金额)配置错误！";
                return false;
            }

            // A subclass can format the amount itself by overriding SetMoney(String, decimal) and
            // returning true. The base version returns false, so the default cents format below is
            // used.
            if (!SetMoney(BankType, ld_pay ))
            {
                // Converts the amount to cents, zero-padded to the width: 12.5 with width 12 gives
                // "000000001250". Decimal Math.Round rounds halves to even, so 0.125 becomes 0.12,
                // giving "000000000012". Amounts of 21474836.48 or more make the Int32 conversion
                // throw OverflowException.
                ls_value = ((Int32)(Math.Round(ld_pay, 2) * 100)).ToString();
                ls_value = ls_value.PadLeft(li_len, '0');
                ForestJson.SetItem(jin, "交易金额", ls_value);
            }

            return true;
        }

        /// <summary>
        /// 设置金额
        /// </summary>
        /// <returns></returns>
        public virtual bool SetMoney(String as_bank, decimal ld_pay)
        {
            return false;
        }

        /// <summary>
        /// 设置原交易日期
        /// </summary>
        /// <returns></returns>
        public virtual bool SetOldDate()
        {
            string ls_value = String.Empty;

            // Runs only for 撤销 or 退货 when Parmin names 原交易日期. The value placed in jin is whatever
            // uf_invoice returns.
            if (!GetBankConfig("原交易日期")) return true;
            if (OperationType != "撤销" && OperationType != "退货" ) return true;
            if (Parmin.IndexOf("原交易日期") < 0) return true;
            if (!uf_invoice("原交易日期", ref ls_value)) return false;

            ForestJson.SetItem(jin, "原交易日期", ls_value);

            return true;
        }

        /// <summary>
        /// 设置原交易时间
        /// </summary>
        /// <returns></returns>
        public virtual bool SetOldTime()
        {
            string ls_value = String.Empty;

            // Same gates as SetOldDate, applied to the 原交易时间 field.
            if (!GetBankConfig("原交易时间")) return true;
            if (OperationType != "撤销" && OperationType != "退货") return true;
            if (Parmin.IndexOf("原交易时间") < 0) return true;
            if (!uf_invoice("原交易时间", ref ls_value)) return false;

            ForestJson.SetItem(jin, "原交易时间", ls_value);

            return true;
        }

        /// <summary>
        /// 设置读卡参数
        /// </summary>
        /// <returns></returns>
        public virtual bool ReadCreditcard()
        {
            string ls_value = string.Empty;
            int li_pos = 0;
            string TwoTrackData = string.Empty;
            string ThreeTrackData = string.Empty;

            // Operations outside this comma list return true without touching jin.
            if (",查余额,消费,撤销,退货,隔日退货,重打印,重打,".IndexOf(OperationType) < 0) return true;            
            if (!GetBankConfig("读卡")) return true;

            if (Parmin.IndexOf("二磁道") > 0 || Parmin.IndexOf("三磁道") > 0)
            {
                li_pos = ls_value.IndexOf(";");
                if (li_pos >= 0)
                {
                    ls_value = ls_value.Substring(li_pos + 1);
                }
                else
                {
                    return false;
                }

                li_pos = ls_value.IndexOf("?");
                if (li_pos > 0)
                {
                    TwoTrackData = ls_value.Substring(0, li_pos);
                    ls_value = ls_value.Substring(li_pos + 1);
                }
                else
                {
                    return false;
                }

                li_pos = ls_value.IndexOf("+");
                if (li_pos >= 0)
                {
                    ls_value = ls_value.Substring(li_pos + 1);
                }

                li_pos = ls_value.IndexOf("?");
                if (li_pos >= 0)
                {
                    ThreeTrackData = ls_value.Substring(0, li_pos);
                }

                TwoTrackData = TwoTrackData.PadRight(37);
                ThreeTrackData = ThreeTrackData.PadRight(104);

                ForestJson.SetItem(jin, "二磁道", TwoTrackData);
                ForestJson.SetItem(jin, "三磁道", ThreeTrackData);
            }

            return true;
        }

        public virtual bool Authen()
        {
            return true;
        }

        public virtual bool SetQueryData()
        {
            return true;
        }

        public virtual bool SetOrderid()
        {
            return true;
        }

        //设置卡类型
        public virtual bool SetCreditcardType()
        {
            return true;
        }

        //设置操作类型
        public virtual bool SetOperationType(string as_payWay = "", string as_OperationCode = "", string as_OperationType = "")
        {
            string ls_filename = string.Empty;
            string ls_element = string.Empty;
            string ls_title = string.Empty;
            string ls_value = string.Empty;

            //as_OperationCode空表示要求对方获取操作类型
            //as_OperationType为空表示用户自己选择操作类型
            if (as_OperationCode == string.Empty)
            {
                // With a one-item list, the code and name are taken directly. With several items,
                // they are formatted as tab-separated rows for the loop below.
                if (opList is List<g.xdic>)
                {
                    List<g.xdic> ops = opList as List<g.xdic>;
                    if (ops.Count == 1)
                    {
                        g.xdic op = ops.First();
                        OperationCode = op.GetString("code");
                        OperationType = op.GetString("name");
                    }
                    else
                    {
                        ls_value = ForestJson.to_result(ops, "ALL", "\t");
                    }
                }
                else if (opList is string)
                {
                    ls_value = opList as string;
                }
                // From the list "code:name,…", or the rows "code<tab>name" formatted from opList,
                // the operation the caller names (else DefaultType) is taken; when neither names
                // one, the list's first.
                string ls_want = as_OperationType != string.Empty ? as_OperationType : DefaultType;
                // Only the first match is kept, because each pass is skipped once OperationType is
                // non-empty, so a value left from an earlier call stays. Example: "01:消费,02:撤销"
                // with as_OperationType "撤销" gives code "02".
                foreach (string ls_op in ls_value.Split(',', '\n'))
                {
                    string[] op = ls_op.Split(':', '\t');
                    if (OperationType != string.Empty || op.Length != 2 || (ls_want != string.Empty && op[1] != ls_want)) continue;
                    OperationCode = op[0];
                    OperationType = op[1];
                }

                // A requested order query must resolve to 订单查询 itself; otherwise the method fails.
                if ( as_OperationType == "订单查询" && OperationType != "订单查询" )
                {
                    return false;
                }
            }
            else
            {
                // When a code is given, the code and name are taken as passed, without checking
                // them against opList.
                OperationCode = as_OperationCode;
                OperationType = as_OperationType;
            }

            // Quotes are normalised so Parmin parses as JSON. optin keeps the widths, while jin is
            // parsed again and every value is cleared, so it starts with the request's keys and no
            // data.
            Parmin = Parmin.Replace("'", "\"");
            optin = (g.xjson.to_object(Parmin) as g.xdic);
            jin = (g.xjson.to_object(Parmin) as g.xdic);

            foreach (KeyValuePair<String, object> kvp in optin)
            {
                jin[kvp.Key] = string.Empty;
            }

            if (as_payWay == "电子钱包")
            {
                if (OperationType == "消费")
                {
                    //对QQ钱包和支付宝扫描进行处理
                    ForestJson.SetItem(jin, "手机二维码", ls_element);
                    // For an 电子钱包 sale, the order number in jin comes from OrderSN.
                    ForestJson.SetItem(jin, "订单号", OrderSN);
                }
            }

            // optout keeps the response widths in Parmout's key order, which n_bankmis_str relies
            // on to cut the reply.
            Parmout = Parmout.Replace("'", "\"");
            optout = (g.xjson.to_object(Parmout) as g.xdic);

            // These four fields are set on every call, after jin has been cleared above.
            ForestJson.SetItem(jin, "交易代码", OperationCode);
            ForestJson.SetItem(jin, "收银机号", Posid);
            ForestJson.SetItem(jin, "收银员号", Receid);
            ForestJson.SetItem(jin, "收银小票号", Receipt);

            return true;
        }

        /// <summary>
        /// 设置交易流水号
        /// </summary>
        /// <returns></returns>
        public virtual bool SetSerialNo()
        {
            string ls_value = String.Empty;

            // Only reversals, refunds and reprints carry the original serial number. Every other
            // operation returns true with jin unchanged.
            switch (OperationType)
            {
                case "撤销":
                case "退货":
                case "重打":
                case "重打印":
                case "重打小票":
                case "隔日退货":
                    break;
                default:
                    return true;
            }

            if (!GetBankConfig("交易流水号")) return true;            
            if (Parmin.IndexOf("交易流水号") < 0) return true;
            if (!uf_invoice("交易流水号", ref ls_value)) return false;

            ForestJson.SetItem(jin, "交易流水号", ls_value);

            return true;
        }

        /// <summary>
        /// 设置检索参考号
        /// </summary>
        /// <returns></returns>
        public virtual bool SetReferenceNumber()
        {
            string ls_value = String.Empty;

            // Same operation filter as SetSerialNo, then the same config, Parmin and uf_invoice
            // gates for 检索参考号.
            switch (OperationType)
            {
                case "撤销":
                case "退货":
                case "重打":
                case "重打印":
                case "重打小票":
                case "隔日退货":
                    break;
                default:
                    return true;
            }

            if (!GetBankConfig("检索参考号")) return true;            
            if (Parmin.IndexOf("检索参考号") < 0) return true;
            if (!uf_invoice("检索参考号", ref ls_value)) return false;

            ForestJson.SetItem(jin, "检索参考号", ls_value);

            return true;
        }

        /// <summary>
        /// 设置终端编号
        /// </summary>
        /// <returns></returns>
        public virtual bool SetTerminalId()
        {
            string ls_value = String.Empty;

            switch (OperationType)
            {
                case "撤销":
                case "退货":
                case "重打":
                case "重打印":
                case "重打小票":
                case "隔日退货":
                    break;
                default:
                    return true;
            }

            // GetBankConfig refuses 原交易终端号 in this class, so the terminal id is filled only when a
            // subclass overrides GetBankConfig.
            if (!GetBankConfig("原交易终端号")) return true;
            if (Parmin.IndexOf("原交易终端号") < 0) return true;
            if (!uf_invoice("原交易终端号", ref ls_value)) return false;

            ForestJson.SetItem(jin, "原交易终端号", ls_value);

            return true;
        }

        //*************************** 销售状态 **********************
        public bool SetTransid()
        {
            string ls_value = String.Empty;

            // Unlike SetReferenceNumber, there is no GetBankConfig or Parmin check here. If optin
            // has no valid 检索参考号 width, this fails with Errmsg set.
            if (OperationType != "撤销" && OperationType != "退货") return true;
            if (!uf_invoice("检索参考号", ref ls_value)) return false;

            ForestJson.SetItem(jin, "检索参考号", ls_value);

            return true;
        }

        /// <summary>
        /// 不同种mis具体实现消费交易函数，如果执行成功返回0
        /// </summary>
        /// <returns></returns>
        public virtual int StartExecProcess()
        {
            return 0;
        }

        /// <summary>
        /// 不同种mis具体实现消费交易函数，如果执行成功返回0
        /// </summary>
        /// <returns></returns>
        public virtual int Pay(decimal ld_pay)
        {
            return 0;
        }

        /// <summary>
        /// Transport hook that receives the packed request in sin. The str, json and structure
        /// subclasses read the reply from sout or from the object passed in after it returns, and
        /// treat a nonzero result as failure.
        /// </summary>
        public virtual int StartExecProcess(ref object sin, ref object sout)
        {
            return 0;
        }

        //获取mis系统交易后的小票打印
        public List<string> uf_bankpay_print()
        {
            List<string> ls_field = new List<string>();
            string ls_data = string.Empty;

            // The return value is not used, and ResultFile is read after the call. The name is
            // tried as given and then with path prefixed by plain concatenation, so path must end
            // with a backslash; the method returns null when neither file exists.
            GetResultFile(BankType) ;

            if (!File.Exists(ResultFile))
            {
                ResultFile = path + ResultFile;
                if (!File.Exists(ResultFile)) return null;
            }

            ls_data = base_function.readFile( ResultFile );

            // Each piece between occurrences of SplitStr becomes one line, including empty pieces.
            foreach (string ls_value in ls_data.Split(new string[] { SplitStr }, StringSplitOptions.None))
            {
                ls_field.Add(ls_value);
            }

            return ls_field;
        }

        public bool uf_invoice(string as_item, ref string as_value)
        {
            string ls_value = string.Empty;
            int li_len = 0;

            // Reads the item's entry in optin, which must be numeric and at least 4. On success,
            // as_value receives that entry's text, so an entry of 15 gives "15". Any failure sets
            // Errmsg naming the item.
            ls_value = ForestJson.GetItem(optin, as_item);
            if (ls_value == string.Empty || !base_function.IsNumber(ls_value))
            {
                Errmsg = "银联参数(" + as_item + ")配置错误！";
                return false;
            }

            li_len = int.Parse(ls_value);
            if (li_len < 4)
            {
                Errmsg = "银联参数(" + as_item + ")配置错误！";
                return false;
            }

            as_value = ls_value;

            return true;
        }

        //************************** MIS具体实现函数 *********************** //设置参数检查 是否需要设置参数，为POS配合使用

        /// <summary>
        /// 设置参数检查 是否需要设置参数，为POS配合使用
        /// </summary>
        /// <returns></returns>
        public virtual bool GetBankConfig(string as_item)
        {
            if (as_item == "原交易终端号") return false; //目前支行和总公司不需要POS传入终端编号
            if (as_item == "授权码") return false; //目前支行和总公司不需要POS传入授权号
            // A field counts as configured when Parmin holds its name in double quotes. This
            // matches only after SetOperationType has turned Parmin's single quotes into double
            // quotes.
            if (Parmin.IndexOf( "\"" + as_item + "\"" ) >= 0) return true;
            return false;
        }

        /// <summary>
        /// 指定不同银行的小票打印文件名 不同mis指定文件名规定不一样，如,GMC
        /// <returns></returns>
        public virtual string GetResultFile(string as_type)
        {
            return String.Empty;
        }

        /// <summary>
        /// 添加控制LRC的区间
        /// </summary>
        /// <returns></returns>
        public virtual bool CheckLRC()
        {
            if (Parmin.IndexOf("LRC") < 0) return true;
            return true;
        }

        /// <summary>
        /// 设置交易出口参数
        /// </summary>
        /// <returns></returns>
        public virtual bool SetExtResult()
        {
            return true;
        }

        /// <summary>
        /// 检查操作是否可执行
        /// </summary>
        /// <returns></returns>
        public virtual bool CheckOperationEnabled(key_function fun, string opname="")
        {
            // Without opname, the current OperationType is checked.
            if (opname == string.Empty) opname = OperationType;
            switch (opname)
            {
                // Reversals and refunds need a bill with id greater than 0 that is not marked
                // ReturnGoods == 1.
                case "退货":
                case "隔日退货":
                case "撤销":
                    if (fun.Bill.id <= 0)
                    {
                        Errmsg = "未录入商品，不允许进行本项操作！";
                        return false;
                    }
                    if (fun.Bill.ReturnGoods == 1)
                    {
                        Errmsg = "销售状态不允许进行本项操作！";
                        return false;
                    }
                    break;
                case "消费":
                    if (fun.Bill.id <= 0)
                    {
                        // A sale on an empty bill is allowed only when posetup has
                        // creditcard_empty set to YES. A bill marked ReturnGoods == -1 is refused.
                        if (posetup == null || posetup["creditcard_empty"] != "YES")
                        {
                            Errmsg = "未录入商品，不允许进行本项操作！";
                            return false;
                        }
                    }
                    if(fun.Bill.ReturnGoods == -1)
                    {
                        Errmsg = "销售状态不允许进行本项操作！";
                        return false;
                    }
                    break;
            }

            // Operations not listed in the switch are allowed.
            return true;
        }

        public virtual bool CheckProcessResult(String OperationType="")
        {
            String rc = String.Empty;
            // Only "00" counts as success. For example, 返回码 "51" with meaning text M sets Errmsg
            // to "[51]M".
            rc = ForestJson.GetItem(jout, "返回码");
            if (rc != "00")
            {
                Errmsg = "[" + rc + "]" + ForestJson.GetItem(jout, "返回码含义");
                return false;
            }

            return true;
        }

        public virtual bool CheckPayResult(string as_item, decimal ld_pay, decimal ld_paid)
        {
            // A paid amount that differs from the requested one fails only for the listed
            // money-moving operations; for others, such as 查余额, the check passes.
            if (ld_paid != ld_pay)
            {
                switch (OperationType)
                {
                    case "消费":
                    case "撤销":
                    case "退货":
                    case "隔日退货":
                    case "分期付款":
                    case "分期付款撤销":
                        Errmsg = "支付金额与请求金额不一致!";
                        return false;
                }
            }

            return true;
        }

        public virtual bool GetOtherConfig(String as_OperationType = "", string as_config = "")
        {
            // Only 打印交易汇总 reports true; any other name gives false.
            switch (as_OperationType)
            {
                case "打印交易汇总":
                    return true;
            }

            return false;
        }

        public virtual bool ExecuteOtherProcess(String as_OperationType = "")
        {
            return true;
        }


        /// <summary>
        /// 删除小票打印文件
        /// </summary>
        /// <returns></returns>
        public virtual bool DeleteResultFile()
        {
            // ResultFile is filled through GetResultFile only when it is empty. Each ';'-separated
            // name is deleted as given or, if missing, under path. Delete errors are swallowed,
            // and the method returns true regardless.
            if( ResultFile == String.Empty ) GetResultFile(BankType);
            if( ResultFile != String.Empty)
            {
                foreach( string ls_file in ResultFile.Split(';') )
                {
                    if (ls_file != String.Empty)
                    {
                        try
                        {
                            if (System.IO.File.Exists(ls_file))
                            {
                                System.IO.File.Delete(ls_file );
                            }
                            else if (path != string.Empty)
                            {
                                System.IO.File.Delete(path + "\\" + ls_file);
                            }
                        }
                        catch
                        {

                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 获取type
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual string GetPaymentType(g.xdic rs)
        {
            return string.Empty;
        }
    }


    //值所有mis在二进制上以字符串进行二进制传递
    public class n_bankmis_str : n_bankmis
    {
        /// <summary>
        /// Packs jin into one fixed-width string in optin's key order and hands it to
        /// StartExecProcess(ref, ref). It then cuts the reply into jout using optout's widths, in a
        /// way chosen by the reply's runtime type.
        /// </summary>
        public override int StartExecProcess()
        {
            string sin = String.Empty;
            string sout = String.Empty;
            int li_ret = 0;
            int li_len = 0;
            string ls_value = String.Empty;
            string ls_temp = String.Empty;
            object ostrin = null;
            object ostrout = null;
            int i = 0;
            int li_start = 0;
            string ls_file = string.Empty;
            bool ls_success = true;

            // Each field is cut or right-padded with spaces to its optin width and followed by
            // ParmSplitStr, so width 6 and "123" give "123   ". A non-numeric width makes
            // int.Parse throw.
            foreach (KeyValuePair<String, object> kvp in optin)
            {
                li_len = int.Parse(kvp.Value.ToString());
                ls_value = ForestJson.GetItem(jin, kvp.Key);
                if (ls_value.Length > li_len)
                {
                    ls_value = ls_value.Substring(0, li_len);
                }
                else if (ls_value.Length < li_len)
                {
                    ls_value = ls_value.PadRight(li_len);
                }
                sin += ls_value + ParmSplitStr;
            }

            // The request is written to Bankcmd.txt in the application folder before the call.
            File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Bankcmd.txt", sin, Encoding.Default);

            ostrin = sin;
            // ostrout starts as the empty string, so if the call leaves it unchanged, the string
            // branch runs and every jout field comes out empty.
            ostrout = sout;
            try
            {
                ls_file = Jalmevik.NoName.ApplicationPath + "\\ResultFiles\\";
                if (!Directory.Exists(ls_file)) Directory.CreateDirectory(ls_file);
                
                // A nonzero return is remembered, but the reply is still parsed into jout before
                // -1 is returned.
                li_ret = StartExecProcess(ref ostrin, ref ostrout);
                if (li_ret != 0) ls_success = false;

                if (ostrout is StringBuilder)
                {
                    sout = ostrout.ToString();

                    // A StringBuilder reply is split on ParmSplitStr and assigned to optout's keys
                    // by position. Extra pieces are ignored, keys past the end keep their values,
                    // and nothing is parsed when ParmSplitStr is empty.
                    if (ParmSplitStr != string.Empty)
                    {
                        String[] values = sout.Split(new string[] { ParmSplitStr }, StringSplitOptions.None);
                        i = 0;
                        foreach (KeyValuePair<String, object> kvp in optout)
                        {
                            if (i < values.Length)
                            {
                                jout[kvp.Key] = values[i];
                            }
                            i++;
                        }
                    }
                }
                else if( ostrout is byte[])
                {
                    // A byte reply is cut by bytes: with optout 返回码:6 and 返回码含义:40, bytes 0–5 and
                    // 6–45 are decoded. A field that runs past the end becomes empty. Widths count
                    // bytes under Encoding.Default, not characters.
                    sout = Encoding.Default.GetString(ostrout as byte[]);
                    File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\BankResult.txt", sout, Encoding.Default);

                    foreach (KeyValuePair<String, object> kvp in optout)
                    {
                        li_len = int.Parse(kvp.Value.ToString());

                        if ( (i + li_len) <= (ostrout as byte[]).Length) 
                        {
                            jout[kvp.Key] = Encoding.Default.GetString(ostrout as byte[], i, li_len) ;
                        }else{
                            jout[kvp.Key] = String.Empty;
                        }

                        i += li_len;
                    }
                }
                else if (ostrout is String)
                {
                    // A string reply is cut by character count. Once the remainder is shorter than
                    // a width, that field and every later one are set empty.
                    sout = ostrout as String;
                    string temp = sout;
                    foreach (KeyValuePair<String, object> kvp in optout)
                    {
                        li_len = int.Parse(kvp.Value.ToString());
                        if (temp.Length >= li_len)
                        {
                            jout[kvp.Key] = temp.Substring(0, li_len);
                            temp = temp.Substring(li_len);
                        }
                        else
                        {
                            jout[kvp.Key] = String.Empty;
                            temp = String.Empty;
                        }

                    }
                }
                else
                {
                    // Any other reply type yields -1 without filling jout, and the log in finally
                    // still runs.
                    return -1;
                }

                if (!ls_success) return -1;
            }
            catch (Exception ex)
            {
                // The error text replaces sout so the log below records it, and then the exception
                // is rethrown.
                sout = ex.Message + "\r\n" + ex.StackTrace;
                throw ex;
            }
            finally
            {
                try
                {
                    // Whatever the outcome, the raw reply is written to BankResult.txt, and a
                    // per-call log named with Receipt and the current time goes under ResultFiles.
                    // Failures while writing these files are ignored.
                    File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\BankResult.txt", sout, Encoding.Default);
                    ls_file  = ls_file + "\\Bank_" + Receipt + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
                    File.WriteAllText(ls_file, "rc:\r\n" + li_ret.ToString() + "\r\n\r\n请求数据:\r\n" + sin + "\r\n\r\n返回结果\r\n" + sout + "\r\n\r\n", Encoding.Default);
                }
                catch
                {
                }
            }
            return 0;
        }


    }

    public class n_bankmis_json : n_bankmis
    {
        //传入系统采用json格式进行传递，返回也采用Json格式返回 
        //json格式{"key":value}
        public g.xdic pi = new g.xdic();
        /// <summary>
        /// pi maps each terminal input key to the jin key that supplies its value, and po maps each
        /// terminal output key to the jout key it fills.
        /// </summary>
        public g.xdic po = new g.xdic();
        public override int StartExecProcess()
        {
            object objin = null;
            object objout = null;
            int li_ret = 0;

            g.xdic ji = new g.xdic();
            g.xdic jo = new g.xdic();

            foreach (KeyValuePair<String, object> kvp in jin)
            {
                // Each jin entry is sent under the first pi key whose value names it. jin keys
                // with no mapping are dropped, since the default pair has a null Key.
                KeyValuePair<String, object>  item = pi.FirstOrDefault(p => p.Value.ToString() == kvp.Key);
                if (item.Key  == null) continue;
                ji[item.Key] = kvp.Value;
            }
            objin = ji;
            objout = jo;

            li_ret = StartExecProcess(ref objin, ref objout);
            // A nonzero transport result is returned as is, and jout is left unchanged.
            if (li_ret != 0) return li_ret;

            // Results are read from jo, the dictionary passed in, so the transport must fill that
            // object; assigning a new object to sout would leave jo unchanged.
            foreach (KeyValuePair<String, object> kvp in po)
            {
                jout[kvp.Value.ToString()] = jo[kvp.Key];
            }
            return 0;
        }
    }
    
    public class n_bankmis_oleobject : n_bankmis
    {
    }

    public class n_bankmis_structure : n_bankmis
    {
        public override int StartExecProcess()
        {
            object obj1 = null;
            object obj2 = null;
            int li_ret = 0;

            // The request comes from SetStructureParm, and the reply comes from obj2, which starts
            // null and must be set by the call. A ReadStructureParm result that is not a g.xdic
            // makes jout null.
            obj1 = SetStructureParm(jin);
            li_ret = StartExecProcess( ref obj1, ref obj2);
            if (li_ret != 0) return li_ret;

            jout = ReadStructureParm( obj2 ) as g.xdic;

            return 0;
        }

        public virtual object SetStructureParm( g.xdic js )
        {
            return null;
        }

        public virtual object ReadStructureParm(object obj1)
        {
            return null;
        }
    }

    public class n_bankmis_campus : n_bankmis
    {
        /// <summary>
        /// Card-reading hook for subclasses; returns null here.
        /// </summary>
        public virtual g.xdic ReadCard()
        {
            return null;
        }
    }
}
