using Avalonia.Controls;
using Avalonia.Input;
using Touch.Dialogs;

namespace SSPOS
{
  public partial class w_sspos_pay : w_pay
  {
    public w_sspos_pay(ExtendedDictionary rs,string ls_barcode) : base(rs,ls_barcode)
    {
      InitializeComponent();
    }

    public void Label_Tapped(object sender,  TappedEventArgs e)
    {
      // Speaks the cancellation only for a bill with a positive id, and only when speech is set.
      if (Bill.id > 0) Jalmevik.AppSettings.__n_speech?.Speak("顾客取消支付","");
      cmbCancel_Clicked(null,null);
    }

    public async void CardPay_Tapped(object sender, TappedEventArgs e)
    {
      // 储值卡付款: the card number goes the way of a swiped card ('*' marks it as 储值卡).
      var rs = await Navigation.ShowDialog(new Jalmevik.Forest.w_cardinput(null), 700, 480);
      if (rs != null && rs.GetString("txtInfo") != string.Empty) await StartPay("*" + rs.GetString("txtInfo"));
    }
  }
}
