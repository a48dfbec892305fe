/*
 * Nested helper types that key_function uses to query g.xdic rows and to run card work in the
 * background. The small classes fi, fj, fu, gi and gv each hold one captured row or code and
 * expose a single match or sum method that compares other rows against it. The es class holds
 * stateless selectors, predicates and sort keys over fields such as nature, type, status and
 * amount, together with a set of static delegate slots. gt and gu carry the key_function instance
 * into a background supply call and into a type/organ filter. CardPayState is the state shared
 * between a caller and CardMoneyRefresh.Run, which fetches card money through zgcard, turns the
 * JSON reply into replace statements for vip_cards and vip_bags, runs them in one transaction on a
 * cloned connection, and sets the signal on every exit path.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Velvovio;
using g;
using Jalmevik;
using SSPOS;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        #region --成员/构造
        /// <summary>
        /// Holds a reference row rs so that cbk can be passed as a per-row sum selector over other
        /// rows.
        /// </summary>
        private sealed class fi
        {
            /// <summary>
            /// Reference row; it must be set before cbk runs, because cbk reads three keys from it
            /// on every call.
            /// </summary>
            public global::g.xdic rs;

            /// <summary>
            /// Returns the row's sum_pay only when its card_id, nature and accept id all equal
            /// those of rs, and decimal.Zero otherwise. Summing this over a row set therefore
            /// totals sum_pay for just the matching rows. The row is cast with as, so a non-xdic
            /// argument fails with a null dereference rather than returning zero.
            /// </summary>
            internal decimal cbk(object row)
            {
                if ((row as g.xdic).GetString("card_id") == this.rs.GetString("card_id") && (row as g.xdic).GetString("nature") == this.rs.GetString("nature") && (row as g.xdic).GetString("aceptid") == this.rs.GetString("acceptid"))
                    return (row as g.xdic).GetDecimal("sum_pay");
                return decimal.Zero;
            }
        }

        /// <summary>
        /// Predicate holder that finds rows belonging to the same card as rs, with natures 00, 01
        /// and 02 treated as one group.
        /// </summary>
        private sealed class fj
        {
            public global::g.xdic rs;

            /// <summary>
            /// The row must have the same card_id as rs. When rs.nature is 00, 01 or 02, the row's
            /// nature must equal "00". Any other nature must match exactly. For example, with rs
            /// nature "01" only rows with nature "00" pass, and with rs nature "05" only rows with
            /// "05" pass.
            /// </summary>
            internal bool cbl(g.xdic row)
            {
                if (row.GetString("card_id") == this.rs.GetString("card_id"))
                    return row.GetString("nature") == (!(this.rs.GetString("nature") == "00") && !(this.rs.GetString("nature") == "01") && !(this.rs.GetString("nature") == "02") ? this.rs.GetString("nature") : "00");
                return false;
            }
        }

        /// <summary>
        /// Predicate holder matching rows whose billid equals the captured row's billid; this is an
        /// exact string comparison.
        /// </summary>
        private sealed class fu
        {
            public global::g.xdic rs;

            internal bool ccb(g.xdic row)
            {
                return row.GetString("billid") == this.rs.GetString("billid");
            }
        }

        /// <summary>
        /// Predicate holder matching rows whose code equals the captured department string
        /// ls_depart.
        /// </summary>
        private sealed class gi
        {
            public string ls_depart;

            internal bool cct(g.xdic row)
            {
                return row.GetString("code") == this.ls_depart;
            }
        }

        /// <summary>
        /// Stateless selectors and predicates over xdic rows. Because the instance methods read no
        /// fields, the single shared instance bmt is enough to bind them as delegates.
        /// </summary>
        [CompilerGenerated]
        [Serializable]
        private sealed class es
        {
            /// <summary>
            /// Shared instance used as the target when binding the instance methods below to
            /// delegates.
            /// </summary>
            public static readonly es bmt = new es();

            /// <summary>
            /// Static delegate slots typed by row shape and result, such as decimal selectors, int
            /// sort keys, tuple keys and predicates. They are null until assigned, so callers must
            /// check them before invoking.
            /// </summary>
            public static Func<g.xdic, decimal> bmu;

            public static Func<g.xdic, int> bmv;

            public static Func<g.xdic, System.Tuple<string, string, decimal, decimal, decimal, string>> bmw;

            public static Func<g.xdic, string> bmx;

            public static Func<g.xdic, bool> bmy;

            public static Func<g.xdic, bool> bmz;

            public static Func<g.xdic, decimal> bna;

            public static Func<g.xdic, decimal> bnb;

            public static Func<object, int> bnc;

            public static Func<object, string> bnd;

            public static Func<object, bool> bne;

            public static Func<object, bool> bnf;

            public static Func<object, decimal> bng;

            public static Func<object, decimal> bnh;

            public static Func<object, bool> bni;

            public static Func<object, bool> bnj;

            /// <summary>
            /// Predicate&lt;g.xdic&gt; slots like this one fit List&lt;T&gt;.FindAll or RemoveAll,
            /// while the Func&lt;g.xdic, bool&gt; slots fit LINQ Where.
            /// </summary>
            public static Predicate<g.xdic> bnk;

            public static Func<g.xdic, System.Tuple<string, string, decimal>> bnl;

            public static Predicate<g.xdic> bnm;

            public static Func<g.xdic, System.Tuple<string>> bnn;

            /// <summary>
            /// Grouping selectors keyed on a one-element Tuple&lt;string&gt;. They map each group
            /// to a string, typically by reading from the group's rows.
            /// </summary>
            public static Func<System.Linq.IGrouping<System.Tuple<string>, g.xdic>, string> bno;

            public static Func<System.Linq.IGrouping<System.Tuple<string>, g.xdic>, string> bnp;

            public static Predicate<g.xdic> bnq;

            public static Func<g.xdic, System.Tuple<string>> bnr;

            public static Func<System.Linq.IGrouping<System.Tuple<string>, g.xdic>, string> bns;

            public static Func<g.xdic, decimal> bnt;

            public static Func<g.xdic, decimal> bnu;

            public static Func<g.xdic, int> bnv;

            public static Func<g.xdic, decimal> bnw;

            public static Func<g.xdic, int> bnx;

            public static Func<g.xdic, int> bny;

            public static Predicate<g.xdic> bnz;

            public static Func<g.xdic, string> boa;

            public static Func<g.xdic, decimal> bob;

            public static Func<object, bool> boc;

            public static Func<object, decimal> bod;

            public static Func<object, bool> boe;

            public static Func<object, bool> bof;

            public static Func<object, bool> bog;

            public static Func<g.xdic, string> boh;

            public static Func<g.xdic, decimal> boi;

            public static Func<g.xdic, string> boj;

            public static Func<g.xdic, System.Tuple<string>> bok;

            public static Func<g.xdic, decimal> bol;

            public static Func<g.xdic, decimal> bom;

            public static Func<g.xdic, decimal> bon;

            public static Func<g.xdic, decimal> boo;

            public static Func<g.xdic, decimal> bop;

            public static Predicate<g.xdic> boq;

            public static Func<g.xdic, decimal> bor;

            public static Predicate<g.xdic> bos;

            public static Func<g.xdic, System.Tuple<string>> bot;

            public static Func<g.xdic, string> bou;

            public static Func<g.xdic, decimal> bov;

            public static Predicate<g.xdic> bow;

            public static Func<g.xdic, string> box;

            public static Func<g.xdic, System.Tuple<string, string>> boy;

            public static Func<g.xdic, bool> boz;

            /// <summary>
            /// Object-typed slots such as this one take rows as object, so the methods bound to
            /// them must cast to xdic, as btu and btv do.
            /// </summary>
            public static Func<object, decimal> bpa;

            public static Func<g.xdic, decimal> bpb;

            public static Func<g.xdic, int> bpc;

            public static Predicate<g.xdic> bpd;

            public static Predicate<g.xdic> bpe;

            public static Predicate<g.xdic> bpf;

            public static Func<g.xdic, System.Tuple<string, string, decimal, decimal, decimal>> bpg;

            public static Predicate<g.xdic> bph;

            public static Func<g.xdic, int> bpi;

            public static Func<g.xdic, int> bpj;

            public static Func<g.xdic, decimal> bpk;

            public static Predicate<g.xdic> bpl;

            public static Func<g.xdic, decimal> bpm;

            public static Predicate<g.xdic> bpn;

            public static Func<g.xdic, decimal> bpo;

            public static Func<g.xdic, System.Tuple<string, decimal, int>> bpp;

            public static Func<g.xdic, string> bpq;

            public static Func<g.xdic, System.Tuple<string, decimal, decimal>> bpr;

            public static Func<g.xdic, decimal> bps;

            public static Func<g.xdic, decimal> bpt;

            public static Func<g.xdic, bool> bpu;

            public static Func<g.xdic, decimal> bpv;

            public static Predicate<g.xdic> bpw;

            public static Func<object, decimal> bpx;

            public static Func<g.xdic, decimal> bpy;

            public static Predicate<g.xdic> bpz;

            public static Func<g.xdic, decimal> bqa;

            public static Func<g.xdic, decimal> bqb;

            public static Func<g.xdic, decimal> bqc;

            public static Func<g.xdic, int> bqd;

            public static Func<g.xdic, decimal> bqe;

            public static Func<g.xdic, System.Tuple<string, decimal, int>> bqf;

            public static Func<g.xdic, string> bqg;

            public static Predicate<g.xdic> bqh;

            public static Predicate<g.xdic> bqi;

            public static Func<g.xdic, decimal> bqj;

            public static Func<g.xdic, decimal> bqk;

            public static Func<g.xdic, decimal> bql;

            public static Func<g.xdic, System.Tuple<string, decimal, decimal>> bqm;

            public static Func<g.xdic, decimal> bqn;

            public static Func<g.xdic, decimal> bqo;

            public static Func<g.xdic, bool> bqp;

            public static Predicate<g.xdic> bqq;

            public static Func<g.xdic, decimal> bqr;

            public static Predicate<g.xdic> bqs;

            public static Predicate<g.xdic> bqt;

            public static Func<g.xdic, string> bqu;

            public static Func<g.xdic, decimal> bqv;

            public static Func<g.xdic, decimal> bqw;

            public static Func<g.xdic, decimal> bqx;

            public static Func<g.xdic, decimal> bqy;

            public static Predicate<g.xdic> bqz;

            public static Func<g.xdic, System.Tuple<string, string, decimal, decimal, decimal>> bra;

            public static Func<g.xdic, System.Tuple<string, decimal, int>> brb;

            public static Func<g.xdic, string> brc;

            public static Func<g.xdic, System.Tuple<string, string, decimal>> brd;

            public static Func<g.xdic, decimal> bre;

            public static Func<g.xdic, decimal> brf;

            public static Func<g.xdic, decimal> brg;

            public static Func<g.xdic, decimal> brh;

            public static Func<object, bool> bri;

            public static Func<g.xdic, int> brj;

            public static Func<g.xdic, int> brk;

            public static Func<g.xdic, int> brl;

            public static Func<g.xdic, int> brm;

            public static Func<g.xdic, int> brn;

            public static Func<g.xdic, int> bro;

            public static Predicate<g.xdic> brp;

            public static Func<g.xdic, decimal> brq;

            public static Func<g.xdic, int> brr;

            public static Func<g.xdic, int> brs;

            public static Func<g.xdic, decimal> brt;

            public static Func<g.xdic, string> bru;

            public static Func<g.xdic, decimal> brv;

            public static Func<g.xdic, decimal> brw;

            public static Func<g.xdic, decimal> brx;

            public static Predicate<g.xdic> bry;

            public static Func<g.xdic, int> brz;

            public static Predicate<g.xdic> bsa;

            public static Predicate<g.xdic> bsb;

            public static Predicate<g.xdic> bsc;

            public static Predicate<g.xdic> bsd;

            public static Func<g.xdic, decimal> bse;

            public static Func<g.xdic, decimal> bsf;

            public static Func<g.xdic, decimal> bsg;

            public static Func<g.xdic, decimal> bsh;

            public static Func<g.xdic, decimal> bsi;

            public static Predicate<g.xdic> bsj;

            public static Func<g.xdic, decimal> bsk;

            public static Func<g.xdic, decimal> bsl;

            public static Func<g.xdic, decimal> bsm;

            public static Func<g.xdic, decimal> bsn;

            public static Func<g.xdic, string> bso;

            public static Func<g.xdic, string> bsp;

            public static Func<g.xdic, string> bsq;

            public static Func<g.xdic, string> bsr;

            public static Func<g.xdic, string> bss;

            public static Func<object, bool> bst;

            public static Func<object, string> bsu;

            public static Func<object, bool> bsv;

            public static Func<object, System.Tuple<string>> bsw;

            public static Func<object, string> bsx;

            public static Func<object, string> bsy;

            public static Func<g.xdic, decimal> bsz;

            public static Func<g.xdic, decimal> bta;

            public static Func<g.xdic, decimal> btb;

            public static Func<g.xdic, int> btc;

            public static Func<g.xdic, decimal> btd;

            public static Predicate<g.xdic> bte;

            public static Func<g.xdic, int> btf;

            public static Func<g.xdic, int> btg;

            public static Func<g.xdic, decimal> bth;

            public static Predicate<g.xdic> bti;

            public static Func<g.xdic, bool> btj;

            public static Predicate<g.xdic> btk;

            public static Func<g.xdic, string> btl;

            /// <summary>
            /// Membership test done as a substring search on the literal "00,01,02", not as an
            /// exact element comparison. Natures "00", "01" and "02" all pass.
            /// </summary>
            internal bool btq(g.xdic row)
            {
                return "00,01,02".Contains(row.GetString("nature"));
            }

            internal bool btr(g.xdic row)
            {
                return row.GetString("nature") == "05";
            }

            /// <summary>
            /// Card money counted only for natures found in "00,01,02" (substring test); every
            /// other nature contributes zero. Summing gives the balance held in those natures.
            /// </summary>
            internal decimal bts(g.xdic row)
            {
                if (!"00,01,02".Contains(row.GetString("nature")))
                    return decimal.Zero;
                return row.GetDecimal("card_money");
            }

            /// <summary>
            /// Uses a substring test on "05", so nature "05" yields card_money. It is paired with
            /// bts to split balances between the two groups.
            /// </summary>
            internal decimal btt(g.xdic row)
            {
                if (!"05".Contains(row.GetString("nature")))
                    return decimal.Zero;
                return row.GetDecimal("card_money");
            }

            /// <summary>
            /// Sort key that is 0 for nature "05" and 1 otherwise, so an ascending order places
            /// "05" rows first. The row is cast with as, so the argument must be an xdic.
            /// </summary>
            internal int btu(object row)
            {
                return !((row as g.xdic).GetString("nature") == "05") ? 1 : 0;
            }

            internal string btv(object row)
            {
                return (row as g.xdic).GetString("nature");
            }

            /// <summary>
            /// Case-insensitive comparison through ToLower, so "SZ" and "sz" both match, while bxl
            /// below compares "cl" case-sensitively.
            /// </summary>
            internal bool bxk(g.xdic row)
            {
                return row.GetString("class").ToLower() == "sz";
            }

            internal bool bxl(g.xdic row)
            {
                return row.GetString("class") == "cl";
            }

            /// <summary>
            /// Prefix test, so any type value that starts with the literal passes, including longer
            /// variants.
            /// </summary>
            internal bool bya(object row)
            {
                return (row as g.xdic).GetString("type").StartsWith("生活圈");
            }

            /// <summary>
            /// Like byc through byf, returns 0 when type equals one literal and 1 otherwise.
            /// Ordering ascending by one of these keys puts that discount type ahead of the rest.
            /// </summary>
            internal int byb(g.xdic row)
            {
                return !(row.GetString("type") == "商品折扣") ? 1 : 0;
            }

            internal int byc(g.xdic row)
            {
                return !(row.GetString("type") == "供应商折扣") ? 1 : 0;
            }

            internal int byd(g.xdic row)
            {
                return !(row.GetString("type") == "类别折扣") ? 1 : 0;
            }

            internal int bye(g.xdic row)
            {
                return !(row.GetString("type") == "部门折扣") ? 1 : 0;
            }

            internal int byf(g.xdic row)
            {
                return !(row.GetString("type") == "商场折扣") ? 1 : 0;
            }

            /// <summary>
            /// Length of code, usable as a sort key; ordering descending on it tries longer, more
            /// specific codes first.
            /// </summary>
            internal int byg(g.xdic row)
            {
                return row.GetString("code").Length;
            }

            /// <summary>
            /// All four conditions must hold. bill_type is one of the two literals, MINAMOU_BUY is
            /// zero or negative, and vip_type is empty. In addition, either spec_price is positive
            /// or agio lies in [20, 100). For example, agio 85 with spec_price 0 passes, while agio
            /// 100 or 15 with spec_price 0 fails.
            /// </summary>
            internal bool byh(g.xdic row)
            {
                return (row.GetString("bill_type") == "商品特价促销" || row.GetString("bill_type") == "生鲜限时促销") && row.GetDecimal("MINAMOU_BUY") <= decimal.Zero && (row.GetDecimal("spec_price") > decimal.Zero || row.GetDecimal("agio") >= (Decimal)20 && row.GetDecimal("agio") < (Decimal)100) && row.GetString("vip_type") == string.Empty;
            }

            internal decimal byi(g.xdic row)
            {
                return row.GetDecimal("spec_price");
            }

            /// <summary>
            /// 0 when bill_type is empty and 1 otherwise, so an ascending order puts rows without a
            /// bill type first.
            /// </summary>
            internal int byj(g.xdic row)
            {
                return !(row.GetString("bill_type") == string.Empty) ? 1 : 0;
            }

            /// <summary>
            /// 0 for the one bill_type literal and 1 otherwise, so rows of that bill type sort
            /// first.
            /// </summary>
            internal int byk(g.xdic row)
            {
                return !(row.GetString("bill_type") == "商品刷卡价格") ? 1 : 0;
            }

            internal decimal byl(g.xdic row)
            {
                return row.GetDecimal("sale_price");
            }

            internal string bym(g.xdic row)
            {
                return row.GetString("line_no");
            }

            internal decimal byn(g.xdic row)
            {
                return row.GetDecimal("amount");
            }

            /// <summary>
            /// Counts amount only when selltype is 42 or 43 and returns zero for all other values,
            /// so a sum covers just those two sell types.
            /// </summary>
            internal decimal byo(g.xdic row)
            {
                if (row.GetInt32("selltype") != 42 && row.GetInt32("selltype") != 43)
                    return decimal.Zero;
                return row.GetDecimal("amount");
            }

            internal decimal byp(g.xdic row)
            {
                return row.GetDecimal("amount");
            }

            /// <summary>
            /// Tests the raw indexer value, so it is true only when pop_info is stored as null.
            /// Other empty values, such as an empty string, do not count.
            /// </summary>
            internal bool byq(g.xdic row)
            {
                return row["pop_info"] == null;
            }

            /// <summary>
            /// Integer form of line_no, unlike bym, which returns it as a string. Ordering on this
            /// gives numeric order, where 10 comes after 9.
            /// </summary>
            internal int byr(g.xdic row)
            {
                return row.GetInt32("line_no");
            }

            /// <summary>
            /// Same test as byu; both select rows whose status is 0.
            /// </summary>
            internal bool bys(g.xdic row)
            {
                return row.GetInt32("status") == 0;
            }

            /// <summary>
            /// True only for status 1 rows where sum_sell differs from sum_sell1 or amount differs
            /// from amount1. For example, status 1 with amount 3 and amount1 2 passes, while status
            /// 0 never passes here.
            /// </summary>
            internal bool byt(g.xdic row)
            {
                if (row.GetInt32("status") == 1 && (row.GetDecimal("sum_sell") != row.GetDecimal("sum_sell1") || row.GetDecimal("amount") != row.GetDecimal("amount1")))
                    return true;
                return false;
            }

            internal bool byu(g.xdic row)
            {
                return row.GetInt32("status") == 0;
            }

            /// <summary>
            /// True for every status 0 row. For any other status it is true when sum_sell differs
            /// from sum_sell1, and otherwise only when amount differs from amount_old. Note that
            /// this compares against amount_old, whereas byt compares against amount1.
            /// </summary>
            internal bool byv(g.xdic row)
            {
                if (row.GetInt32("status") != 0 && !(row.GetDecimal("sum_sell") != row.GetDecimal("sum_sell1")))
                    return row.GetDecimal("amount") != row.GetDecimal("amount_old");
                return true;
            }

            /// <summary>
            /// byw through byz read the current and the "1" copies of sum_sell and amount
            /// separately, so the two sides can be summed and compared.
            /// </summary>
            internal decimal byw(g.xdic row)
            {
                return row.GetDecimal("sum_sell1");
            }

            internal decimal byx(g.xdic row)
            {
                return row.GetDecimal("sum_sell");
            }

            internal decimal byy(g.xdic row)
            {
                return row.GetDecimal("amount1");
            }

            internal decimal byz(g.xdic row)
            {
                return row.GetDecimal("amount");
            }
        }

        /// <summary>
        /// Carries the key_function instance and its connection into a background delegate, cdi.
        /// </summary>
        private sealed class gt
        {
            public global::Jalmevik.Forest.Maxpos.key_function cdh;
            public SQLDbConnection sqlcnn;

            /// <summary>
            /// Runs uf_salesitems_supply with the owner's zgcard and a null xdic. Any exception is
            /// saved with xerr and not rethrown, so the caller never sees failures from it.
            /// </summary>
            internal void cdi()
            {
                try
                {
                    // Works on a clone of sqlcnn rather than on sqlcnn itself. The clone is opened
                    // here and disposed by the using block when the call ends.
                    using (SQLDbConnection sQLDbConnection = this.sqlcnn.Clone() as SQLDbConnection)
                    {
                        sQLDbConnection.Open();
                        this.cdh.uf_salesitems_supply(sQLDbConnection, this.cdh.zgcard, (xdic)null);
                    }
                }
                catch (Exception ex)
                {
                    xerr.save_exception(ex);
                }
            }
        }

        /// <summary>
        /// Filter holder that reaches the owner's SYS.Organ through cdj.cdh, so cdj and its cdh
        /// must be set before cdk runs.
        /// </summary>
        private sealed class gu
        {
            public string ls_type;
            public Jalmevik.Forest.Maxpos.key_function.gt cdj;

            /// <summary>
            /// Matches rows whose type equals ls_type followed by the literal "门店" and whose organ
            /// equals the current SYS.Organ. Both comparisons are exact. The row is cast with as,
            /// so it must be an xdic.
            /// </summary>
            internal bool cdk(object row)
            {
                if ((row as global::g.xdic).GetString("type") == this.ls_type + "门店" && (row as global::g.xdic).GetString("organ") == this.cdj.cdh.SYS.Organ)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Predicate holder matching rows whose code equals the captured row's code.
        /// </summary>
        private sealed class gv
        {
            public g.xdic rs;

            internal bool cdl(g.xdic row)
            {
                return row.GetString("code") == this.rs.GetString("code");
            }
        }

        /// <summary>
        /// State shared between the thread that starts CardMoneyRefresh and the thread that runs
        /// it. The caller fills owner, ls_str and sb beforehand and reads ls_result and dic
        /// afterwards.
        /// </summary>
        [CompilerGenerated]
        private sealed class CardPayState
        {
            public string ls_result;

            public Jalmevik.Forest.Maxpos.key_function owner;

            /// <summary>
            /// Holds the request passed to GetCardMoney on entry. Run then overwrites it with each
            /// generated SQL batch, so the original request is gone after the call.
            /// </summary>
            public string ls_str;

            public global::g.xdic dic;

            /// <summary>
            /// Collects the statements to run. Any text already in it when Run starts is executed
            /// along with the new statements.
            /// </summary>
            public System.Text.StringBuilder sb;
        }

        [CompilerGenerated]
        private sealed class CardMoneyRefresh
        {
            /// <summary>
            /// Event set in the finally block so that a thread waiting on it is released whether
            /// Run succeeds, returns early or fails.
            /// </summary>
            public System.Threading.AutoResetEvent signal;

            public Jalmevik.Forest.Maxpos.key_function.CardPayState state;

            /// <summary>
            /// Fetches the card's money JSON and converts the card record, plus any vip_bags or
            /// vip_hyfl lists, into replace statements. It then executes everything in sb as one
            /// transaction on a cloned sqlca connection.
            /// </summary>
            internal void Run()
            {
                // Marks the thread as background so a pending refresh does not keep the process
                // alive at exit.
                System.Threading.Thread.CurrentThread.IsBackground = true;

                try
                {
                    // With no zgcard there is nothing to fetch. The finally block still sets the
                    // signal, so waiters do not hang.
                    if (this.state.owner.zgcard == null)
                        return;
                    this.state.ls_result = this.state.owner.zgcard.GetCardMoney(this.state.ls_str);
                    // If the reply does not parse to an xdic, dic is null, and the next step
                    // throws into the outer catch.
                    this.state.dic = xjson.to_object(this.state.ls_result) as xdic;
                    // Builds a replace statement for vip_cards from the listed columns, separated
                    // by ";".
                    this.state.ls_str = ForestJson.to_sql(this.state.dic, "vip_cards", "replace", "book_id,card_id,card_face,customer_id,card_type,agent_type,vip_type,password,startdate,enddate,stopdate,operator,state,recdate,integral,integral_all,card_money,organ,remark,valitime,lrc", "", ";", 0);
                    this.state.sb.AppendLine(this.state.ls_str);
                    // Each optional list is converted in its own try, so a bad vip_bags section is
                    // logged without losing the card statement or the vip_hyfl section.
                    if (this.state.dic.ContainsKey("vip_bags"))
                    {
                        try
                        {
                            this.state.ls_str = ForestJson.to_sql(this.state.dic["vip_bags"], "vip_bags", "replace", "book_id,nature,nature_name,unit,state,card_money,acceptid,startdate,losedate,organ,crypt,remark,moditime", "nd", ";", 0);
                            this.state.sb.AppendLine(this.state.ls_str);
                        }
                        catch (Exception ex)
                        {
                            xerr.save_exception(ex);
                        }
                    }
                    if (this.state.dic.ContainsKey("vip_hyfl"))
                    {
                        try
                        {
                            // vip_hyfl entries are written into the vip_bags table with the same
                            // column list as vip_bags.
                            this.state.ls_str = ForestJson.to_sql(this.state.dic["vip_hyfl"], "vip_bags", "replace", "book_id,nature,nature_name,unit,state,card_money,acceptid,startdate,losedate,organ,crypt,remark,moditime", "nd", ";", 0);
                            this.state.sb.AppendLine(this.state.ls_str);
                        }
                        catch (Exception ex)
                        {
                            xerr.save_exception(ex);
                        }
                    }
                    // Unless the builder holds more than 10 characters, nothing is written to the
                    // database.
                    if (this.state.sb.Length <= 10)
                        return;

                    // Uses a fresh clone of sqlca, so this thread does not share the owner's
                    // connection. The using block disposes the clone after the transaction.
                    using (SQLDbConnection sQLDbConnection = this.state.owner.sqlca.Clone() as SQLDbConnection)
                    {
                        sQLDbConnection.Open();
                        sQLDbConnection.ExecuteTransaction(this.state.sb.ToString());
                    }

                }
                catch (Exception ex)
                {
                    xerr.save_exception(ex);
                    // Writes the message, the stack trace and the raw reply text to
                    // Temp\<receipt>_exception.txt under the application path, replacing any
                    // earlier file for that receipt.
                    File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Temp\\" + this.state.owner.Bill.receipt + "_exception.txt", ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + this.state.ls_result, Encoding.Default);
                    // Reports the error through uf_errornowait.
                    this.state.owner.uf_errornowait(ex.Message);
                }
                finally
                {
                    if (signal != null)
                    {
                        try
                        {
                            // Set can throw if the event has already been disposed; the empty
                            // catch keeps that from escaping the finally block.
                            signal.Set();
                        }
                        catch { }
                    }
                }
            }
        }

        #endregion
    }
}
