using System.Threading.Tasks;
using Avalonia.Interactivity;

namespace TALLEBEX
{
    /// <summary>
    /// Base of the bill screens that work from a source bill: is_sql reads the lines of the chosen
    /// bill ({0} = its id), sourceid holds that id. RightMenuClicked gets the menu commands a
    /// subclass does not handle itself; here there are none.
    /// </summary>
    public class w_bill_jjd : SSPOS.w_basic_bill
    {
        public string is_sql = string.Empty;

        public string sourceid = string.Empty;

        public virtual Task RightMenuClicked(object sender, RoutedEventArgs e)
        {
            return Task.CompletedTask;
        }
    }
}
