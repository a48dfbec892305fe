namespace SSPOS.Hot
{
    /// <summary>
    /// 基础表参数: salesitems.selltype / isplu 等字段的取值
    /// </summary>
    public static class basicTableParameter
    {
        /// <summary>
        /// salesitems.selltype (修改数量)
        /// </summary>
        public enum SalesType
        {
            祈福款 = 4,
            优惠商品2 = 31,     //数量折扣
            优惠商品3 = 32,     //数量折让
            优惠商品4 = 33      //数量赠送
        }

        /// <summary>
        /// salesitems.selltype (绑定会员卡)
        /// </summary>
        public enum TransType
        {
            会员卡金额 = 2,
            会员卡折扣金额 = 3,
            是否包含会员卡折扣金额 = 4,
            会员卡充值 = 9,
            积分换购 = 30
        }

        /// <summary>
        /// salesitems.isplu
        /// </summary>
        public enum Pos_barcode
        {
            IsPLU = 1
        }

        public static class hq_help
        {
            public enum YesNo
            {
                Y = 1
            }
        }
    }
}
