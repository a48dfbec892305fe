/*
 * A main window built on w_pos_main that lists application entries, opens the one the user
 * double-taps, and manages the scale device held in Fun.n_scale. The constructor copies the passed
 * dictionary's code and name into posetup. It binds the list to the rows of SYS.sys_app whose type
 * is WINDOW and whose state is 正常. LoadWindowConfig reads ScaleType and ScalePort from the session
 * and reopens the scale. The settings button shows a dialog and, when it returns a result, closes
 * the scale and runs LoadWindowConfig again.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Jalmevik.Forest;
using Jalmevik.Forest.base_component;
using Jalmevik.Forest.Controls;
using Jalmevik.Forest.Maxpos;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using Jalmevik;
using Jalmevik.Ava;
using Jalmevik.Forest.Maxpos.DeviceInterface;
using TALLEBEX;
namespace SSPOS.Windows
{

	public partial class w_picker_main : w_pos_main
	{

		public w_picker_main(ExtendedDictionary _receid, string __barcode = "") : base(_receid, __barcode)
		{
			InitializeComponent(true);
			posetup["receid"] = _receid.GetString("code");
			posetup["name"] = _receid.GetString("name");
			posetup["username"] = $"[{_receid.GetString("code")}]{_receid.GetString("name")}";

			RunningInfo["Title"] = "青松快捷分货系统";

			DataContext = this;

			xlist.ItemsSource = SYS.sys_app.FindAll(row => row.GetString("type") == "WINDOW" && row.GetString("state") == "正常");


		}
		public IForestConnection sqlca => Jalmevik.AppSettings.sqlca;
		private readonly CountDown ReturnTimer = new();
		public override async void LoadWindowConfig()
		{
			string ls_type = string.Empty, ls_port = string.Empty, ls_value = string.Empty;
			base.LoadWindowConfig();
			try
			{
				ls_type = SessionInfo.sInfo.GetString("ScaleType");
				ls_port = SessionInfo.sInfo.GetString("ScalePort");
				// Only a four-character port is used, and its text from index 3 must be numeric;
				// for example "COM3" gives "3".
				if (ls_port.Length == 4) ls_value = ls_port.Substring(3);
				if (ls_type != string.Empty && ls_port.Length == 4)
				{
					if (!ApiHelper.IsNumber(ls_value))
					{
						await uf_errorwait("电子称端口不正确!", false);
						return;
					}
					// Any previous scale is closed before it is replaced.
					Fun.n_scale?.Close(true);
					Fun.n_scale = n_device_scale.GetDevice(ls_type, ls_port, false);
					Fun.n_scale.RunningInfo = RunningInfo;
					Fun.n_scale.Open();
				}
			}
			catch (Exception ex)
			{
				await uf_errorwait(ex, false);
			}

		}
		private async void Grid_DoubleTapped(object? sender, TappedEventArgs e)
		{
			ExtendedDictionary rs = (sender as Control).DataContext as ExtendedDictionary;
			string ls_title = string.Empty;
			string ls_window = rs.GetString("application");
			ls_title = RunningInfo["Title"] as string;
			if (ls_window == string.Empty)
			{
				await uf_errorwait("未正确配置的窗口属性!", false);
				return;
			}

			try
			{
				// Creates SSPOS.<application> from the executing assembly through its
				// parameterless constructor; an unknown name or a type that is not a DialogMode
				// ends in the catch.
				DialogMode page = (DialogMode)Activator.CreateInstance(null, $"SSPOS.{ls_window}").Unwrap();
				Navigation.Push(page);
			}
			catch (Exception ex)
			{
				await uf_errorwait(ex, false);
			}
			finally
			{
				// The title read before navigation is put back whether or not the page was
				// created.
				RunningInfo["Title"] = ls_title;
			}
		}
		private void StackPanel_Tapped(object? sender, TappedEventArgs e)
		{
			PickerPage page = new();
			Navigation.SetMain(page);
		}

		private async void cmbSetting_Click(object? sender, RoutedEventArgs e)
		{
			string ls_sql = string.Empty;

			ls_sql = @"select code,name from code_sys where class='JZ' and state='正常' order by code";
			List<ExtendedDictionary> list = sqlca.GetSQLJSon(ls_sql);

			DialogMode page = new w_scale_set(list);

			ExtendedDictionary rs = await Navigation.ShowDialog(page, 640, 560);

			// Without a result the current scale is left open.
			if (rs == null) return;

			try
			{
				// Close errors are ignored so the reload below still runs.
				Fun.n_scale?.Close(true);
			}
			catch
			{
			}

			// This call is not awaited, because LoadWindowConfig is async void.
			LoadWindowConfig();

		}
		/// <summary>
		/// This override has an empty body, so key presses get no handling in this window.
		/// </summary>
		public override void w_pos_main_KeyDown(object? sender, KeyEventArgs e)
		{
		}
	}
}
