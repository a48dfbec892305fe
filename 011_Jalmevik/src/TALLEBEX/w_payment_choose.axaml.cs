/*
 * Shows payment options as a dialog and returns the one the user taps. The constructor numbers
 * each dictionary and gives the list to xlist. Each row is a grid from PaymentChooseXamlBuilder
 * whose labels bind to dictionary keys, and tapping a row closes the dialog with that row's
 * dictionary as the result.
 */
using Avalonia; using Avalonia.Controls; using Avalonia.Interactivity; using System; using System.Collections.Generic; using System.Data; using System.IO;  using System.Diagnostics; using System.Threading; using Jalmevik.Forest; using Velvovio.Uni.Devices;  using System.Dynamic; using TTS; using Avalonia.Input; using Avalonia.Threading; using Avalonia.Data; using Avalonia.Markup.Xaml;

namespace TALLEBEX;

public partial class w_payment_choose : DialogMode {
	public w_payment_choose(List<ExtendedDictionary> list) : base(list) {
		// Row numbers start at 1 and follow list order, so a three-item list gets line_no 1, 2 and
		// 3.
		int line_no = 1;
		this.InitializeComponent();
		foreach (ExtendedDictionary dic in list) {
			dic["line_no"] = line_no;
			line_no++;
			dic["ri_width"] = 18;
		}
		xlist.ItemsSource = list;
	}

	void Grid_Tapped(object sender, TappedEventArgs e) {
		var data = (sender as Control).DataContext as ExtendedDictionary;
		// The tapped grid's DataContext is the row's dictionary, which becomes the dialog's
		// result.
		this.Close(data);
	}

	private static class PaymentChooseXamlBuilder {
		public static object BuildRoot(IServiceProvider serviceProvider) {
			var owner = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as w_payment_choose;

			// Five proportional columns: the line number, then name and code spanning columns 1
			// and 2, spec in 3 and price in 4.
			var grid = new Grid {
				ColumnDefinitions = new ColumnDefinitions("10*,30*,50*,30*,30*"),
				RowDefinitions = new RowDefinitions("60,5"),
			};
			// The tap handler is attached only when the root object is a w_payment_choose, so rows
			// built under any other root ignore taps.
			if (owner != null) grid.Tapped += owner.Grid_Tapped;

			var lineLabel = new Label();
			lineLabel.Bind(ContentControl.ContentProperty, new Binding("[line_no]"));
			grid.Children.Add(lineLabel);

			var namePanel = new StackPanel();
			Grid.SetColumn(namePanel, 1);
			Grid.SetColumnSpan(namePanel, 2);
			var nameLabel = new Label();
			nameLabel.Bind(ContentControl.ContentProperty, new Binding("[name]"));
			namePanel.Children.Add(nameLabel);
			var codeLabel = new Label();
			codeLabel.Bind(ContentControl.ContentProperty, new Binding("[code]"));
			namePanel.Children.Add(codeLabel);
			grid.Children.Add(namePanel);

			var specLabel = new Label();
			specLabel.Bind(ContentControl.ContentProperty, new Binding("[spec]"));
			Grid.SetColumn(specLabel, 3);
			grid.Children.Add(specLabel);

			var priceLabel = new Label();
			// Price shows two decimals, so 12.5 displays as 12.50.
			priceLabel.Bind(ContentControl.ContentProperty, new Binding("[price]") { StringFormat = "0.00" });
			Grid.SetColumn(priceLabel, 4);
			grid.Children.Add(priceLabel);

			return grid;
		}
	}
}
