/*
 * A connection whose Open and Close do nothing. sAuthen stores a config dictionary and a token
 * list from its argument, and Clone copies these together with the base connection fields.
 */
using System.Collections.Generic;

namespace Jalmevik.Forest
{
    public class DirectConnection : BaseConnection
    {
        public List<object> sys_token = null;
        public g.xdicstring sys_config = null;

        public override void Open(string host, int port)
        {
        }

        public override void Close()
        {
        }

        public override void sAuthen(List<object> objs)
        {
            List<object> t001_sql_sys_token = null;
            // Expects the config at index 0 and the token list at index 1. A wrong type becomes
            // null through "as", and a list shorter than two throws.
            sys_config = objs[0] as g.xdicstring;
            t001_sql_sys_token = objs[1] as List<object>;
            sys_token = t001_sql_sys_token;
        }

        public override object Clone()
        {
            DirectConnection ret = new DirectConnection();
            ret.corpid = this.corpid;
            ret.organ = this.organ;
            ret.ConnectionType = this.ConnectionType;
            // The clone shares the same token list and config objects rather than copies of them.
            ret.sys_token = this.sys_token;
            ret.sys_config = this.sys_config;
            ret.DBMS = this.DBMS;
            ret.Server = this.Server;
            // A null Port becomes "0" on the clone.
            ret.Port = this.Port ?? "0";
            ret.Database = this.Database;
            ret.AppSecrect = this.AppSecrect;
            ret.__access_token = this.__access_token;
            return ret;
        }
    }

}
