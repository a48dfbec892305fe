/*
 * Defines the connection contract that callers program against: connection settings and
 * credentials, open and close, and calls for SQL queries and execution, stored procedures, server
 * bill ids, bill printing, file and directory transfer, online payment and table metadata.
 * TunoConnection copies corpid, Database, Certificate, access_token and Version into the headers
 * of each request it sends, so these properties shape every call. Being IDisposable, an instance
 * should be disposed once the caller is done with it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalmevik.Forest
{
    using g;

    using Tero;

    public interface IForestConnection : IDisposable
    {
        string corpid { get; set; }
        string organ { get; set; }
        string iniFile { get; set; }
        string ConnectionType { get; set; }
        string DBMS { get; set; }
        string Server { get; set; }
        string Port { get; set; }
        string Database { get; set; }
        string ServerIP { get; set; }
        /// <summary>
        /// Only a getter is required here; TunoConnection sets it to true after a successful Open
        /// and back to false on Close, on a failed Open and when the server drops the connection.
        /// </summary>
        bool IsConnected { get; }
        /// <summary>
        /// TunoConnection throws a WarningException when a string request starts while this is set,
        /// and clears it in a finally block once its own call returns or fails.
        /// </summary>
        bool IsWorking { get; set; } //表示使用中,防止多线程操作
        
        string AppSecrect { get; set; }
        Exception LastException { get; set; }
        /// <summary>
        /// TunoConnection clears this at the start of each string request and fills it with the
        /// server's message field when a non-200 reply carries a parsable JSON body.
        /// </summary>
        string ErrorMessage { get; set; }
        string Logid { get; set; }
        string LogPass { get; set; }
        string Certificate { get; set; }
        /// <summary>
        /// Sent as the access_token header; TunoConnection sets it to null after a transport error
        /// other than WarningException, so later requests send an empty token.
        /// </summary>
        string access_token { get; set; }
        /// <summary>
        /// Three ways to open: with no argument, with a connection string, or from an ini file and
        /// a segment within it.
        /// </summary>
        void Open();
        void Open(string constr);
        void Open(string iniFile, string seg);

        void sAuthen(List<Object> apps);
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
        /// The optional progress callback receives a TeroResponse.ProgressStage and a long; it
        /// defaults to null.
        /// </summary>
        bool GetFile(string filetype,string filename, string localfilename, Action<TeroResponse.ProgressStage,long> progress = null);
        /// <summary>
        /// The async form hands back the TeroResponse itself; TunoConnection returns it without
        /// checking its status code.
        /// </summary>
        Task<TeroResponse> GetFileAsync(string filetype, string serverfilename, string localfilename, Action<TeroResponse.ProgressStage, long> progress = null);
        List<JsonDict> GetSQLJSon(string sql, params object[] args);
        string GetString(string sql, params object[] args);
        string GetSQLResult(string sql, params object[] args);
        string MobileRequest(g.JsonDict rq);
        string OnlinePay(string jsstr);
        string OnlinePayCancel(string jsstr);
        string GetOnlinePayResult(string jsstr);
        string GetProcResult(string proc);
        string GetProcResult(string proc, g.JsonDict rq);
        List<JsonDict> GetProcJson(string proc);
        List<JsonDict> GetProcJson(string proc, g.JsonDict rq);
        string GetCommodityList(g.JsonDict js);
        string GetCommodityInfo(g.JsonDict js);
        string GetServiceProperty(string as_item);
        string GetServiceProperty(string as_item, string as_key);
        string GetVipCardsList(g.JsonDict rq);
        string GetQueryResult(g.JsonDict rq);
        string GetTableColumns(string as_tbname);
        string GetTableColumns(string as_tbname, string as_without);
        string GetTableColumns(string as_dbname, string as_tbname, string as_without);
        string GetTableSyntax(string as_tbname);
        string GetTableSyntax(string as_database, string as_tbname);
        Int32 Execute(string sql, params object[] args);
        Int32 ExecuteSQL(string sql, params object[] args);
        Int32 ExecuteProc(string proc);
        Int32 ExecuteProc(string proc, g.JsonDict rq);
        Int32 ExecuteTransaction(string sql);
        bool ExecuteSQLTransaction(string sql);
        /// <summary>
        /// Each wider overload adds one more input to the corpid and bill code: a bill title, then
        /// a bill length, then a database name.
        /// </summary>
        string GetServerBillid(string is_corpid, string is_bill_code);
        string GetServerBillid(string is_corpid, string is_bill_code, string is_bill_title);
        string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title, int li_bill_len);
        string GetServerBillid(string is_corpid, string is_bill_code, string is_bill_title, int il_billlen, string database);
        bool PrintBill(String ls_window_name, String ls_tbname, String ls_dataobjects, String ls_billid);
        bool PrintBill(String ls_window_name, String ls_tbname, String ls_dataobjects, String ls_corpid, String ls_billid);
        bool PrintBill(String ls_window_name, String ls_tbname, String ls_dataobjects, String ls_corpid, String ls_billid, string as_database);
        string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm);
        string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, g.JsonDict rq);
        string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm,string as_target_file);
        List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows);
        List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn);
        List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn, string as_includeND);
        string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys);
        string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys, string as_database);
        string SQLToXmlFile(string sql, string id_column, string filename);
        object ServiceInvoke(string func, object obj = null);
        bool UploadFile(string filename);
        bool UploadFile(string LocalFile, string as_type, object parm);
        bool UpdataToServer(object obj);
        bool UpdataToServer(object obj, string item);
        /// <summary>
        /// Returns object, so callers cast the result; TunoConnection's copy carries settings and
        /// the token but a new, unconfigured client.
        /// </summary>
        object Clone();
        void Close();
    }
}
