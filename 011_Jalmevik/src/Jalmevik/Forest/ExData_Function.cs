/*
 * Builds two fixed lists of names: the constructor keeps one in DataList, and DBTableList returns
 * a new one on each call. Each list depends on a mode string. The constructor compares its
 * argument to "PUMA" exactly, while DBTableList upper-cases its argument first and also knows a
 * "MAXPOS" mode, so the same text can choose different branches in the two places. The two lists
 * share no state, and the order of the Add calls is the order of the resulting lists.
 */
using System.Collections.Generic;

namespace Jalmevik.Forest
{
    public partial class ExData_Function //导表数据准备
    {
        /// <summary>
        /// Starts as an empty string; the constructor does not set it.
        /// </summary>
        public string CorpID = string.Empty;   //数据包含的企业ID

        /// <summary>
        /// This initial empty list is replaced in the constructor, so after construction DataList
        /// refers to the list built there, never to this instance.
        /// </summary>
        public List<string> DataList = new List<string>();

        /// <summary>
        /// Adds 12 names for every mode, 5 more only when as_type is exactly "PUMA", then 25 more.
        /// With the default argument DataList ends with 42 entries; with any other value, including
        /// "puma" in lower case, it has 37.
        /// </summary>
        public ExData_Function(string as_type = "PUMA")
        {
            List<string> ls_datalist = new List<string>();
            ls_datalist.Add("d_datadel"); //自定义数据
            ls_datalist.Add("posetup"); //POS机参数设置
            ls_datalist.Add("poslist"); //POS机设置
            ls_datalist.Add("system_config"); //系统参数设置
            ls_datalist.Add("pos_config"); //POS机按键设置          
            ls_datalist.Add("key_function");    //特殊键功能   
            ls_datalist.Add("keymap");    //按键映射 
            ls_datalist.Add("receiver");    //小票标题设置       
            ls_datalist.Add("receiver_pur");    //盘点单小票标题设置  
            ls_datalist.Add("sys_depart");   //部门设置
            ls_datalist.Add("sys_organ");    //机构
            ls_datalist.Add("sys_token");    //授权

            // Plain string equality, so the test is case-sensitive; a null as_type simply fails it
            // instead of throwing, which gives the 37-entry list.
            if (as_type == "PUMA")
            {
                ls_datalist.Add("sh_scale");    //POS机称设置
                ls_datalist.Add("sell_data"); //销售数据
                ls_datalist.Add("contract");     //连锁通讯测试
                ls_datalist.Add("contract_organ");    //连锁通讯测试
                ls_datalist.Add("campus_list");           //校园一卡通数据
            }

            // These entries are added whatever the mode, after the mode-only ones, so in "PUMA"
            // mode they sit at zero-based positions 17 to 41 and otherwise at 12 to 36.
            ls_datalist.Add("sh_tld");   //退拎类别
            ls_datalist.Add("code_list");    //条码序列号
            ls_datalist.Add("comm_sort"); //商品分类
            ls_datalist.Add("commodity"); //商品
            ls_datalist.Add("commodity_chi"); //商品制单变更
            ls_datalist.Add("commodity_size"); //尺码表
            ls_datalist.Add("comm_barcode"); //商品条码
            ls_datalist.Add("comm_uncode");  //商品不规则码
            ls_datalist.Add("shop_stock"); //门店库存
            ls_datalist.Add("pop_info"); //手工POP促销档案
            ls_datalist.Add("integral_info");
            ls_datalist.Add("getfree_info"); //赠品档档案
            ls_datalist.Add("runninginfo"); //滚动信息
            ls_datalist.Add("salefq_info"); //总分期设置
            ls_datalist.Add("seller"); //营业员
            ls_datalist.Add("batch_client"); //批发客户资料
            ls_datalist.Add("client_comm"); //批发销售商品
            ls_datalist.Add("framecomm_info"); //货架商品
            ls_datalist.Add("vip_type");   //卡类型
            ls_datalist.Add("wkq_type");   //款项类型
            ls_datalist.Add("wkq_rule");   //卡款生成规则
            ls_datalist.Add("vip_customers");   //卡资料
            ls_datalist.Add("vip_integral_set");   //微信积分规则
            ls_datalist.Add("vip_cards");    //储值卡
            ls_datalist.Add("vip_bags");    //积分卡

            // The whole list is built in a local first and only then assigned, so DataList never
            // refers to a partly filled list.
            this.DataList = ls_datalist;
        }

