/*
 * Dialog for choosing a goods scope and a sort setting that are kept in session info. OnLoaded
 * restores both from the session, and confirming writes them back and saves the session before the
 * base confirm logic runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Avalonia.Threading;
using Jalmevik.Forest;
using System.Data.Common;
using Velvovio.Uni.Devices;
using TALLEBEX;
using System.Dynamic;
using MySqlConnector;

namespace TALLEBEX;

public partial class w_picker_set : DialogMode {
	ObservableFieldDictionary ReadingInfo { get; } = new();
	public w_picker_set(List<ExtendedDictionary> list) : base(list) {
		this.InitializeComponent();
		spfwList.Items.Add("所有商品");
		spfwList.Items.Add("生鲜商品");
	}
	protected override async void OnLoaded(RoutedEventArgs e) {
		string? ls_value = string.Empty;
		ls_value = Jalmevik.SessionInfo.sInfo.GetString("global_spfw");
		// A stored scope is applied only if it is non-empty and matches one of the two list
		// entries; otherwise the selection stays as it is.
		if (ls_value != string.Empty) {
			if (spfwList.Items.Contains(ls_value)) spfwList.SelectedItem = ls_value;
		}
		RunningInfo["global_sort"] = Jalmevik.SessionInfo.sInfo.GetString("global_sort");
		base.OnLoaded(e);
	}
	public override void cmbEnter_Clicked(object? sender, RoutedEventArgs e) {
		Jalmevik.SessionInfo.sInfo["global_spfw"] = spfwList.SelectedItem?.ToString();
		Jalmevik.SessionInfo.sInfo["global_sort"] = RunningInfo.GetString("global_sort");
		// Both keys are set before Save so the saved session includes them.
		Jalmevik.SessionInfo.Save(Jalmevik.SessionInfo.sInfo);
		base.cmbEnter_Clicked(sender, e);
	}

}
