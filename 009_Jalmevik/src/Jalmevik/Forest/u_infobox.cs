/*
 * Static info-box setters that ignore their arguments and return 0.
 */
namespace Jalmevik.Forest
{
    public class u_infobox
    {
        public static int setinfo(string as_info)
        {
            return 0;
        }
        public static int setinfo(string as_file, string as_info)
        {
            return 0;
        }
        public static int setinfox(string as_info)
        {
            return 0;
        }
    }
}
