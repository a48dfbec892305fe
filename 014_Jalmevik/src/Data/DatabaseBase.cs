/*
 * Abstract connection base whose subclasses name, in dbinit, the connection and adapter types.
 * Each type property calls dbinit on a read while its backing field is null. dbinit is expected to
 * assign both through the setters; a field it leaves null makes every later read call dbinit again
 * and return null.
 */
using System;
using System.Data.Common;

namespace Jalmevik.Data
{
    public abstract class DatabaseBase : SqlBaseConnection
    {
        protected abstract void dbinit();
        private System.Type _dbconn = null;
        protected System.Type dbconn
        {
            get
            {
                if (_dbconn == null)
                {
                    dbinit();
                }
                return _dbconn;
            }
            set { _dbconn = value; }
        }

        private System.Type _dbadapter = null;
        protected System.Type dbadapter
        {
            get
            {
                if (_dbadapter == null)
                {
                    dbinit();
                }
                return _dbadapter;
            }
            set { _dbadapter = value; }
        }
    }
}
