/*
 * Binding converters that show the name for a code using a lookup list in ForestApp.BaseInfo,
 * chosen by KeyColumn; each subclass only sets KeyColumn. Convert tries an exact code match first.
 * For the sort table alone it then tries the longest code that prefixes the text. Otherwise it
 * hands the text and the binding parameter to ApiHelper.empty. ConvertBack pulls a bracketed code
 * back out of a display string.
 */
using System;
using Avalonia.Data.Converters;
using System.Linq;

namespace Jalmevik.Converters
{
    public class DisplayConverter : IValueConverter
    {
	    /// <summary>
	    /// Empty until a subclass constructor sets it; while empty, the matching at the next steps
	    /// is skipped.
	    /// </summary>
	    public string KeyColumn = string.Empty;
	    public virtual object Convert(object value, Type targetType, object parameter,System.Globalization.CultureInfo culture) 
	    {
	        if (value == null) return string.Empty;

	        // Non-string values such as numbers display as empty rather than as their text.
	        if (!(value is string text)) return string.Empty;
	        // A table that is not loaded yet shows the raw code.
	        if (!ForestApp.BaseInfo.ContainsKey(KeyColumn)) return text;

	        var base_ = ForestApp.BaseInfo[KeyColumn];
	        string back = string.Empty;
	        if (text.Length > 0 && KeyColumn!=string.Empty && base_!=null)
	        { 
		        // Only the first row with an equal code is used, so duplicate codes show the
		        // earlier name.
		        var rows = base_.Where(row => row.GetString("code") == text);
		        if(rows!=null && rows.Any())
		        {
			        back = rows.First().GetString("name");
			        return back;	
		        } 
		        else if(KeyColumn=="d_dddw_comm_sort")
		        {
			        // Longest-prefix match: with codes 01 and 0102 in the table, text 010205 shows
			        // the name of 0102.
			        rows = base_.Where(row => text.StartsWith(row.GetString("code"))).OrderByDescending(row => row.GetString("code").Length);	
			        if(rows!=null && rows.Any())
			        {
				        back = rows.First().GetString("name");
				        return back;	
			        }
		        }
	        }
	        return ApiHelper.empty(text, parameter?.ToString() ?? string.Empty);
	    }
	    
	    public object ConvertBack(object value, Type targetType, object parameter,System.Globalization.CultureInfo culture)
	    {
	        var result = 0;
	        string ret = string.Empty;
	        // For "[A01]Name" the ] is at 4, so Substring keeps "[A01" and removing [ gives A01;
	        // text without ], or with ] first, comes back as is.
	        result = (value as string).IndexOf("]");
	        ret = value as string;
	        if (result > 0)
	        {
		        ret = (value as string).Substring(0, result);
		        ret = ret.Replace("[", "");
	        }
	        return ret;
	    }
	    
    }
    
    public class OrganConverter:DisplayConverter
    {
	    public OrganConverter()
	    {
		    KeyColumn = "d_dddw_sys_organ";
	    }
    }
    public class DepartConverter:DisplayConverter
    {
	    public DepartConverter()
	    {
		    KeyColumn = "d_dddw_sys_depart";
	    }
    }

    public class ProviderConverter:DisplayConverter
    {
	    public ProviderConverter()
	    {
		    KeyColumn = "d_dddw_provider";
	    }
    }
    public class ReceiverConverter:DisplayConverter
    {
	    public ReceiverConverter()
	    {
		    KeyColumn = "d_dddw_receiver";
	    }
    }
    
    public class SortConverter : DisplayConverter
    {
	    public SortConverter()
	    {
		    KeyColumn = "d_dddw_comm_sort";
	    }
    }
}
