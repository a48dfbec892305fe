/*
 * Lets the user choose a scale type, serial port and baud rate, test them live, and save them to
 * session settings. The constructor fills the type list from the supplied records, adds ports COM1
 * to COM9 and three baud rates, blanks the reading fields, and copies the saved values into
 * RunningInfo. OnLoaded then selects the saved values. Testing closes the application-wide scale
 * and creates a new device from the chosen type and port. It hands that device ReadingInfo as its
 * RunningInfo and opens it. Enter writes the three selections back to SessionInfo and saves them
 * before the base handling.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using g;
using Jalmevik;
using Jalmevik.Forest;
using Maxpos = Jalmevik.Forest.Maxpos;

namespace TALLEBEX;

public partial class w_scale_set : DialogMode {
  /// <summary>
  /// Reads and writes the scale held on AppSettings.Fun, so a device opened here replaces the one
  /// the rest of the application uses.
  /// </summary>
  Maxpos.DeviceInterface.n_device_scale n_scale { get => Jalmevik.AppSettings.Fun.n_scale; set => Jalmevik.AppSettings.Fun.n_scale = value; }
  /// <summary>
  /// Holds status, NetWeight, WeightInfo and error_message, each reset to empty before every test.
  /// </summary>
  public xobsdic ReadingInfo { get; } = [];
  public w_scale_set(List<xdic> list) : base(list) {
    InitializeComponent();
    foreach (var lnv_db in list) {
      scaleList.Items.Add(lnv_db.GetString("name"));
    }
    for (int i = 1; i <= 9; i++) {
      scalePort.Items.Add($"COM{i}");
    }
    scaleBrate.Items.Add("9600");
    scaleBrate.Items.Add("19200");
    scaleBrate.Items.Add("115200");
    // 初始化数据
    try {
      ReadingInfo["status"] = string.Empty;
      ReadingInfo["NetWeight"] = string.Empty;
      ReadingInfo["WeightInfo"] = string.Empty;
      ReadingInfo["error_message"] = string.Empty;
    } catch { }
    RunningInfo["ScaleType"] = SessionInfo.sInfo["ScaleType"];
    RunningInfo["ScalePort"] = SessionInfo.sInfo["ScalePort"];
    RunningInfo["ScaleBrate"] = SessionInfo.sInfo["ScaleBrate"];
  }

  protected override async void OnLoaded(RoutedEventArgs e) {
    string ls_value = string.Empty;
    base.OnLoaded(e);
    await Task.Delay(100);
    ls_value = SessionInfo.sInfo.GetString("ScaleType");
    // A saved value missing from the preset list, such as COM12, is appended so it can be
    // selected; an empty saved value leaves the selection untouched.
    if (ls_value != string.Empty) {
      if (!scaleList.Items.Contains(ls_value)) scaleList.Items.Add(ls_value);
      scaleList.SelectedItem = ls_value;
    }
    ls_value = SessionInfo.sInfo.GetString("ScalePort");
    if (ls_value != string.Empty) {
      if (!scalePort.Items.Contains(ls_value)) scalePort.Items.Add(ls_value);
      scalePort.SelectedItem = ls_value;
    }
    ls_value = SessionInfo.sInfo.GetString("ScaleBrate");
    if (ls_value != string.Empty) {
      if (!scaleBrate.Items.Contains(ls_value)) scaleBrate.Items.Add(ls_value);
      scaleBrate.SelectedItem = ls_value;
    }
  }

  void cmbTest_Clicked(object sender, RoutedEventArgs e) {
    string ls_type = scaleList.SelectedItem?.ToString();
    string ls_port = scalePort.SelectedItem?.ToString();
    string ls_brate = scaleBrate.SelectedItem?.ToString();
    try {
      // Errors while closing the previous device are ignored so they cannot stop the test.
      n_scale?.Close(true);
    } catch { }
    n_scale = Maxpos.DeviceInterface.n_device_scale.GetDevice(ls_type, ls_port);
    if (n_scale == null) {
      uf_errorwait("不被支持的电子称类型,请重新设定!", false); return;
    }
    // If no baud rate is selected, or the text is not numeric, the device keeps its own default
    // rate.
    n_scale.brate = xapi.IsNumber(ls_brate) ? int.Parse(ls_brate) : n_scale.brate;
    try {
      RunningInfo["classname"] = n_scale.GetType().Name;
      ReadingInfo["status"] = string.Empty;
      ReadingInfo["NetWeight"] = string.Empty;
      ReadingInfo["WeightInfo"] = string.Empty;
      ReadingInfo["error_message"] = string.Empty;

      n_scale.RunningInfo = ReadingInfo;
      n_scale.Open();
    } catch (Exception ex) {
      // A failure to open is reported through error_message instead of being thrown to the caller.
      ReadingInfo["error_message"] = ex.Message;
    }
  }

  public override void cmbEnter_Clicked(object sender, RoutedEventArgs e) {
    // A list with nothing selected stores null for that setting.
    SessionInfo.sInfo["ScaleType"] = scaleList.SelectedItem?.ToString();
    SessionInfo.sInfo["ScalePort"] = scalePort.SelectedItem?.ToString();
    SessionInfo.sInfo["ScaleBrate"] = scaleBrate.SelectedItem?.ToString();
    SessionInfo.Save(SessionInfo.sInfo);
    base.cmbEnter_Clicked(sender, e);
  }
}
