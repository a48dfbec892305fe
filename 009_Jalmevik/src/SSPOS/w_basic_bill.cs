/*
 * A base dialog for bill lists that exposes the application-wide connection and profile and holds
 * rows for display. filldata appends rows, numbering them after the highest existing "no", and
 * adds width values from RunningInfo.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos;
using static g;
using static SSPOS.uf;
namespace SSPOS
{
    public class w_basic_bill:DialogMode
    {
       /// <summary>
       /// Both accessors read and write AppSettings, so all instances share one connection.
       /// </summary>
       public IForestConnection sqlca
        {
            get { return AppSettings.sqlca; }
            set { AppSettings.sqlca = value; }
        }
        public sys_profile SYS
        {
            get { return AppSettings.Fun.SYS; }
            set { AppSettings.Fun.SYS = value; }
        }

        public ObservableCollection<xobsdic> listdata { get;  } = new ObservableCollection<xobsdic>();
        List<xobsdic> sort = new List<xobsdic>();

        public KeyBoardFullView KeyBoardFullmap = null;
        public KeyBoardFullNumber KeyBoardNumber = null;
        public w_basic_bill()
        {

        }
        public virtual void filldata(IEnumerable L)
        {
            int i = 0;
            if (L == null) return;
            // If the highest existing "no" is 3, new rows get 4, 5 and so on. An empty list starts
            // at 1.
            if (listdata.Count > 0) i = listdata.Max(row => row.GetInt32("no"));
            i++;
            foreach (xdic row in L)
            { 
                // This also writes "no" into the source row, not only into the copy.
                row["no"] = i;
                var r = new xobsdic();
                foreach (var si in (Dictionary<string, object>)row)
                {
                    r[si.Key] = si.Value; 
                }
               
                r["font-width"] = this.RunningInfo["width"];
                // The barcode width is 70% of the running width, so 200 gives 140.0.
                r["barcode-width"] = (this.RunningInfo.GetDecimal("width") * (decimal)0.7);
                listdata.Add(r);
                i++;
            }
        }
       

     

    
    }
}
