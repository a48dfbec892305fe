/*
 * Adds status checks for response dictionaries: errcode zero means success, and return_code or
 * result_code must equal SUCCESS.
 */
using g;

namespace g
{
    public static class wx_ext
    {
        public static bool wxok(this xdic dic)=>dic.int32("errcode")==0;
        public static bool wxfail(this xdic dic) => dic.int32("errcode") != 0;
        public static bool returnok(this xdic dic) => dic.str("return_code") == "SUCCESS";
        public static bool resultok(this xdic dic) => dic.str("result_code") == "SUCCESS";
    }
}
