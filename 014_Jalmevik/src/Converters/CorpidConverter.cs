/*
 * DisplayConverter that looks codes up in the d_dddw_corpid table.
 */
using Avalonia.Data.Converters;

namespace Jalmevik.Converters
{
    public class CorpidConverter:DisplayConverter
    {
        public CorpidConverter()
        {
            KeyColumn = "d_dddw_corpid";
        }
    }
}
