/*
 * Declares the contract for a disposable connection object. Connection settings, credentials and
 * status are exposed as properties, and the Open overloads establish the connection. Query,
 * procedure, execution, file-transfer, printing and billing methods then run against it, and Close
 * ends it. Most members are settable. IsConnected is the exception: callers can read the
 * connection state but cannot set it through this interface. Error details are kept in the
 * settable LastException and ErrorMessage properties.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalmevik.Forest
{
    public interface IForestConnection : IDisposable
    {
        string corpid { get; set;  }
        string organ { get; set; }
        string iniFile { get; set; }
        string ConnectionType { get; set; }
        string DBMS { get; set; }
        string Server { get; set; }
        string Port { get; set; }
        string Database { get; set; }

        string ServerIP { get; set; }
        /// <summary>
        /// Read-only here, so code holding only the interface can check the connection state but
        /// never change it.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Settable through the interface, so both implementations and callers can raise or clear
        /// this busy flag.
        /// </summary>
        bool IsWorking { get; set; }

        string AppSecrect { get; set; }

        /// <summary>
        /// LastException and ErrorMessage are plain settable slots for failure details, readable by
        /// any holder of the connection.
        /// </summary>
        Exception LastException { get; set; }

        string ErrorMessage { get; set; }

        string Logid { get; set; }
        string LogPass { get; set; }

        string Certificate { get; set; }

        string access_token { get; set; }
        DateTime ConnectTime { get; set; }

        /// <summary>
        /// Three ways to connect: with the settings already in the properties, with one connection
        /// string, or with an ini file plus a second string argument.
        /// </summary>
        void Open();
        void Open(string constr);
        void Open(string iniFile, string seg);

        void sAuthen(List<object> apps);
        /// <summary>
        /// The SQL-taking methods accept their values as params object[], so a caller can pass none
        /// or any number of arguments after the SQL text.
        /// </summary>
        bool Exists(string sql, params object[] args);
        object GetAlertNum(string op_code, object obj);
        string GetCardMoney(string jsstr);

        bool GetDirectoryFileList(string as_path);
        bool GetDirectoryFileList(string as_path, string as_filter);
        bool GetDirectoryFileList(string as_path, string as_filter, string as_lastdate);
        bool GetExcelTemplate(string as_corpid);
        bool GetExcelTemplate(string as_corpid, string as_lastdate);
        bool GetExcelTemplate(string as_corpid, string as_lastdate, string as_path);
        bool GetFile(string filename, string localfilename);
        /// <summary>
        /// The synchronous download reports only a bool. Its optional progress callback defaults to
        /// null and receives a stage value and a long count.
        /// </summary>
        bool GetFile(string filetype, string filename, string localfilename,
                     Action<Tero.TeroResponse.ProgressStage, long> progress = null);
        /// <summary>
        /// The asynchronous counterpart hands back the whole TeroResponse rather than a success
        /// flag.
        /// </summary>
        Task<Tero.TeroResponse> GetFileAsync(string filetype, string serverfilename, string localfilename,
                Action<Tero.TeroResponse.ProgressStage, long> progress = null);
        /// <summary>
        /// The same SQL can come back as a list of JsonDictionary rows or as a single string.
        /// </summary>
        List<JsonDictionary> GetSQLJSon(string sql, params object[] args);
        string GetString(string sql, params object[] args);


        string GetSQLResult(string sql, params object[] args);
        string MobileRequest(JsonDictionary rq);
        string OnlinePay(string jsstr);
        string OnlinePayCancel(string jsstr);
        string GetOnlinePayResult(string jsstr);

        string GetProcResult(string proc);
        string GetProcResult(string proc, JsonDictionary rq);
        List<JsonDictionary> GetProcJson(string proc);
        List<JsonDictionary> GetProcJson(string proc, JsonDictionary rq);
        string GetCommodityList(JsonDictionary js);
        string GetCommodityInfo(JsonDictionary js);
        string GetServiceProperty(string as_item);
        string GetServiceProperty(string as_item, string as_key);
        string GetVipCardsList(JsonDictionary rq);

        string GetQueryResult(JsonDictionary rq);
        string GetTableColumns(string as_tbname);
        string GetTableColumns(string as_tbname, string as_without);
        string GetTableColumns(string as_dbname, string as_tbname, string as_without);
        string GetTableSyntax(string as_tbname);

        string GetTableSyntax(string as_database, string as_tbname);
        /// <summary>
        /// Every execution method reports an int except ExecuteSQLTransaction, which reports a
        /// bool.
        /// </summary>
        int Execute(string sql, params object[] args);
        int ExecuteSQL(string sql, params object[] args);
        int ExecuteProc(string proc);
        int ExecuteProc(string proc, JsonDictionary rq);
        int ExecuteTransaction(string sql);
        bool ExecuteSQLTransaction(string sql);
        /// <summary>
        /// Each GetServerBillid overload adds one argument to the previous one: a title, then an
        /// int length, then a database name.
        /// </summary>
        string GetServerBillid(string is_corpid, string is_bill_code);
        string GetServerBillid(string is_corpid, string is_bill_code, string is_bill_title);
        string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title, int li_bill_len);

        string GetServerBillid(string is_corpid, string is_bill_code, string is_bill_title, int il_billlen,
                    string database);

        /// <summary>
        /// PrintBill overloads grow in the same way, adding a corpid and then a database name.
        /// </summary>
        bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects,
                    string ls_billid);

        bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects,
                    string ls_corpid, string ls_billid);

        bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects,
                    string ls_corpid, string ls_billid, string as_database);

        /// <summary>
        /// The retrieve parameters can be given as one string or as a JsonDictionary. The third
        /// overload also takes a target file name.
        /// </summary>
        string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm);
        string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, JsonDictionary rq);
        
        string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm, string as_target_file);

        /// <summary>
        /// The overloads add a drop-column argument and then an includeND argument. All of them
        /// return a list of strings.
        /// </summary>
        List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows);
        List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn);
        List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn, string as_includeND);

        string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys);
        string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys, string as_database);

        string SQLToXmlFile(string sql, string id_column, string filename);

        /// <summary>
        /// The argument is optional and defaults to null. The result is returned as a bare object.
        /// </summary>
        object ServiceInvoke(string func, object obj = null);
        bool UploadFile(string filename);
        bool UploadFile(string LocalFile, string as_type, object parm);
        bool UpdataToServer(object obj);
        bool UpdataToServer(object obj, string item);
        /// <summary>
        /// Returns object, so callers must cast the result back to the concrete connection type.
        /// </summary>
        object Clone();
        /// <summary>
        /// Declared separately from the Dispose method inherited from IDisposable.
        /// </summary>
        void Close();
    }
}