        /// <summary>
        /// Builds a new list on every call, so a caller may change the result without affecting
        /// later calls. 57 names are added in every mode; an upper-cased as_app of "PUMA" adds 17
        /// more (74 in all) and "MAXPOS" adds 20 more (77 in all).
        /// </summary>
        public List<string> DBTableList(string as_app)
        {
            List<string> ls_databaselist = new List<string>();
            // These first 29 names are added for every mode and always come before any mode-only
            // names.
            ls_databaselist.Add("SYSOBJECTS");
            ls_databaselist.Add("SYS_DEPART");
            ls_databaselist.Add("SYS_ORGAN");
            ls_databaselist.Add("CODE_LIST");
            ls_databaselist.Add("RUNNINGINFO");
            ls_databaselist.Add("COMM_SORT");
            ls_databaselist.Add("COMMODITY");
            ls_databaselist.Add("COMMODITY_CHI");
            ls_databaselist.Add("COMMODITY_SIZE"); //尺码表
            ls_databaselist.Add("COMMODITY_SPEC");
            ls_databaselist.Add("COMMODITY_SPELL");
            ls_databaselist.Add("COMM_BARCODE");
            ls_databaselist.Add("COMM_UNCODE");                //商品不规则码
            ls_databaselist.Add("DATACHANGE_FATH");
            ls_databaselist.Add("DATACHANGE_CHI");
            ls_databaselist.Add("SHOP_STOCK");
            ls_databaselist.Add("POP_INFO");         //门店手工POP
            ls_databaselist.Add("INTEGRAL_INFO");    //实卡记积分促销
            ls_databaselist.Add("GETFREE_INFO");     //门店赠品档
            ls_databaselist.Add("SALEFQ_INFO");      //总分期设置
            ls_databaselist.Add("SH_TLD");           //退拎类别
            ls_databaselist.Add("POSLIST");
            ls_databaselist.Add("POSETUP");
            ls_databaselist.Add("POS_CONFIG");
            ls_databaselist.Add("SELLER");           //营业员信息
            ls_databaselist.Add("RECEIVER");         //小票标题设置
            ls_databaselist.Add("RECEIVER_PUR");     //盘点单小票标题设置
            ls_databaselist.Add("SYSTEM_CONFIG");    //系统参数设置
            ls_databaselist.Add("SYS_TOKEN");        //授权

            // ToUpper makes the test case-insensitive, so "puma" and "Puma" also pick this branch;
            // a null as_app throws a NullReferenceException here before anything is returned.
            if (as_app.ToUpper() == "PUMA")
            {
                ls_databaselist.Add("KEY_FUNCTION");
                ls_databaselist.Add("DEPART");
                ls_databaselist.Add("SHOP");
                ls_databaselist.Add("SHOP_DEPART");
                ls_databaselist.Add("SH_SCALE");  //POS机称设置
                ls_databaselist.Add("U_POSLIST");
                ls_databaselist.Add("WebOrder_FATH");
                ls_databaselist.Add("WebOrder_CHI");
                ls_databaselist.Add("WebOrder_Proclog");
                ls_databaselist.Add("SYS_BACKUP");
                ls_databaselist.Add("SYS_LOGS");
                ls_databaselist.Add("XXYWL");
                ls_databaselist.Add("CONTRACT");         //连锁通讯测试
                ls_databaselist.Add("CONTRACT_ORGAN");
                ls_databaselist.Add("CAMPUS_LIST");   //校园一卡通参数
                ls_databaselist.Add("OPERATOR_PASS");   //OA收银员账号
                ls_databaselist.Add("MS_UPDOWN");   //升降级管理帐
            }

            //销售查询
            ls_databaselist.Add("SELL_DATA");
            // These names, like SELL_DATA just above, are shared by all modes but come after the
            // "PUMA" block, so their positions shift by 17 when that block runs.
            ls_databaselist.Add("U_RECEIVER");
            ls_databaselist.Add("BATCH_CLIENT");
            ls_databaselist.Add("CLIENT_COMM");
            ls_databaselist.Add("FRAMECOMM_INFO");
            ls_databaselist.Add("KEYMAP");    //按键映射
            ls_databaselist.Add("D_DATADEL"); //自定义数据

            ls_databaselist.Add("REC_CLEA");
            ls_databaselist.Add("ACCOUNT_INTEGRAL");
            ls_databaselist.Add("ACCOUNT_INTEGRAL_COMM");

            //盘点
            ls_databaselist.Add("SELL_WASTE_DAY");
            ls_databaselist.Add("SELL_WASTE_DISC");
            ls_databaselist.Add("SELL_WASTE_DISC_BAK");

            ls_databaselist.Add("VIP_TYPE");      //卡类型
            ls_databaselist.Add("WKQ_TYPE");      //人工款项类型
            ls_databaselist.Add("WKQ_RULE");      //卡款生成规则
            ls_databaselist.Add("VIP_CUSTOMERS"); //会员卡
            ls_databaselist.Add("VIP_INTEGRAL_SET"); //微信积分模板
            ls_databaselist.Add("VIP_CARDS");     //储值账户
            ls_databaselist.Add("VIP_BAGS");      //积分卡
            ls_databaselist.Add("VIP_BAGS_HIS");  //积分卡
            ls_databaselist.Add("ACCOUNT_CARD"); //卡/帐变化记录
            ls_databaselist.Add("ACCOUNT_COUP"); //卡/帐变化记录
            ls_databaselist.Add("vip_active");
            ls_databaselist.Add("VIP_ORDERS");   //会员卡
            ls_databaselist.Add("SYS_LOCK");     //验证信息
            ls_databaselist.Add("VIP_HMCX");     //会员积分规则同步

            // SYSTEM_CONFIG was already added in the shared block above, so every returned list
            // holds this name twice.
            ls_databaselist.Add("SYSTEM_CONFIG");

            // Upper-cases as_app again instead of reusing the earlier result; a value that matched
            // "PUMA" cannot match here, so at most one of the two mode blocks runs.
            if (as_app.ToUpper() == "MAXPOS")
            {
                //销售信息
                ls_databaselist.Add("SALES");
                ls_databaselist.Add("SALES_BAK");
                ls_databaselist.Add("SALESITEMS");
                ls_databaselist.Add("SALESITEMS_BAK");
                ls_databaselist.Add("SELL_WASTE_BAK");  //小票变更
                ls_databaselist.Add("SALESTENDER");
                ls_databaselist.Add("SALESTENDER_BAK");
                ls_databaselist.Add("ACCOUNT_CARD_BAK");
                ls_databaselist.Add("ACCOUNT_INTEGRAL_BAK");
                ls_databaselist.Add("ACCOUNT_INTEGRAL_COMM_BAK");
                ls_databaselist.Add("ACCOUNT_WKQ");
                ls_databaselist.Add("ACCOUNT_WKQ_BAK");
                ls_databaselist.Add("ACCOUNT_COUP_BAK");
                ls_databaselist.Add("WKQ_PROCESS");
                ls_databaselist.Add("WKQ_LIST");

                ls_databaselist.Add("OPERATOR_LOG");

                ls_databaselist.Add("SUPPLY_FATH");
                ls_databaselist.Add("SUPPLY_CHI");
                ls_databaselist.Add("DATACHANGE_FATH_BAK");
                ls_databaselist.Add("DATACHANGE_CHI_BAK");
            }

            // For any other as_app value, such as an empty string or "POS", only the 57 shared
            // names are returned.
            return ls_databaselist;
        }
    }
}
