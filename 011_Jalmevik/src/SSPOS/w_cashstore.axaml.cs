/*
 * Opens a dialog for the given row and speaks its error message shortly after the dialog loads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Threading.Tasks;
using Jalmevik.Forest;

namespace SSPOS
{
    public partial class w_cashstore : Jalmevik.Forest.DialogMode
    {
        public w_cashstore(ExtendedDictionary rs) : base(rs)
        {
            InitializeComponent();
        }
        protected override async void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);

            await Task.Delay(50);
            // The message is read from the "error_message" key. If no speech service is set,
            // nothing is spoken.
            Jalmevik.AppSettings.__n_speech?.Speak(((ExtendedDictionary)bf).GetString("error_message"));
        }
    }
}
