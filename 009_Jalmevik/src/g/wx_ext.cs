/*
 * Extension checks on reply dictionaries: errcode 0 counts as ok, and return_code or result_code
 * equal to SUCCESS as accepted.
 */
using Avalonia;
using System.Data.Common;
using g;

namespace g
{
    static class wx_ext
    {
        public static bool wxok(this xdic dic) => dic.int32("errcode") == 0;
        public static bool wxfail(this xdic dic) => dic.int32("errcode") != 0;
        public static bool returnok(this xdic dic) => dic.str("return_code") == "SUCCESS";
        public static bool resultok(this xdic dic) => dic.str("result_code") == "SUCCESS";
    }
}
