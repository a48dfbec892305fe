/*
 * A user control that shows a caller-supplied collection through abc and raises ItemTapped with
 * the tapped StackPanel's g.xdic data context.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Jalmevik.Ava
{
    public partial class ListView : UserControl
    {
        public ListView()
        {
            InitializeComponent();
        }


        IEnumerable _source;
        public IEnumerable GroupsSource
        {
            get
            {
                return _source;
            }
            set
            {
                _source = value;
                // Setting GroupsSource also rebinds abc, while the getter returns only the stored
                // field.
                abc.ItemsSource = value;
            }
        }

        public event Action<g.xdic> ItemTapped;
        private void Item_Tapped(object sender, Avalonia.Input.TappedEventArgs e)
        {
            // Taps on anything other than a StackPanel whose DataContext is a g.xdic are ignored,
            // and nothing is raised when no handler is attached.
            if (sender is StackPanel sp && sp.DataContext is g.xdic d)
            {
                ItemTapped?.Invoke(d);
            }
        }
    }
}
