/*
 * Dialog that, once loaded, fills xlist1 with a fixed one-entry list built from ifchoosed 1 and
 * the name 生鲜商品.
 */
using System.Collections.Generic;

using Avalonia.Controls;


using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Input;

namespace Jalmevik.Forest;

public partial class w_spfw_set : DialogMode
{
    public w_spfw_set(ExtendedDictionary rs) : base(rs)
    {
        this.InitializeComponent();
    }

    // 动态加载
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        var ser_list = new List<ExtendedDictionary>();

        ser_list.Add(new ExtendedDictionary(new object[] { "ifchoosed", 1, "name", "生鲜商品" }));

        // The list is built anew on each load, so xlist1 shows only this entry every time the
        // dialog loads.
        var weilei_list = ser_list; this.xlist1.ItemsSource = weilei_list;
    }
}
