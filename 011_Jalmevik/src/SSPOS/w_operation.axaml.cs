/*
 * A dialog that splits one item of a document into portions, each either weighed on the scale or
 * typed in. The current item's fields are kept in cms and the document's running totals in bf.
 * Each "分货" portion is written as a datachange_chi row, added to listdata and counted in bf's
 * send_amou and unsend_amou. Scale events update txtInput unless WeightMode is "输入模式". Closing
 * returns bf on Enter, null on "取消", or a new dictionary holding only send_amou on "完成".
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Jalmevik.Forest;
using System.Collections.ObjectModel;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace SSPOS
{

    public partial class w_operation : DialogMode
    {
        /// <summary>
        /// Shared scale from app settings; it can be null, so every use here checks for null first.
        /// </summary>
        public n_device_scale n_scale => Jalmevik.AppSettings.Fun.n_scale;
        /// <summary>
        /// The item row; "修改进价" updates its costprice in memory as well as in the database.
        /// </summary>
        private ExtendedDictionary cms { get; set; }

        private IForestConnection sqlca => Jalmevik.AppSettings.sqlca;

        /// <summary>
        /// Rows bound to xlist; filldata gives each row a display sequence "no".
        /// </summary>
        public ObservableCollection<ObservableFieldDictionary> listdata { get; } = new ObservableCollection<ObservableFieldDictionary>();
        /// <summary>
        /// Starts empty. Any key or keypad press sets it to "输入模式", the "称重" button sets it to
        /// "称重模式", and a successful "分货" clears it; only "输入模式" stops scale updates and allows
        /// "修改进价".
        /// </summary>
        string WeightMode = string.Empty;
        public w_operation(ObservableFieldDictionary __bf, ExtendedDictionary __cms, System.Collections.Generic.List<ExtendedDictionary> detail)
        {
            InitializeComponent();

            // Copies each entry into this dialog's bf instead of keeping the caller's dictionary.
            foreach (var item in __bf)
            {
                this.bf[item.Key] = item.Value;
            }
            this.bf["costprice"] = __cms["costprice"];
            this.CurrentEntry = txtInput;
            cms = __cms;
            filldata(detail);
            // Example: detail amounts 2.5 and 1.5 give send_amou 4, and with amount 10,
            // unsend_amou is 6; a negative amount is first clamped to 0.
            bf["send_amou"] = detail.Sum(row => row.GetDecimal("amount"));
            bf["amount"] = bf.GetDecimal("amount") <= 0 ? 0 : bf.GetDecimal("amount");
            bf["unsend_amou"] = bf.GetDecimal("amount") - bf.GetDecimal("send_amou");
            // Defaults tare to 0 so the net-minus-tare subtractions below always have a value.
            RunningInfo["tare"] = RunningInfo.ContainsKey("tare") ? RunningInfo["tare"] : 0;
            xlist.ItemsSource = listdata;
            // Subscribed here and removed in OnUnloaded, so the handler stops once the dialog is
            // gone.
            if (n_scale != null)
                n_scale.WeightChanged += OnWeightChanged;
        }
        protected override async void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            // When jjfs is 0, the input is prefilled with net minus tare, e.g. NetWeight 1.25 and
            // tare 0.2 give "1.050".
            if (cms.GetInt32("jjfs") == 0)
            {
                decimal ld_weigth = RunningInfo.GetDecimal("NetWeight") - RunningInfo.GetDecimal("tare");
                RunningInfo["Weight"] = ld_weigth;
                txtInput.Text = ld_weigth.ToString("0.000");
            }
            // Focus waits 100 ms; selecting the prefilled weight lets typed digits replace it.
            await Task.Delay(100);
            txtInput.Focus();
            if (txtInput.Text != string.Empty)
            {
                txtInput.SelectAll();
            }
        }
        /// <summary>
        /// Weight is refreshed on every scale event; the textbox is only rewritten outside "输入模式"
        /// and when jjfs is not 1.
        /// </summary>
        void OnWeightChanged(object? arg1, decimal arg2)
        {
            string ls_text = string.Empty;
            decimal ld_weigth;
            RunningInfo["Weight"] = RunningInfo.GetDecimal("NetWeight") - RunningInfo.GetDecimal("tare");
            //仅在称重模式下生效!!!
            if (WeightMode == "输入模式") return;
            if (cms.GetInt32("jjfs") == 1) return;
            // Invoke runs the textbox access on the UI thread and blocks until it finishes.
            Dispatcher.UIThread.Invoke(() =>
            {
                ls_text = txtInput?.Text ?? "";
                // Leaves the text alone when it already equals the raw NetWeight reading.
                if (ls_text != string.Empty && ApiHelper.IsNumber(ls_text) && RunningInfo.GetDecimal("NetWeight") == decimal.Parse(ls_text))
                    return;
                // Writes a reading only from a connected scale whose status is "正常".
                if (n_scale != null && n_scale.IsConnected && n_scale.status == "正常")
                {
                    ld_weigth = RunningInfo.GetDecimal("NetWeight") - RunningInfo.GetDecimal("tare");
                    txtInput.Text = ld_weigth.ToString("0.000");
                }
            });
        }
        protected override void OnUnloaded(RoutedEventArgs e)
        {
            if (n_scale != null)
                n_scale.WeightChanged -= OnWeightChanged;
            base.OnUnloaded(e);
        }

        /// <summary>
        /// Enter closes with bf; any other key switches to "输入模式", so scale readings no longer
        /// overwrite what is typed.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Enter)
            {
                Close(bf);
            }
            else
            {
                WeightMode = "输入模式";
            }
        }
        /// <summary>
        /// Takes a label from a Button's Content, or a plain string when Button_Clicked calls it
        /// directly with a null event.
        /// </summary>
        public async void WindowButton_Clicked(object sender, RoutedEventArgs e)
        {
            string text = string.Empty;
            //判断绑定的控件类型
            if (sender is Button button)
            {
                text = button.Content as string;
            }
            else if (sender is string s)
            {
                text = s;
            }
            string ls_value = string.Empty;
            string ls_sql = string.Empty;
            int li_line_no = 0;
            decimal ld_amount;
            switch (text)
            {
                // "称框重" stores the current net reading as tare and clears Weight and the input for
                // the next weighing.
                case "称框重":
                    ld_amount = RunningInfo.GetDecimal("NetWeight");
                    RunningInfo["tare"] = ld_amount;
                    RunningInfo["Weight"] = 0;
                    txtInput.Text = "";
                    break;
                // "去皮" works only on the last row. It subtracts the current net reading from that
                // row, and a non-empty state marks the row as already tared.
                case "去皮":
                    if (cms.GetInt32("jjfs") == 1) return;
                    ObservableFieldDictionary p = listdata.LastOrDefault();
                    if (p == null) return;
                    if (p.GetString("state") != "")
                    {
                        await uf_errorwait("当前记录已经去皮,不能重复去皮!");
                        return;
                    }
                    //出皮操作
                    ld_amount = RunningInfo.GetDecimal("NetWeight");
                    if (ld_amount < 0) return;
                    if ((p.GetDecimal("amount") - ld_amount) < 0)
                    {
                        await uf_errorwait("出皮重量大于分货重量!");
                        return;
                    }
                    // Resets tare so the next portion does not subtract it again.
                    RunningInfo["tare"] = 0;
                    p["amount"] = p.GetDecimal("amount") - ld_amount;
                    p["state"] = ld_amount.ToString();
                    ls_sql = string.Format("update datachange_chi set amount={2},state='{3}' where id='{0}' and line_no='{1}';", SqlText(p.GetString("id")), SqlText(p.GetString("line_no")), p["amount"], ld_amount);
                    sqlca.ExecuteTransaction(ls_sql);
                    break;
                case "称重":
                    WeightMode = "称重模式";
                    txtInput.Text = "";
                    txtInput.Focus();
                    break;
                // "分货" accepts only a positive number. When jjfs is 1 it must be whole, so 2.5 is
                // rejected and 3 is accepted.
                case "分货":
                    ls_value = txtInput.Text ?? "";
                    if (ls_value == string.Empty || !ApiHelper.IsNumber(ls_value))
                        return;
                    ld_amount = decimal.Parse(ls_value);
                    if (ld_amount <= 0) return;
                    if (cms.GetInt32("jjfs") == 1 && ld_amount != Math.Round(ld_amount, 0))
                    {
                        await uf_errorwait("当前商品不允许存在小数!");
                        return;
                    }
                    li_line_no = bf.GetInt32("lastrow");
                    li_line_no++;
                    ExtendedDictionary p1 = new ExtendedDictionary();
                    p1["corpid"] = this.bf["corpid"];
                    p1["id"] = this.bf["id"];
                    p1["line_no"] = li_line_no;
                    p1["code"] = cms["code"];
                    p1["barcode"] = cms["barcode"];
                    p1["amount"] = ld_amount;
                    p1["costprice"] = cms["costprice"];
                    p1["price"] = cms["memprice"];
                    p1["memprice"] = cms["memprice"];
                    // A positive tare is saved as "0.000"-formatted state. Because "去皮" rejects
                    // any row with a non-empty state, such a portion cannot be tared again.
                    p1["state"] = RunningInfo.GetDecimal("tare") > 0 ? RunningInfo.GetDecimal("tare").ToString("0.000") : "";
                    p1["remark"] = "";
                    p1["kd"] = bf.GetString("id") + "," + p1.GetString("line_no");
                    ls_sql = ForestJson.to_sql(p1, "datachange_chi", "", "corpid,id,line_no,organ,code,barcode,amount,costprice,price,memprice,state,remark,kd");
                    sqlca.ExecuteTransaction(ls_sql);
                    // Shows the new row with the next "no" after the existing rows.
                    filldata(new System.Collections.Generic.List<ExtendedDictionary>() { p1 });
                    bf["send_amou"] = bf.GetDecimal("send_amou") + ld_amount;
                    bf["unsend_amou"] = bf.GetDecimal("amount") - bf.GetDecimal("send_amou");
                    txtInput.Focus();
                    txtInput.Text = "";
                    // Clearing the mode lets scale readings fill the input again.
                    WeightMode = "";
                    bf["lastrow"] = li_line_no;
                    break;
                // Works only in "输入模式". The new cost price goes to bf, cms and every
                // datachange_chi row with this id and code.
                case "修改进价":
                    if (WeightMode != "输入模式")
                    {
                        return;
                    }
                    ls_value = txtInput.Text;
                    if (!ApiHelper.IsNumber(ls_value)) return;
                    if (decimal.Parse(ls_value) < 0) return;
                    bf["costprice"] = decimal.Parse(ls_value);
                    cms["costprice"] = decimal.Parse(ls_value);
                    ls_sql = string.Format("update datachange_chi set costprice={2} where id='{0}' and code='{1}'", SqlText(bf["id"]), SqlText(cms["code"]), ls_value);
                    sqlca.ExecuteTransaction(ls_sql);
                    txtInput.Text = "";
                    break;
                // Deletes every row for this id and code and resets the totals; lastrow is not
                // reset, so new lines keep counting up.
                case "重置分货":
                    if (listdata.Count <= 0) return;
                    ls_sql = string.Format("delete from datachange_chi where id='{0}' and code='{1}'", SqlText(bf["id"]), SqlText(cms["code"]));
                    sqlca.ExecuteTransaction(ls_sql);
                    listdata.Clear();
                    bf["send_amou"] = 0m;
                    bf["unsend_amou"] = bf.GetDecimal("amount");
                    break;
            }
        }
        /// <summary>
        /// Doubles single quotes for use inside SQL literals, e.g. a'b becomes a''b; null becomes
        /// an empty string.
        /// </summary>
        private static string SqlText(object? value)
        {
            return (value?.ToString() ?? "").Replace("'", "''");
        }
        /// <summary>
        /// Keypad handler; digits, "00" and "." are appended to CurrentEntry and switch to "输入模式".
        /// </summary>
        public void Button_Clicked(object sender, RoutedEventArgs e)
        {
            string content = string.Empty;
            string text;
            ExtendedDictionary rs = null;
            try
            {
                if (sender is Button button)
                {
                    content = button.Content as string;
                    switch (content)
                    {
                        case "1":
                        case "2":
                        case "3":
                        case "4":
                        case "5":
                        case "6":
                        case "7":
                        case "8":
                        case "9":
                        case "0":
                        case "00":
                        case ".":
                            if (CurrentEntry != null)
                            {
                                CurrentEntry.Text += content; // 将按钮内容添加到当前文本框
                            }
                            WeightMode = "输入模式";
                            break;

                        case "清空":
                            if (CurrentEntry != null) CurrentEntry.Text = "";
                            WeightMode = "输入模式";
                            break;

                        case "取消":
                            // A null result tells the caller the dialog was cancelled.
                            Close((ExtendedDictionary)null);
                            break;
                        case "删除":
                            if (CurrentEntry != null)
                            {
                                text = CurrentEntry.Text ?? "";
                                // Drops the last character; an empty text stays empty.
                                CurrentEntry.Text = text == string.Empty ? "" : text.Substring(0, text.Length - 1);
                            }
                            break;
                        case "完成":
                            // Pending typed text is first committed as a "分货". A successful "分货"
                            // clears the input, so text that is still there means it was rejected
                            // and the dialog stays open.
                            if (WeightMode == "输入模式")
                            {
                                if (txtInput.Text != string.Empty)
                                    WindowButton_Clicked("分货", null);
                                if (txtInput.Text != string.Empty) return;
                            }
                            rs = new ExtendedDictionary();
                            // The result sums the listed row amounts, which already include any
                            // "去皮" deductions.
                            rs["send_amou"] = listdata.Sum(row => row.GetDecimal("amount"));
                            Close(rs);
                            break;
                    }
                }
            }
            finally
            {
                // Runs even after Close, putting focus back and the caret at the end of the text.
                if (CurrentEntry != null && CurrentEntry.Text != null)
                {
                    CurrentEntry.Focus();
                    CurrentEntry.SelectionStart = CurrentEntry.Text.Length;
                    CurrentEntry.SelectionEnd = CurrentEntry.Text.Length;
                }
            }
            return;
        }
        /// <summary>
        /// Numbering continues after the highest "no" in listdata, e.g. 3 existing rows give the
        /// new rows 4, 5 and so on. "no" is also written back into each source dictionary, and
        /// every element must be an ExtendedDictionary.
        /// </summary>
        public virtual void filldata(System.Collections.IEnumerable L)
        {
            int max = 0;
            if (L == null)
                return;
            if (listdata.Count > 0)
                max = listdata.Max(row => row.GetInt32("no"));
            max++;
            foreach (ExtendedDictionary rs in L)
            {
                rs["no"] = max;
                ObservableFieldDictionary row = new ObservableFieldDictionary();
                foreach (var item in rs)
                {
                    row[item.Key] = item.Value;
                }
                row["font-width"] = RunningInfo["width"];
                // The barcode column is 70% of the font width, e.g. width 20 gives 14.
                row["barcode-width"] = RunningInfo.GetDecimal("width") * 0.7m;
                listdata.Add(row);
                max++;
            }
        }
    }
}
