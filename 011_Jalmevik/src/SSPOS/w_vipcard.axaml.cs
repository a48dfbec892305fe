/*
 * A dialog built from one dictionary that closes when Enter is pressed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System;
using Jalmevik.Forest;

namespace SSPOS
{
    public partial class w_vipcard : DialogMode
    {
        public w_vipcard(ExtendedDictionary rs):base(rs)
        {
            InitializeComponent();


        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The base handler sees every key before the Enter check.
            base.OnKeyDown(e);
            if (e.Key == Key.Enter)
            {
                // Returns bf, cast to ExtendedDictionary, as the dialog result.
                Close((ExtendedDictionary)this.bf);
            }
            System.Console.WriteLine("aaaaaa");
        }

    }
}
