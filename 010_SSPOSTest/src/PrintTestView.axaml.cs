/*
 * A test screen that picks a printer type, lists matching devices, opens a SysPrinter for the
 * chosen one, and then prints sample text, sends the cut bytes or closes it. Start_Click sets the
 * shared _printer field that Print, Cut and Stop use, so Start must succeed first. Any exception
 * shows its message in the result label.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Velvovio.Uni.Devices;
using System;
using System.Text;
using Jalmevik.Ava;

namespace SSPOS.Test;

public partial class PrintTestView : IIIView
{
  SysPrinter _printer;

  public PrintTestView()
  {
    InitializeComponent();
    // Clearing the index before subscribing and then setting 0 makes SelectionChanged fire, so the
    // device list is filled at startup.
    this.types.SelectedIndex = -1;
    this.types.SelectionChanged += this.Types_SelectionChanged;
    this.types.SelectedIndex = 0;
    this.start.Click += Start_Click;
    this.stop.Click += Stop_Click;
    this.print.Click += Print_Click;
    this.cut.Click += Cut_Click;
  }

  void Back_Tapped(object sender, TappedEventArgs e)
  {
    this.Navigation.Pop();
  }

  void Types_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (this.types.SelectedValue is ComboBoxItem c && c.Content is string s)
    {
      this.devices.ItemsSource = s switch
      {
        "USB" => new string[] { "√ 默认接口" },
        "蓝牙" => new string[] { "× 没有蓝牙" },
        "专用" => new string[] { "√ 海信HS650", "√ 联迪A8", "√ 商米V2S", "√ HS330R" },
        _ => new string[] { "× 设备不存在" }
      };
      // Selecting the first entry means Start always has an item to map.
      this.devices.SelectedIndex = 0;
    }
  }
  /// <summary>
  /// Any unlisted text, including the × entries, maps to null.
  /// </summary>
  static string? getprintername(string show)
  {
    return show switch
    {
      "√ 默认接口" => "usb",
      "√ 海信HS650" => "hs",
      "√ 联迪A8" => "a8",
      "√ 商米V2S" => "v2s",
      "√ HS330R" => "hspos",
      _ => null
    };
  }
  void Start_Click(object? sender, RoutedEventArgs e)
  {
    this.result.Content = "连接中...";
    try
    {
      // A missing selection gives null, which also yields the not-found message.
      var printer_path = getprintername(this.devices.SelectedItem as string);
      if (printer_path is null)
      {
        this.result.Content = "找不到指定的打印机";
        return;
      }
      _printer = SysPrinter.Create(printer_path);
    }
    catch (Exception ex)
    {
      this.result.Content = ex.Message;
    }
  }
  void Stop_Click(object? sender, RoutedEventArgs e)
  {
    try
    {
      _printer.Close();
    }
    catch (Exception ex)
    {
      this.result.Content = ex.Message;
    }
  }
  async void Print_Click(object? sender, RoutedEventArgs e)
  {
    try
    {
      await _printer.PrintAsync(Encoding.UTF8.GetBytes("\n中文 English 123 ...\n\nEnd\n"));
    }
    catch (Exception ex)
    {
      this.result.Content = ex.Message;
    }
  }
  async void Cut_Click(object? sender, RoutedEventArgs e)
  {
    try
    {
      await _printer.PrintAsync(new byte[] {0x1d, 0x56, 0x41, 0x00 });
    }
    catch (Exception ex)
    {
      this.result.Content = ex.Message;
    }
  }
}
