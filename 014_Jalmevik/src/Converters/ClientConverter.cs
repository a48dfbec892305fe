/*
 * DisplayConverter that looks codes up in the d_dddw_batch_client table.
 */
using Avalonia.Data.Converters;

namespace Jalmevik.Converters
{
    public class ClientConverter:DisplayConverter
    {
        public ClientConverter()
        {
            KeyColumn = "d_dddw_batch_client";
        }
    }
}
