/*
 * Builds two ordered lists of table names: the constructor fills DataList with lowercase names,
 * and DBTableList returns uppercase names for a given application. Both start from a common set
 * and add extra names when the application string names PUMA; DBTableList also adds a block for
 * MAXPOS. The two lists are built independently and share no state, so DBTableList can be called
 * before or after construction with any argument.
 */
using System.Collections.Generic;
namespace Jalmevik.Forest
{
    public partial class ExData_Function
    {
        public string CorpID = string.Empty;
        /// <summary>
        /// Never null: the initializer gives an empty list, and the constructor always replaces it
        /// with the filled one.
        /// </summary>
        public  List<string> DataList = new List<string>();

        /// <summary>
        /// With no argument, as_type is "PUMA", so the PUMA-only names are included.
        /// </summary>
        public ExData_Function(string as_type = "PUMA")
        {
            List<string> list = new List<string>();
            list.Add("d_datadel");
            list.Add("posetup");
            list.Add("poslist");
            list.Add("system_config");
            list.Add("pos_config");
            list.Add("key_function");
            list.Add("keymap");
            list.Add("receiver");
            list.Add("receiver_pur");
            list.Add("sys_depart");
            list.Add("sys_organ");
            list.Add("sys_token");
            // The comparison is exact and case-sensitive, unlike DBTableList's, so "puma" skips
            // this block. For example, the default argument yields 40 names, and any other value
            // yields 36.
            if (as_type == "PUMA")
            {
                list.Add("sh_scale");
                list.Add("sell_data");
                list.Add("contract");
                list.Add("contract_organ");
            }
            // Names after the conditional block are appended for every as_type, so the list order
            // stays the same apart from the optional insertion.
            list.Add("sh_tld");
            list.Add("code_list");
            list.Add("comm_sort");
            list.Add("commodity");
            list.Add("commodity_chi");
            list.Add("commodity_size");
            list.Add("comm_barcode");
            list.Add("comm_uncode");
            list.Add("shop_stock");
            list.Add("pop_info");
            list.Add("integral_info");
            list.Add("getfree_info");
            list.Add("salefq_info");
            list.Add("seller");
            list.Add("batch_client");
            list.Add("client_comm");
            list.Add("framecomm_info");
            list.Add("vip_type");
            list.Add("wkq_type");
            list.Add("wkq_rule");
            list.Add("vip_customers");
            list.Add("vip_integral_set");
            list.Add("vip_cards");
            list.Add("vip_bags");
            // Assigning the local list replaces the field's initial empty list rather than adding
            // to it.
            DataList = list;
        }
        /// <summary>
        /// Creates a new list on each call and never reads or changes DataList. Because
        /// as_app.ToUpper() is called, a null argument throws a NullReferenceException.
        /// </summary>
        public List<string> DBTableList(string as_app)
        {
            List<string> list = new List<string>();
            list.Add("SYSOBJECTS");
            list.Add("SYS_DEPART");
            list.Add("SYS_ORGAN");
            list.Add("CODE_LIST");
            list.Add("COMM_SORT");
            list.Add("COMMODITY");
            list.Add("COMMODITY_CHI");
            list.Add("COMMODITY_SIZE");
            list.Add("COMMODITY_SPEC");
            list.Add("COMMODITY_SPELL");
            list.Add("COMM_BARCODE");
            list.Add("COMM_UNCODE");
            list.Add("SHOP_STOCK");
            list.Add("POP_INFO");
            list.Add("INTEGRAL_INFO");
            list.Add("GETFREE_INFO");
            list.Add("SALEFQ_INFO");
            list.Add("SH_TLD");
            list.Add("POSLIST");
            list.Add("POSETUP");
            list.Add("POS_CONFIG");
            list.Add("SELLER");
            list.Add("RECEIVER");
            list.Add("RECEIVER_PUR");
            list.Add("SYSTEM_CONFIG");
            list.Add("SYS_TOKEN");
            // Upper-casing makes this test case-insensitive, so "puma" and "Puma" both match. The
            // PUMA and MAXPOS tests cannot both succeed for one string, so at most one optional
            // block is added. For example, "PUMA" gives 69 names, "maxpos" gives 71, and anything
            // else gives 54.
            if (as_app.ToUpper() == "PUMA")
            {
                list.Add("KEY_FUNCTION");
                list.Add("DEPART");
                list.Add("SHOP");
                list.Add("SHOP_DEPART");
                list.Add("SH_SCALE");
                list.Add("U_POSLIST");
                list.Add("WebOrder_FATH");
                list.Add("WebOrder_CHI");
                list.Add("WebOrder_Proclog");
                list.Add("SYS_BACKUP");
                list.Add("SYS_LOGS");
                list.Add("XXYWL");
                list.Add("CONTRACT");
                list.Add("CONTRACT_ORGAN");
                list.Add("OPERATOR_PASS");
            }
            // These names are appended for every application, after any PUMA names.
            list.Add("SELL_DATA");
            list.Add("U_RECEIVER");
            list.Add("BATCH_CLIENT");
            list.Add("CLIENT_COMM");
            list.Add("FRAMECOMM_INFO");
            list.Add("KEYMAP");
            list.Add("D_DATADEL");
            list.Add("REC_CLEA");
            list.Add("ACCOUNT_INTEGRAL");
            list.Add("ACCOUNT_INTEGRAL_COMM");
            list.Add("SELL_WASTE_DAY");
            list.Add("SELL_WASTE_DISC");
            list.Add("SELL_WASTE_DISC_BAK");
            list.Add("VIP_TYPE");
            list.Add("WKQ_TYPE");
            list.Add("WKQ_RULE");
            list.Add("VIP_CUSTOMERS");
            list.Add("VIP_INTEGRAL_SET");
            list.Add("VIP_CARDS");
            list.Add("VIP_BAGS");
            list.Add("VIP_BAGS_HIS");
            list.Add("ACCOUNT_CARD");
            list.Add("ACCOUNT_COUP");
            list.Add("vip_active");
            list.Add("VIP_ORDERS");
            list.Add("SYS_LOCK");
            list.Add("VIP_HMCX");
            list.Add("SYSTEM_CONFIG");
            // This block is appended last, after the common names, so it sits at the end of the
            // returned list.
            if (as_app.ToUpper() == "MAXPOS")
            {
                list.Add("SALES");
                list.Add("SALES_BAK");
                list.Add("SALESITEMS");
                list.Add("SALESITEMS_BAK");
                list.Add("SELL_WASTE_BAK");
                list.Add("SALESTENDER");
                list.Add("SALESTENDER_BAK");
                list.Add("ACCOUNT_CARD_BAK");
                list.Add("ACCOUNT_INTEGRAL_BAK");
                list.Add("ACCOUNT_INTEGRAL_COMM_BAK");
                list.Add("ACCOUNT_WKQ");
                list.Add("ACCOUNT_WKQ_BAK");
                list.Add("ACCOUNT_COUP_BAK");
                list.Add("WKQ_PROCESS");
                list.Add("OPERATOR_LOG");
                list.Add("SUPPLY_FATH");
                list.Add("SUPPLY_CHI");
            }
            // The caller receives its own fresh list, so changing it does not affect later calls.
            return list;
        }
    }
}
