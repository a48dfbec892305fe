/*
 * Polls an online payment server until a pending trade settles, then records the payment locally
 * or cancels the order. OnLoaded runs the loop on a background task and reuses one connection,
 * built from the "payment" entry of bf. Each round it serialises bf as the query, then writes
 * trade_status and a query counter back into bf. On success it may record the tender, update paid
 * and unpay, and total and print the bill once it is fully paid. Failure statuses mark the
 * matching vip_orders rows with status -1.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using g;
using Jalmevik;
using Jalmevik.Forest;
using Maxpos = Jalmevik.Forest.Maxpos;

namespace TALLEBEX;


public partial class w_result : DialogMode {
  /// <summary>
  /// Bill and SYS resolve through Fun, so Fun must be assigned before the dialog loads, because
  /// OnLoaded dereferences Fun directly.
  /// </summary>
  Maxpos.bill_status Bill => Fun?.Bill;
  Maxpos.sys_profile SYS => Fun?.SYS;
  public Maxpos.key_function Fun = null;
  public w_result(xdic rs) : base(rs) {
    InitializeComponent();
  }

  protected async override void OnLoaded(RoutedEventArgs e) {
    BaseConnection hc = null;
    string ls_str = string.Empty, ls_result = string.Empty, ls_payment = string.Empty, ls_sql = string.Empty;
    xdic rs = null;
    long li_id = 0;
    decimal ld_pay = 0;
    int li_loop = 1, li_rc = 0;
    string ls_barcode = string.Empty;
    bool lb_close = false;

    bf["times"] = $"查询 {li_loop} 次";
    await Task.Run(async () => {
      while (1 > 0) {
        ls_str = xjson.to_string(bf);
        // Leaving dialog mode ends polling with lb_close still false, so the window is not closed
        // here.
        if (!Jalmevik.AppSettings.IsDialogMode) break;
        try {
          // The connection is created on the first pass only; any exception from creating or
          // querying is shown as trade_status and retried after 2.5 seconds.
          hc = hc ?? Fun.uf_server_connect("ServerConfig", ((xdic)bf).GetString("payment"));
          ls_result = hc.GetOnlinePayResult(ls_str);
          rs = xjson.to_object(ls_result) as xdic;
          bf["trade_status"] = rs.GetString("trade_status");
          // 付款完成
          switch (rs.GetString("trade_status")) {
            case "WAIT_BUYER_PAY": // 等待付款
              await Task.Delay(2500);
              // For example, after the third waiting reply the text becomes "查询 4 次".
              bf["times"] = $"查询 {++li_loop} 次";
              break;
            case "TRADE_SUCCESS": // 付款成功
            case "TRADE_FINISHED":// 交易完成
              li_id = Bill.id;
              ls_payment = rs.GetString("payment");
              ld_pay = rs.GetDecimal("salemoney");
              ls_barcode = ((xdic)bf).GetString("card_face");
              // Stored-value cards, pickup cards and an empty payment name are skipped; other
              // tenders are recorded only when no salestender row has the same bill id, payment
              // and amount, so a repeated success reply does not record twice.
              if (ls_payment!="储值卡" && ls_payment != "提货卡" && ls_payment != string.Empty) {
                ls_sql = $"select 1 from salestender where id={Bill.id} and payment='{ls_payment.Replace("'", "''")}' and sum_sell={ld_pay}";
                // 本地数据库修改失败, 表示已经支持, 同时 发送付款成功通知到服务器
                if (!Fun.sqlca.Exists(ls_sql)) {
                  li_rc = Fun.uf_payment(ls_payment, ld_pay, ls_barcode, "", "", Fun.SYS.Organ);
                }
              }
              bf["paid"] = Bill.paid;
              // Clamped at zero: pay_total 100 and paid 120 gives 0, not -20.
              bf["unpay"] = (Bill.pay_total - Bill.paid < 0 ? 0 : Bill.pay_total - Bill.paid);
              // With total 100, pay_total 95 and paid 95, the threshold is 95, so totals are
              // computed and the bill printed.
              if (Bill.paid >= Math.Min(Bill.total, Bill.pay_total)) { // 全支付时, 统计支出
                await Fun.uf_total(Fun.sqlca, bf);
                Fun.n_printer.uf_printbill(li_id, "ALL", "", "收银打印机", true);
              }
              await Task.Delay(1000);
              lb_close = true;
              return;

            case "TRADE_PENDING":// 收到退款请求, 等待
            case "TRADE_CLOSED": // 未付款交易超时关闭，或支付完成后全额退款
            case "ORDER_FAIL":
            case "FAIL":
              // 消除已经提交到服务器的订单
              ls_sql = $"update vip_orders set status=-1 where billid='{bf["billid"]?.ToString().Replace("'", "''")}'";
              Fun.sqlca.ExecuteTransaction(ls_sql);
              await Task.Delay(1000);
              lb_close = true;
              return;

            // Any other status ends the task without setting lb_close, leaving the dialog open
            // until a button closes it.
            default:
              return;
          }
        } catch (Exception ex) {
          bf["trade_status"] = ex.Message;
          await Task.Delay(2500);
          bf["times"] = $"查询 {++li_loop} 次";
        }
      }
    });
    if (lb_close) Close(null);
  }

  /// <summary>
  /// Buttons are told apart by their text; both close the dialog the same way.
  /// </summary>
  private void Button_Clicked(object sender, RoutedEventArgs e) {
    string ls_str = string.Empty;
    if (sender is Button) { ls_str = (sender as Button).Content as string; }
    switch (ls_str) {
      case "确定":
        Close(null);
        break;
      case "取消":
        Close(null);
        break;
    }
  }
}
