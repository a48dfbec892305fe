/*
 * Wraps a database connection for several dialects, chosen by the DBMS string, and turns query
 * results into other forms: tab-separated text, lists of dictionaries,
 * INSERT/DELETE/UPDATE/REPLACE scripts, CREATE TABLE scripts, XML files and DataWindow syntax. The
 * script builders share one per-column path. Each value is formatted by its field type, True/False
 * become 1/0, and DataGenerateSQL then quotes anything that is not a numeric or boolean type. Open
 * resolves the provider types through dbinit before opening the base connection, so DBMS must be
 * set before any command runs. Execution helpers split scripts on go or $$ separators, run single
 * statements inside their own transaction, and rewrite execute-style procedure text into each
 * dialect's call form. Several server-side features are members that throw NotSupportedException
 * or return fixed values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading;


namespace Jalmevik.Forest
{
	public partial class SQLDbConnection : SqlBaseConnection, IForestConnection, IDisposable
	{
        /// <summary>
        /// 取得当前配置名称。
        /// </summary>
		string __iniFile{get;set;}

        /// <summary>
        /// 从Dataset 中获取创建数据窗口的SQL 脚本
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <returns></returns>
		public string SQLCreateDataWindow(string ls_sql)
		{
			// Only one row is needed to infer column types, so a limit clause is appended when
			// none is present. The test is on the lowercased text, so " LIMIT " also counts.
			// Example: "select * from goods" becomes "select * from goods limit 1".
			if(ls_sql.ToLower().IndexOf(" limit ")<0)
				ls_sql += " limit 1";

			// GetSQLJSon throws ServerWarningException when the text contains update, delete,
			// insert, truncate or drop followed by whitespace, so only read queries reach the
			// DataWindow builder.
			List<JsonDictionary> list = GetSQLJSon(ls_sql);
			
			// Column types are taken from the values of a row, so a query that returns no row
			// yields no syntax at all.
			if(list == null || list.Count<=0)
				return string.Empty;
			
			// Only the first row is used, and no title list is passed, so every header text falls
			// back to the column name.
			return SQLCreateDataWindow(list.FirstOrDefault(),null);
		}
		
        /// <summary>
        /// 从js类型中创建数据窗口。填充字符类型为100
        /// </summary>
        /// <param name="rs"></param>
        /// <param name="list">指定字段额外信息</param>
        /// <returns></returns>
		public string SQLCreateDataWindow(JsonDictionary rs, List<JsonDictionary> list= null)
		{
			// Builds DataWindow source in three parts. A fixed header declares the bands and ends
			// by opening table(. The column declarations follow and close that table, then each
			// column's header text and detail field. A fixed footer holds the row-number objects,
			// the title, the row count and the export settings. Column types come from the runtime
			// types of the values in rs, so a null value is always declared as char(100).
			string ls_syntax_header =string.Empty; 
            string ls_syntax_body = string.Empty;
            string ls_syntax_footer = string.Empty;
            string ls_syntax_var=string.Empty;
            string ls_syntax_column=string.Empty;
            string ls_syntax_header_text=string.Empty;

            string ls_colType=string.Empty;
            string ls_totalText=string.Empty;
            string ls_locked = string.Empty;

            // li_colId is the 1-based id that ties each detail column to its position in
            // table(...). Every column is 500 units wide, and the first one starts at x=169, just
            // right of the row-number cells at x=5 with width 151.
            int li_colId = 1;
            int li_width = 500;
            int li_locationX = 169;

            StringBuilder sb_column = new StringBuilder();
            StringBuilder sb_text = new StringBuilder();

			// This text stops right after "table(" on purpose; the column declarations collected
			// in ls_syntax_var are inserted there and the closing parenthesis is added at assembly
			// time.
			ls_syntax_header = "release 12.5;\r\ndatawindow(units=0 timer_interval=0 color=1073741824 brushmode=0 transparency=0 gradient.angle=0 gradient.color=8421504 gradient.focus=0 gradient.repetition.count=0 gradient.repetition.length=100 gradient.repetition.mode=0 gradient.scale=100 gradient.spread=100 gradient.transparency=0 picture.blur=0 picture.clip.bottom=0 picture.clip.left=0 picture.clip.right=0 picture.clip.top=0 picture.mode=0 picture.scale.x=100 picture.scale.y=100 picture.transparency=0 processing=1 HTMLDW=no print.printername='' print.documentname='' print.orientation = 0 print.margin.left = 110 print.margin.right = 110 print.margin.top = 96 print.margin.bottom = 96 print.paper.source = 0 print.paper.size = 0 print.canusedefaultprinter=yes print.prompt=no print.buttons=no print.preview.buttons=no print.cliptext=no print.overrideprintjob=no print.collate=yes print.background=no print.preview.background=no print.preview.outline=yes hidegrayline=no showbackcoloronxp=no picture.file='' grid.lines=0 ";
			ls_syntax_header += ")\r\nheader(height=408 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\nsummary(height=0 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\nfooter(height=0 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\ndetail(height=84 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\ntable(";
			
			// These footer objects do not depend on the data: a header label over the row numbers,
			// a getrow() compute in the detail band, foreground title and blank text objects, a
			// rowcount() compute and its label.
			ls_syntax_footer = "text(band=header alignment='2' text='序号' border='0' color='33554432' x='5' y='328' height='72' width='151' html.valueishtml='0'  name=t_3 visible='1'  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='16777215' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\n";
			ls_syntax_footer += "compute(band=detail alignment='2' expression='getrow()'enabled='0' border='0' color='33554432' x='5' y='12' height='72' width='151' format='[General]' html.valueishtml='0'  name=date_2 visible='1'  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='1073741824' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\n";
			ls_syntax_footer += "text(band=foreground alignment='2' text='' border='0' color='33554432' x='0' y='0' height='320' width='6098' html.valueishtml='0'  name=t_1 visible='1'  slideup=allabove  font.face='Tahoma' font.height='-12' font.weight='400'  font.family='2' font.pitch='2' font.charset='0' background.mode='2' background.color='16777215' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\n";
			ls_syntax_footer += "text(band=foreground alignment='2' text='报表标题' border='0' color='33554432' x='1810' y='28' height='156' width='1810' html.valueishtml='0'  name=t_title visible='1'  slideup=allabove  font.face='宋体' font.height='-16' font.weight='700'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='16777215' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\n";
			ls_syntax_footer += "compute(band=foreground alignment='0' expression='rowcount()'enabled='0' border='0' color='128' x='283' y='256' height='60' width='699' format='[General]' html.valueishtml='0'  name=date_1 visible='1'  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='1073741824' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\n";
			ls_syntax_footer += "text(band=foreground alignment='1' text='查询结果:' border='0' color='128' x='0' y='256' height='56' width='265' html.valueishtml='0'  name=t_2 visible='1'  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='16777215' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\n";
			ls_syntax_footer += "htmltable(border='1' )\r\nhtmlgen(clientevents='1' clientvalidation='1' clientcomputedfields='1' clientformatting='0' clientscriptable='0' generatejavascript='1' encodeselflinkargs='1' netscapelayers='0' pagingmethod=0 generatedddwframes='1' )\r\nxhtmlgen() cssgen(sessionspecific='0' )\r\nxmlgen(inline='0' )\r\nxsltgen()\r\njsgen()\r\nexport.xml(headgroups='1' includewhitespace='0' metadatatype=0 savemetadata=0 )\r\nimport.xml()\r\nexport.pdf(method=0 distill.custompostscript='0' xslfop.print='0' )\r\nexport.xhtml()";
			
			ls_syntax_var = string.Empty;
			
			// Columns are laid out in the dictionary's enumeration order, which fixes both the
			// column ids and the left-to-right positions.
			foreach (KeyValuePair<string,object> r in rs)
            {
                // Mapping by runtime type: all integer types become long, decimal and double
                // become decimal(4), DateTime becomes datetime. Everything else, including
                // strings, bool, float and null values, falls to char(100).
                if (r.Value is int || r.Value is Int16 || r.Value is Int32 || r.Value is Int64)
                    ls_colType = "long";
                else if (r.Value is decimal || r.Value is double)
                    ls_colType = "decimal(4)";
                else if (r.Value is DateTime)
                    ls_colType = "datetime";
                else
                    ls_colType = "char(100)";

                // ls_locked is reused as a scratch buffer; here it holds one column declaration
                // whose name and dbname are both the dictionary key.
                ls_locked = string.Format("column=(type={1} updatewhereclause=yes name={0} dbname='{0}' )", r.Key, ls_colType);

                ls_syntax_var +=ls_locked+"\r\n";
				
				// The title is looked up by a case-insensitive match of the list's name field
				// against the key. When there is no list, no matching row, or an empty title, the
				// key itself becomes the header text.
				ls_totalText = list==null?null: list.FirstOrDefault(row=>row.GetString("name").ToLower()==(r.Key).ToLower())?.GetString("title");
                if(string.IsNullOrEmpty(ls_totalText))
                    ls_totalText = r.Key;

                // Placeholders: {0} key used for both object names (the header text gets the
                // suffix _t), {1} column id, {2} x position, {3} width, {4} header text. Both
                // objects share the same x and width, so the header sits exactly above its column.
                ls_locked = string.Format(
@"text(band=header alignment='2' text='{4}' border='0' color='33554432' x='{2}' y='328' height='72' width='{3}' html.valueishtml='0'  name={0}_t visible='1'  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='1' background.color='536870912' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )
column(band=detail id={1} alignment='0' tabsequence=10 border='0' color='33554432' x='{2}' y='4' height='88' width='{3}' format='[general]' html.valueishtml='0'  name={0} visible='1' edit.limit=0 edit.case=any edit.focusrectangle=no edit.autoselect=yes edit.autohscroll=yes  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='1' background.color='536870912' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )", r.Key, li_colId, li_locationX, li_width, ls_totalText);

                // Header text and detail column are appended together for each key, so the text
                // objects stay in the same order as the declarations.
                sb_text.AppendLine(ls_locked);

                // The next column starts one width plus a 13-unit gap to the right: 169, 682, 1195
                // and so on.
                li_locationX += li_width+13;
                li_colId++;
			}

			// Assembly order matters: fixed header, column declarations, closing ")" of table(,
			// then the per-column objects and finally the fixed footer.
			ls_syntax_header = ls_syntax_header+ls_syntax_var+")\r\n"+sb_text.ToString()+"\r\n"+ls_syntax_footer;

			string dwsyntax =
				ls_syntax_header;
		return dwsyntax;
		}

		public string ConvertToText(System.Data.IDataReader dr)
        {
            // Empty option, so no header line is written.
            return ConvertToText(dr, "");
        }

        //请调用者自行创建和释放dr
        public string ConvertToText(System.Data.IDataReader dr, string as_option)
        {
            // Produces one line per row with fields separated by tabs and "\n" line ends. The
            // exact, case-sensitive option "withheader" first writes the column names as a line of
            // their own. The caller owns the reader; it is read to the end but not closed here.
            StringBuilder text = new StringBuilder();
            if (as_option == "withheader")
            {
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    text.Append(dr.GetName(i));
                    if (i != dr.FieldCount - 1)
                    {
                        text.Append("\t");
                    }
                }
                text.Append("\n");
            }
            string temp;
            string temp2 = string.Empty;
            while (dr.Read())
            {
                // temp2 collects the raw text of the row's fields read so far, only to be placed
                // in the error message if a field fails.
                temp2="";
                try
                {
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
						temp2+=dr[i].ToString();
                        temp = "";
                        // A database null becomes an empty field; other values go through
                        // base_function.EQ before being written.
                        if (!dr.IsDBNull(i))
                        {
                            temp = base_function.EQ(dr[i].ToString());
                        }
                        // Trimming and replacing CR/LF with spaces keeps each record on a single
                        // line, so a reader can split the output on "\n".
                        text.Append(temp.Trim().Replace('\r',' ').Replace('\n',' '));
                        if (i != dr.FieldCount - 1)
                        {
                            text.Append("\t");
                        }
                    }
                }
                catch (Exception e)
                {
                    // The new exception's message starts with the raw values read so far in the
                    // failing row, followed by the original message.
                    throw new Exception(temp2+":"+ e.Message);
                }
                text.Append("\n");
            }
            return text.ToString();
        }

        /// <summary>
        /// Turns one value's text into an SQL literal based on a type name, which is usually
        /// GetFieldType().ToString(), lowercased by the caller. Numeric and boolean type names
        /// return the text unchanged. Every other name, known or not, gets EQ applied and is
        /// wrapped in single quotes. Examples: ("12","system.int32") gives 12, ("","int") gives
        /// null, ("abc","system.string") gives the quoted form of EQ("abc").
        /// </summary>
        public static string DataGenerateSQL(string ls_data,string ls_colType)
        {
            // The type name is lowercased first, so "System.Int32" and "system.int32" match the
            // same case; a null type name throws here.
            switch (ls_colType.ToLower())
            {
                case "long":
				case "decimal":
				case "double":
				case "money":
				case "bit":
				case "number":
				case "numeric":
				case "int":
				case "signle":
				case "short":
				case "shortint":
				case "ulong":
				case "system.decimal":
				case "system.int":
				case "int16":
				case "system.int16":
				case "int32":
				case "system.int32":
				case "int64":
				case "system.int64":
				case "system.money":
				case "float":
				case "system.float":
				case "system.double":
				case "system.long":
				case "system.ulong":
				case "single":
				case "system.single":
				case "system.boolean":
				case "boolean":
				case "system.uint64":
				case "uint64":
				case "uint":
				case "system.uint32":
				case "uint32":
					// Numeric and boolean values are emitted unquoted, so the caller must already
					// have turned booleans into 1/0.
					break;
                case "system.date":
                case "date":
                case "system.datetime":
                case "datetime":
                case "nchar":
                case "nvarchar":
                case "char":
                case "varchar":
                case "text":
                default:
                    // Dates, string types and any type name not listed above all end up quoted.
                    ls_data = "'"+base_function.EQ(ls_data)+"'";
                    break;
            }
            // Only the unquoted numeric path can still be empty at this point, because the quoted
            // path always adds two quote characters; an empty number becomes SQL null.
            if (ls_data == string.Empty)
                ls_data = "null";

            return ls_data;
        }

        /// <summary>
        /// 导入平行数据到表中
        /// </summary>
        /// <param name="dr">结果集</param>
        /// <param name="tbname">表名</param>
        /// <returns>成功行数</returns>
        public virtual int DataReaderDeleteAndInsertToTable(IDataReader dr,string tbname, string as_keys)
        {
            // Uses the connection's own DBMS as the dialect.
            return DataReaderDeleteAndInsertToTable(dr, tbname, as_keys, DBMS);
        }
        
        /// <summary>
        /// 导入平行数据到表中
        /// </summary>
        /// <param name="dr">结果集</param>
        /// <param name="tbname">表名</param>
        /// <returns>成功行数</returns>
        public virtual int DataReaderDeleteAndInsertToTable(IDataReader dr,string tbname, string as_keys, string as_dbms)
        {
            // The UPDATE option makes the core method emit a delete by key before each insert. The
            // key list is searched for ",name," with no commas added around it, so keys must be
            // passed as ",corpid,code," for every key to match.
            return DataReaderInsertToTable(dr, tbname, as_dbms, "UPDATE", as_keys);
        }

        /// <summary>
        /// 导入平行数据到表中
        /// </summary>
        /// <param name="dr">结果集</param>
        /// <param name="tbname">表名</param>
        /// <returns>成功行数</returns>
        public virtual int DataReaderInsertToSQLiteTable(IDataReader dr,string tbname)
        {
            return DataReaderInsertToTable(dr,tbname, "SQLITE"," or replace ");
        }
		
		/// <summary>
        /// 导入平行数据到表中
        /// </summary>
        /// <param name="dr">结果集</param>
        /// <param name="tbname">表名</param>
        /// <returns>成功行数</returns>
        public int DataReaderInsertToTable(IDataReader dr,string tbname)
        {
            // Plain inserts in the connection's dialect, with no option and no key columns.
            return DataReaderInsertToTable(dr,tbname,DBMS);
        }

        public int DataReaderInsertToTable(IDataReader dr,string tbname, string as_dbms)
        {
            // Empty option, so no delete statements are generated.
            return DataReaderInsertToTable(dr,tbname,as_dbms,"");
        }

        public int DataReaderInsertToTable(IDataReader dr,string tbname, string as_dbms,string as_option)
        {
			// No key column, so even an UPDATE option finds no where clause and emits inserts
			// only.
			return DataReaderInsertToTable(dr,tbname,as_dbms,as_option,string.Empty);
		}

        /// <summary>
        /// 通用方法，用于导入DataReader数据到目标表中。该方法不能处理noday字段。
        /// </summary>
        /// <param name="dr">数据流对象</param>
        /// <param name="tbname">表名</param>
        /// <param name="as_dbms">数据库类型</param>
        /// <param name="as_option">选项</param>
        /// <param name="keycolumn">主键列</param>
        /// <returns>执行行数</returns>
        public virtual int DataReaderInsertToTable(IDataReader dr,string tbname, string as_dbms,string as_option, string keycolumn)
        {
            // Executes one statement per reader row inside a single transaction on BaseConnection
            // and commits once at the end. It returns the number of rows executed, or -1 when the
            // commit fails and is rolled back. A failing row throws an exception whose message
            // holds that row's SQL. BeginTransaction needs the connection to be open already.
            StringBuilder sql = new StringBuilder(256);
            string sqlite=string.Empty;
            DbConnection  con = this.BaseConnection;
            DbTransaction tran = con.BeginTransaction();
            DbCommand    cmd = con.CreateCommand();
            cmd.Transaction=tran;
            cmd.CommandType=CommandType.Text;
            int li_rows = 0;
            string ls_where = string.Empty;
            // Only for SQLite does UPDATE turn into "insert or replace": the option is cleared so
            // no delete is generated. Other dialects keep UPDATE and get a delete followed by an
            // insert.
            if(as_option.ToUpper() == "UPDATE")
            {
                switch(as_dbms.ToUpper())
                {
                    case "SQLITE":
                        sqlite = " or replace ";
                        as_option = string.Empty;
                        break;
                }
            }
            // Each row is built and executed on its own, so memory does not grow with the size of
            // the result set.
            while(dr.Read())
            {
                // Setting Length to 0 reuses the buffer for the next row's statement.
                sql.Length=0;
                string colnames=string.Empty;
                string ls_data=string.Empty;
				string ls_colType = string.Empty;
                ls_where = string.Empty;
                for(int i=0;i<dr.FieldCount;i++)
                {
                    // Column names go into the insert list lowercased, while the where clause
                    // below uses the names as the reader reports them.
                    colnames += dr.GetName(i).ToLower();
                    string ls_rtndata=string.Empty;
					// The type name is the lowercased .NET type, such as "system.datetime" or
					// "system.int32". The plain "datetime" and "date" labels match only if a
					// provider reports such names.
					ls_colType = dr.GetFieldType(i).ToString().ToLower();
                    switch(ls_colType)
                    {
                        case "system.datetime":
                        case "datetime":
                            // Dates are written with milliseconds, e.g. 2024-03-05 14:07:09.120,
                            // and a null date becomes the bare word null.
                            ls_rtndata = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss.fff");
                            break;
                        case "system.date":
                        case "date":
                            ls_rtndata = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd");
                            break;
                        case "system.boolean":
                        case "boolean":
                            // A null boolean becomes 0, not null, so such columns are never
                            // inserted as NULL.
                            ls_rtndata = dr.IsDBNull(i)?"0":(dr.GetBoolean(i)?1:0).ToString();
                            break;
                        default:
                            ls_rtndata = dr.IsDBNull(i)?"null":dr[i].ToString();
                            break;
                    }
                    // Catches values from other branches whose text is exactly True or False, such
                    // as a string column holding True, and turns them into 1 or 0.
                    if(ls_rtndata == "True")
                        ls_rtndata = "1";
                    if(ls_rtndata == "False")
                        ls_rtndata = "0";
                    
                    // Characters U+E813 are removed from every value before it is quoted.
                    ls_rtndata = ls_rtndata.Replace("\uE813","");
                    // Null is kept as the bare keyword rather than quoted. A text value that is
                    // literally null is therefore also written as SQL NULL.
                    if(ls_rtndata!="null")
                        ls_rtndata = DataGenerateSQL(ls_rtndata, ls_colType);

                    colnames += (i==dr.FieldCount-1?string.Empty:",");
                    ls_data +=ls_rtndata+(i==dr.FieldCount-1?string.Empty:",");

                    // Builds the key filter. A null key value becomes "is null", because "= null"
                    // would never match. Example with keys ",corpid,code,", corpid 'A' and code
                    // null: " and corpid = 'A' and code is null".
                    if(keycolumn.ToLower().IndexOf(","+dr.GetName(i).ToLower().Trim()+",")>=0)
                        ls_where+=" and "+dr.GetName(i)+(dr.IsDBNull(i)?" is ":" = ")+(dr.IsDBNull(i)?"null":ls_rtndata);
                }
                
                // "where 1=1" lets every key condition start with " and ". The delete and the
                // insert share one command text, so the provider must accept several statements
                // per command.
                if(ls_where!=string.Empty && as_option.ToUpper() == "UPDATE")
                    sql.Append("delete from ").Append(tbname).Append(" where 1=1 ").Append(ls_where).Append(";\n");
                sql.Append("insert").Append(sqlite).Append(" into ").Append(tbname).Append("(").Append(colnames).Append("  ) ")
                .Append(" values(").Append(ls_data).Append("  );\n");

                cmd.CommandText  =  sql.ToString();
                
                try
                {
                    cmd.ExecuteNonQuery();
                }catch
                {
                    // The message carries the full statement text so that the failing row can be
                    // identified.
                    throw new Exception("语法错误:"+sql.ToString());
                }
                // Counts only statements that ran without error; this becomes the return value
                // after commit.
                li_rows++;
            }
            try
            {
                tran.Commit();
                return li_rows;
            }
            catch
            {
                // Rollback here only covers a failed commit; the -1 return tells the caller
                // nothing was kept.
                tran.Rollback();
                return -1;
            }
            finally
            {
                try{
                    // The reader is closed after the commit attempt, and errors while closing are
                    // ignored.
                    dr.Close();
                }catch{}
            }
        }

         /// <summary>
        /// 从游标中获取删除和新增Insert SQL脚本
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public string DataReaderToDeleteAndInsertSQL(IDataReader dr,string tbname, string keycolumn)
        {
            // Not the SQLite form: deletes by key are followed by plain inserts.
            return DataReaderToDeleteAndInsertSQL(dr,tbname,keycolumn,"NO");
        }

        public string DataReaderToDeleteAndInsertSQL(IDataReader dr,string tbname, string keycolumn,string as_sqlite)
        {
            // Forces the UPDATE option so that each row produces a delete by key before its
            // insert.
            return DataReaderToInsertSQL(dr,tbname,"UPDATE",keycolumn,as_sqlite).ToString();
        }

        /// <summary>
        /// 从游标中获取删除和新增Insert SQL脚本
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public string DataReaderToDeleteAndInsertSQLiteSQL(IDataReader dr, string tbname)
        {
            // No key columns, which the SQLite path does not need because it uses insert or
            // replace.
            return DataReaderToDeleteAndInsertSQLiteSQL(dr, tbname, string.Empty);
        }

        public string DataReaderToDeleteAndInsertSQLiteSQL(IDataReader dr, string tbname, string keycolumn)
        {
            // "YES" selects the SQLite form, where UPDATE becomes insert or replace and the keys
            // are dropped.
            return DataReaderToDeleteAndInsertSQL(dr, tbname, keycolumn, "YES");
        }

        /// <summary>
        /// 把给定查询结果转换为Insert 语法
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public virtual string DataReaderToInsertSQL(IDataReader dr, string ls_tbname)
        {
            // No option, so each row becomes a plain insert terminated by a semicolon.
            return DataReaderToInsertSQL(dr, ls_tbname, string.Empty);
        }

        public virtual string DataReaderToInsertSQL(IDataReader dr, string ls_tbname, string as_option)
        {
            // No key columns, so no delete statements are generated.
            return DataReaderToInsertSQL(dr, ls_tbname, as_option, string.Empty);
        }

        public virtual string DataReaderToInsertSQL(IDataReader dr, string ls_tbname, string as_option, string as_keys)
        {
            // "NO" keeps the generic dialect.
            return DataReaderToInsertSQL(dr, ls_tbname, as_option, as_keys, "NO");
        }

        /// <summary>
        /// 把给定查询结果转换为Insert 语法
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="as_option"></param>
        /// <param name="as_keys"></param>
        /// <param name="tbname"></param>
        /// <param name="keycolumn"></param>
        /// <param name="as_sqlite"></param>
        /// <returns></returns>
        public virtual string DataReaderToInsertSQL(IDataReader dr,string tbname, string as_option,string keycolumn, string as_sqlite)
        {
            // Builds a script from the reader's remaining rows without executing anything. Each
            // row gives an optional delete by key and then an insert, ended by ";" and a newline.
            // The reader is read to the end but not closed.
            string ls_rtndata = string.Empty;
            string where = string.Empty;
            string temp = string.Empty;
            string names = string.Empty;
            string values = string.Empty;
            string compiler = ";";
            // The key list is wrapped in commas so that a whole-name search works. Example:
            // "corpid,code" becomes ",corpid,code,", which matches corpid but not corp. Spaces
            // after inner commas are kept and would block a match.
            keycolumn = "," + keycolumn.Trim()+",";
            // A very large initial capacity avoids repeated buffer growth for long scripts.
            StringBuilder sql = new StringBuilder(20480000);
            string ls_system = string.Empty;

            // An empty table name returns at once, before any row is read.
            if (tbname == string.Empty)
                return string.Empty;
            else
            {
                // UPDATE together with SQLite becomes "insert or replace". Keys and option are
                // cleared so that no delete is written.
                if(as_option.ToUpper()=="UPDATE" && as_sqlite=="YES")
                {
                    ls_system = " or replace ";
                    keycolumn = string.Empty;
                    as_option = string.Empty;
                }
                else if(as_option.ToLower().IndexOf("dbms=syc")>=0)
                {
                    compiler = "";
                }

                // All per-row text is reset at the top of each row, so nothing carries over
                // between rows.
                while (dr.Read())
                {
                    ls_rtndata = string.Empty;
                    where = string.Empty;
                    names = string.Empty;
                    values = string.Empty;
                    string ls_colType = string.Empty;
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        ls_colType = dr.GetFieldType(i).ToString().ToLower();
                        switch(ls_colType)
                        {
                            case "system.datetime":
                            case "datetime":
                                ls_rtndata = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                break;
                            case "system.date":
                            case "date":
                                ls_rtndata = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd");
                                break;
                            case "system.boolean":
                            case "boolean":
                                ls_rtndata = dr.IsDBNull(i)?"0":(dr.GetBoolean(i)?1:0).ToString();
                                break;
                            default:
                                // Single and double quotes are stripped from text before it is
                                // quoted. Example: O'Brien is written as 'OBrien'.
                                ls_rtndata = dr.IsDBNull(i)?"null":dr[i].ToString().Replace("'","").Replace("\"","");
                                break;
                        }
                        if (ls_rtndata == "True")
                            ls_rtndata = "1";
                        if (ls_rtndata == "False")
                            ls_rtndata = "0";
                            
                        // Values are trimmed before quoting, so leading and trailing spaces are
                        // lost.
                        if(ls_rtndata!="null")
                            ls_rtndata = DataGenerateSQL(ls_rtndata.Trim(), ls_colType);
                        
                        
                        // Runs after quoting: line breaks and U+E813 are removed and each
                        // backslash is doubled. Example: a\b becomes 'a\\b'. The bare word null
                        // passes through unchanged.
                        ls_rtndata = ls_rtndata.Replace("\r","").Replace("\n","").Replace("\uE813","").Replace(@"\",@"\\");
                        // Unlike the executing variant, column names keep the case reported by the
                        // reader.
                        names +=dr.GetName(i) + (i==dr.FieldCount-1?string.Empty:",");
                        values +=ls_rtndata+(i==dr.FieldCount-1?string.Empty:",");

                        // The key comparison uses the lowercased column name, while the wrapped
                        // key list is only lowercased here for the comparison.
                        if(keycolumn.ToLower().IndexOf(","+dr.GetName(i).ToLower().Trim()+",")>=0)
                            where +=" and "+dr.GetName(i)+(dr.IsDBNull(i)?" is ":" = ")+(dr.IsDBNull(i)?"null":ls_rtndata);

                    }
                    // A delete is written only when at least one key column matched and the option
                    // is still UPDATE.
                    if(where != string.Empty && as_option.ToUpper()=="UPDATE")
                        sql.Append("delete from ").Append(tbname).Append(" where 1=1 ").Append(where).Append(";\n");

                    // ls_system is either empty or " or replace "; compiler is ";" unless the
                    // dbms=syc option cleared it.
                    sql.Append("insert").Append(ls_system).Append(" into ").Append(tbname)
                       .Append("("+names).Append(") values(").Append(values).Append("  )").Append(compiler).Append("\n");
                }
                // Returns an empty string when the reader has no rows.
                return sql.ToString();
            }
        }

        /// <summary>
        /// 构建Insert语句
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="tbname"></param>
        /// <returns></returns>
		public static string BuildInsertStatement(IDataReader dr, string tbname)
        {
            // Builds one insert for the row the reader is currently positioned on, so the caller
            // must already have called Read. Column 0 is always left out, which suits tables whose
            // first column the database fills itself. Formatting and escaping follow
            // DataReaderToInsertSQL, but there is no terminator.
            StringBuilder sql = new StringBuilder(512);
			
			string ls_rtndata = string.Empty;
            string where = string.Empty;
            string temp = string.Empty;
            string names = string.Empty;
            string values = string.Empty;
			
			temp = string.Empty;

            for (int i = 0; i < dr.FieldCount; i++)
            {
                string ls_colType = dr.GetFieldType(i).ToString().ToLower();
                // The type name is read before the skip, but column 0 never adds to the names or
                // values.
                if (i == 0)
                    continue;

                switch(ls_colType)
                {
                    case "system.datetime":
                    case "datetime":
                        ls_rtndata = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss.fff");
                        break;
                    case "system.date":
                    case "date":
                        ls_rtndata = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd");
                        break;
                    case "system.boolean":
                    case "boolean":
                        ls_rtndata = dr.IsDBNull(i)?"0":(dr.GetBoolean(i)?1:0).ToString();
                        break;
                    default:
                        ls_rtndata = dr.IsDBNull(i)?"null":dr[i].ToString().Replace("'","").Replace("\"","");
                        break;
                }
                
                if (ls_rtndata == "True")
                    ls_rtndata = "1";
                if (ls_rtndata == "False")
                    ls_rtndata = "0";
                    
                if(ls_rtndata!="null")
                    ls_rtndata = DataGenerateSQL(ls_rtndata.Trim(), ls_colType);
                
                
                ls_rtndata = ls_rtndata.Replace("\r","").Replace("\n","").Replace("\uE813","").Replace(@"\",@"\\");
                // The separator depends on the last index only, and column 0 never reaches here,
                // so the first written column has no leading comma.
                names +=dr.GetName(i) + (i==dr.FieldCount-1?string.Empty:",");
                values +=ls_rtndata+(i==dr.FieldCount-1?string.Empty:",");
            }

            // A reader with a single column gives an empty column list and an empty values list.
            sql.Append("insert").Append(" into ").Append(tbname)
                       .Append("("+names).Append(") values(").Append(values).Append("  )");
                
		    return sql.ToString();
		}

        public virtual string BuildMariaDBReplaceStatement(IDataReader dr,string tbname)
		{
			// "replace" becomes the statement's leading keyword.
			return BuildMariaDBInsertStatement(dr,tbname,"replace");
		}

        public virtual string BuildMariaDBInsertStatement(IDataReader dr,string tbname)
		{
			// "insert" becomes the statement's leading keyword.
			return BuildMariaDBInsertStatement(dr,tbname,"insert");
		}

        /// <summary>
        /// Builds one multi-row statement: "&lt;keyword&gt; into t(cols) values" and then
        /// "(row1),\n(row2)...", ending with ";". The column list is written once, from the first
        /// row. The local variable where is reused as the flag that shows the header has been
        /// written. An empty table name or a reader with no rows yields an empty string.
        /// </summary>
        public virtual string BuildMariaDBInsertStatement(IDataReader dr,string tbname, string as_option)
		{
            string ls_rtndata = string.Empty;
            string where = string.Empty;
            string names = string.Empty;
            string values = string.Empty;
			int i=0;
            StringBuilder sql = new StringBuilder();

            string ls_without = string.Empty;

            // The exclusion list is the option's text from "without=" onward, lowercased and
            // wrapped in commas. Example: "update=replace&&without=,nd," gives ",without=,nd,,",
            // which contains ",nd,", so column nd is skipped. A "without=" at position 0 is not
            // picked up, because the test is i>0.
            i= as_option.IndexOf("without=");
            if(i>0)
                ls_without = ","+as_option.Substring(i).ToLower().Trim()+",";

            // Any option containing "replace" becomes exactly "replace". Other options are used as
            // written for the leading keyword.
            if(as_option.IndexOf("replace")>=0)
                as_option = "replace";

            if (tbname == string.Empty)
                return string.Empty;
            else
            {
                int li_rows = 0;
                int li_Length=0;
                while (dr.Read())
                {
                    // The ",\n" separator goes before every row except the first.
                    if(li_rows>0)
                        sql.Append(",\n");
                        // This increment runs for every row; only the Append above depends on the
                        // if.
                        li_rows++;
                    ls_rtndata = string.Empty;
                    values = string.Empty;
                    li_Length=0;
                    for (i = 0; i < dr.FieldCount; i++)
                    {
                        // Excluded columns are skipped for both the names and the values, so the
                        // two lists stay aligned.
                        if(ls_without.IndexOf(","+dr.GetName(i).ToLower()+",")>=0)
                            continue;
                        
                        // li_Length counts the columns included so far in this row, so a comma is
                        // added only between included columns. Names get commas only while the
                        // header is still being collected.
                        if(i>0 && i<=dr.FieldCount-1 && li_Length>0)
                        {
                            values += ",";
                            if(where == string.Empty)
                                names +=",";
                        }
                        // Counted after the comma test, so the next included column knows that one
                        // came before it.
                        li_Length++;

                        string ls_colType = dr.GetFieldType(i).ToString().ToLower();
                        switch(ls_colType)
                        {
                            case "system.datetime":
                            case "datetime":
                                ls_rtndata = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                break;
                            case "system.date":
                            case "date":
                                ls_rtndata = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd");
                                break;
                            case "system.boolean":
                            case "boolean":
                                ls_rtndata = dr.IsDBNull(i)?"0":(dr.GetBoolean(i)?1:0).ToString();
                                break;
                            default:
                                ls_rtndata = dr.IsDBNull(i)?"null":dr[i].ToString().Replace("'","").Replace("\"","");
                                break;
                        }
                        
                        if (ls_rtndata == "True")
                            ls_rtndata = "1";
                        if (ls_rtndata == "False")
                            ls_rtndata = "0";
                            
                        if(ls_rtndata!="null")
                            ls_rtndata = DataGenerateSQL(ls_rtndata.Trim(), ls_colType);
                        
                        
                        ls_rtndata = ls_rtndata.Replace("\r","").Replace("\n","").Replace("\uE813","").Replace(@"\",@"\\");
                        // Names are collected only during the first row; the header is then fixed
                        // for the whole statement.
                        if(where == string.Empty)
                            names +=dr.GetName(i);
                        values +=ls_rtndata;
                    }
                    // After the first row where holds the column list, so this block runs once and
                    // the header comes before the first tuple.
                    if(where == string.Empty) //先写入列名
                    {
                        where = names;
                        sql.Append(string.Format("{2} into {0}({1}) values\n",tbname,where,as_option));
                    }
                    sql.Append("(").Append(values).Append("  )");
                }
                // The terminator is added only when something was written; zero rows give an empty
                // string.
                if(sql.Length>1)
                    sql.Append(";");
                return sql.ToString();
            }
		}

        public virtual List<string> BuildMariaDBInsertFile(IDataReader dr, string tbname,string filename)
        {
            // Single file (ai_rows 0), no dropped columns, and nd columns left out.
            return BuildMariaDBInsertFile(dr,tbname,filename,"insert");
        }

        public virtual List<string> BuildMariaDBInsertFile(IDataReader dr, string tbname, string filename, string as_option)
		{
			return  BuildMariaDBInsertFile(dr, tbname, filename, as_option, 0, "");
		}

        public virtual List<string> BuildMariaDBInsertFile(IDataReader dr, string tbname, string filename, string as_option, int ai_rows)
            {
                // Always the MariaDB dialect. The result is cast back to List<string>, which
                // DataReaderBuildInsertFile always returns.
                object obj = DataReaderBuildInsertFile(dr, "MariaDB", tbname, filename, as_option, "", "", ai_rows, "");
                return obj as List<string>;
            }

        public virtual List<string> BuildMariaDBInsertFile(IDataReader dr, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn)
            {
                // Same as above, with a comma list of columns to leave out.
                object obj = DataReaderBuildInsertFile(dr, "MariaDB", tbname, filename, as_option, as_dropcolumn, "", ai_rows, "");
                return obj as List<string>;
            }

        public virtual List<string> BuildMariaDBInsertFile(IDataReader dr, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn, string as_includeND)
            {
                // as_includeND "YES" keeps a column named nd; any other value drops it.
                object obj = DataReaderBuildInsertFile(dr, "MariaDB", tbname, filename, as_option, as_dropcolumn, "", ai_rows, as_includeND);
                return obj as List<string>;
            }

        /// <summary>
        /// 通用方法，用于导入DataReader数据到目标表中。该方法能处理noday字段。
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="as_dbms"></param>
        /// <param name="as_tbname"></param>
        /// <param name="filename"></param>
        /// <param name="as_option"></param>
        /// <param name="as_dropcolumn"></param>
        /// <param name="RetType"></param>
        /// <param name="ai_rows"></param>
        /// <returns></returns>
        public virtual object DataReaderBuildInsertFile(IDataReader dr, string as_dbms, string as_tbname, string filename, string as_option, string as_dropcolumn, string RetType, int ai_rows)
		{
			// The dialect passed on is always MariaDB, whatever as_dbms holds. includeND is empty,
			// so nd columns are dropped.
			return DataReaderBuildInsertFile(dr, "MariaDB", as_tbname, filename, as_option, as_dropcolumn, "", ai_rows, "");
		}

        /// <summary>
        /// Writes the reader's rows as insert text to files and returns the file paths. With
        /// ai_rows &lt;= 0 everything goes to filename, opened at the start with UTF-8. With
        /// ai_rows &gt; 0 a new file filename.0001, .0002 and so on is started every ai_rows rows.
        /// RowsAffected ends up as the total number of rows read.
        /// </summary>
        public virtual object DataReaderBuildInsertFile(IDataReader dr, string as_dbms, string as_tbname, string filename, string as_option, string as_dropcolumn, string RetType, int ai_rows, string as_includeND)
		{
			List<string> list = new List<string>();
			
			// An empty table name returns an empty list before any file is created.
			if(as_tbname == string.Empty)
				return list;

			
			string ls_td = string.Empty;
			string names = string.Empty;
			string ls_rtndata = string.Empty;
			string insert = string.Empty;
			string values = string.Empty;
			int li_rows=0;
			StringBuilder sql = new StringBuilder(2048);

			int li_filesnum = 0;
			StreamWriter objFileWriter=null;
			string tmpfile = filename;
			bool bl_exportok = false;
            string ls_token = string.Empty;
            string ls_compiler = string.Empty;

			// Wrapped in commas and lowercased for whole-name matching. Example: "a,B" becomes
			// ",a,b,".
			as_dropcolumn = ","+as_dropcolumn.ToLower()+",";
			bool bl_firstrow=false;

			// Single-file mode creates the file at once, so an empty result set still leaves an
			// empty file on disk.
			if(ai_rows<=0)
				objFileWriter = new StreamWriter(filename,false,Encoding.UTF8);
			
		   // For MySQL and MariaDB, rows in one file join into one multi-row insert with
		   // backtick-quoted column names. Other dialects write each row as its own "insert into
		   // ... values" block, separated by newlines and with no terminator.
		   switch (as_dbms.ToLower())
            {
                case "mariadb":
                case "mysql":
                    ls_token = ",\n";
                    ls_compiler = "`";
                    break;
                default:
                    ls_token = "\n";
                    break;
            }
			
			
			// Reset before reading, so it counts only this export.
			this.RowsAffected = 0;
			while(dr.Read())
			{
				bl_exportok = true;
				sql.Length=0;
				RowsAffected++;
				
				if(ai_rows>0)
				{
					// li_rows restarts at 0 for each file, so the first row and every ai_rows-th
					// row open a new file. Example: 2500 rows with ai_rows 1000 give .0001 (1000
					// rows), .0002 (1000) and .0003 (500).
					if(li_rows%ai_rows == 0)
					{
						if(objFileWriter != null)
							objFileWriter.Close();
						
						li_rows = 0;
						li_filesnum++;
						tmpfile = filename+"."+li_filesnum.ToString().PadLeft(4,'0');
						// Split files use the StreamWriter default encoding (UTF-8 without a byte
						// order mark), unlike the single file, which is opened with Encoding.UTF8.
						objFileWriter = new StreamWriter(tmpfile, false);
						list.Add(tmpfile);
					}
				}

                // The separator goes only between rows of the same file, because li_rows is reset
                // when a new file starts.
                if(li_rows>0)
                    sql.Append(ls_token);

				values=string.Empty;
				// Here bl_firstrow means "first column written in this row" and controls the
				// leading comma.
				bl_firstrow=true;
				for(int i=0;i<dr.FieldCount;i++)
				{
                    string ls_colType = dr.GetFieldType(i).ToString().ToLower();

                    switch(ls_colType)
                    {
                        case "system.datetime":
                        case "datetime":
                            ls_rtndata = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss.fff");
                            break;
                        case "system.date":
                        case "date":
                            ls_rtndata = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd");
                            break;
                        case "system.boolean":
                        case "boolean":
                            ls_rtndata = dr.IsDBNull(i)?"0":(dr.GetBoolean(i)?1:0).ToString();
                            break;
                        default:
                            ls_rtndata = dr.IsDBNull(i)?"null":dr[i].ToString().Replace("'","").Replace("\"","");
                            break;
                    }
                    
                    if (ls_rtndata == "True")
                        ls_rtndata = "1";
                    if (ls_rtndata == "False")
                        ls_rtndata = "0";
                        
                    if(ls_rtndata!="null")
                        ls_rtndata = DataGenerateSQL(ls_rtndata.Trim(), ls_colType);

                    // Backslashes are doubled before CR/LF are turned into \r and \n escapes. In
                    // the other order, the new escape backslashes would be doubled as well.
                    ls_rtndata = ls_rtndata.Replace(@"\",@"\\");
                    ls_rtndata = ls_rtndata.Replace("\r","\\r").Replace("\n","\\n");
                    // These calls remove a fixed set of private-use characters from every value.
                    ls_rtndata = ls_rtndata.Replace("\uE813","").Replace("\uF8DD","").Replace("\uF8DD","").Replace("\uF8F6","").Replace("\uF8DE","").Replace("\uF8E1","");
					ls_rtndata = ls_rtndata.Replace("\uF8ED","").Replace("\uF8ED","").Replace("\uF8ED","").Replace("\uF8ED","").Replace("\uF8E2","");
                    ls_rtndata = ls_rtndata.Replace("\uE53E","").Replace("\uE53E","");
                    ls_rtndata = ls_rtndata.Replace("\uE5C5","").Replace("\uE769","");
                    // Every question mark in the final literal is replaced by a space.
                    ls_rtndata = ls_rtndata.Replace("?",(' ').ToString());

					// Dropped and nd columns are tested only after conversion, so skipping them
					// changes nothing but the output.
					if(as_dropcolumn.IndexOf(","+dr.GetName(i).ToLower()+",")>=0)
						continue;


					// A column named nd, in any case, is left out unless as_includeND is YES.
					if(dr.GetName(i).ToLower()  == "nd" && as_includeND.ToUpper()!="YES")
						continue; 
					
					// The column list is built only while names is empty, that is during the first
					// row; later rows reuse it.
					if(names == string.Empty)
                        ls_td = ls_td + ((!bl_firstrow)?",":string.Empty)+ls_compiler+dr.GetName(i)+ls_compiler;
					
					values = values + ((!bl_firstrow)?",":string.Empty)+ls_rtndata;
					bl_firstrow = false;
				}
				
                // && binds tighter than ||. The header is written when none exists yet, at the
                // first row of each file, or, for dialects other than MySQL and MariaDB, before
                // every row.
                if(names == string.Empty || li_rows==0 || as_dbms.ToLower() != "mariadb" && as_dbms.ToLower() != "mysql")
			    {
                    names=ls_td;
					// An empty option falls back to insert.
					sql.Append(string.Format("{2} into {0}({1}) values\n",as_tbname,names,as_option==string.Empty?"insert":as_option));
				}
					
				sql.Append("(").Append(values).Append("  )");
				
				li_rows++;
				// Each row's fragment is written at once, so memory use does not grow with the
				// number of rows.
				objFileWriter.Write(sql.ToString());
			}
			
			if(objFileWriter!=null)
				objFileWriter.Close();

            // In single-file mode the path is reported only when at least one row was read.
            if (list.Count <= 0 && bl_exportok)
                list.Add(tmpfile);
			
			return list;
		}

        /// <summary>
        /// Converts every remaining row into a dictionary keyed by the lowercased column name.
        /// Database nulls become null, DateTime values become text with milliseconds, bool becomes
        /// 1 or 0, and other values are kept as they are. A null reader gives null, and the reader
        /// is not closed here.
        /// </summary>
        public object DataReaderToJson(IDataReader dr)
        {
            string ls_rtndata = string.Empty;
            List<JsonDictionary> list = new List<JsonDictionary>();
            if (dr == null) 
                return null;
            else
            {
                while (dr.Read())
                {
                    JsonDictionary rs = new JsonDictionary();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        // Nulls are tested first so that the type checks below only see real
                        // values.
                        if(dr[i] is DBNull || dr[i]==null)
                        {
                            rs[dr.GetName(i).ToLower()] = null;
                        }
                        else if(dr[i] is DateTime)
                        {
                            rs[dr.GetName(i).ToLower()] = dr.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss.fff");
                        }
                        else if(dr[i] is bool)
                        {
                            // Booleans become 1 or 0, matching what the SQL builders emit.
                            rs[dr.GetName(i).ToLower()] = ((bool)dr[i])?1:0;
                        }
                        else
                        {
                            // Other values keep their provider type, so numbers stay numbers in
                            // the dictionary.
                            rs[dr.GetName(i).ToLower()] = dr[i];
                        }
                    }
                    list.Add(rs);
                }
                return list;
            }
            
        }

        public string DataReaderToReplaceSQL(IDataReader dr,string tbname)
        {
            return BuildMariaDBInsertStatement(dr, tbname, "");
        }

        public string DataReaderToTableCreateSQL(IDataReader dr, string as_tbname)
        {
            return DataReaderToTableCreateSQL(dr,as_tbname,string.Empty);
        }

        /// <summary>
        /// Builds a CREATE TABLE from the reader's schema only; no row is read. With no key given,
        /// the first column becomes the primary key. Otherwise only the column whose name equals
        /// as_keys, ignoring case, gets it, so a comma list of keys matches nothing. Column types
        /// come from GenerateColumnTypeSQL.
        /// </summary>
        public string DataReaderToTableCreateSQL(IDataReader dr, string as_tbname, string as_keys)
        {
            string as_colname=string.Empty;
            string ls_coltype=string.Empty;
            string as_sql=string.Empty;
            string as_primarykey = string.Empty;
            for (int i = 0; i < dr.FieldCount; i++)
            {
                as_primarykey = string.Empty;
                as_colname = dr.GetName(i);
                ls_coltype = dr.GetFieldType(i).ToString();

                // An empty key list makes column 0 the key.
                if(as_keys == string.Empty && i == 0)
                {
                    as_primarykey = " primary key ";
                }
                else{
                    if(as_keys.ToLower() == as_colname.ToLower())
                        as_primarykey = " primary key ";
                }

                // Each line is "name type key" plus a comma, except after the last column.
                as_sql += string.Format("{0} {1} {2}{3}\r\n",as_colname,GenerateColumnTypeSQL(ls_coltype),as_primarykey,(i==dr.FieldCount-1)?string.Empty:",");
            }
            
            // The table name is uppercased; column names keep the reader's case.
            as_sql = "create table "+as_tbname.ToUpper()+"(\r\n"+as_sql+");";
            
            // Key columns come out as "int null  primary key". The first Replace closes the double
            // space, the second turns it into "primary key not null". Example: "id int null
            // primary key ," becomes "id int primary key not null ,".
            as_sql = as_sql.Replace("null  primary key","null primary key").Replace("null primary key","primary key not null");

            return as_sql;
        }

        public string DataReaderConvertToText(IDataReader dr)
        {
            // Same as ConvertToText with no header.
            return ConvertToText(dr, "");
        }

        public string DataReaderToText(IDataReader dr)
        {
            // Same as ConvertToText with no header.
            return ConvertToText(dr,"");
        }

        /// <summary>
        /// 从游标中获取更新Update SQL脚本
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public string DataReaderToUpdateSQL(IDataReader dr,string tbname, string keycolumn)
        {
            // Builds one UPDATE per row. Columns named in keycolumn go into the where clause, all
            // others into the set list. If any row has no non-key column or no key column, the
            // whole method returns an empty string, and earlier rows are discarded too. Values are
            // passed to DataGenerateSQL without the quote stripping the insert builders do.
            string set_values = string.Empty;
            string where = string.Empty;
            string temp = string.Empty;
            StringBuilder sql = new StringBuilder(20480000);

            // An empty table name returns before any row is read.
            if (tbname == string.Empty)
                return string.Empty;
            else
            {
                // Keys are wrapped in commas for whole-name search. Only the column name is
                // lowercased for the comparison, so keys must be given in lower case.
                keycolumn = "," + keycolumn.Trim()+",";
                while (dr.Read())
                {
                    set_values = string.Empty;
                    where = string.Empty;
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        string ls_colType = dr.GetFieldType(i).ToString();
                        if (dr.IsDBNull(i))
                            temp = "null";
                        else
                            temp = dr[i].ToString();
                        // Non-key columns become "name = value,"; the trailing comma is cut when
                        // the statement is built.
                        if (keycolumn.IndexOf(","+dr.GetName(i).ToLower().Trim()+",")<0)
                            set_values += dr.GetName(i)+" = "+(temp=="null"?"null":DataGenerateSQL(temp, ls_colType))+",";
                        else
                            where +=" and "+dr.GetName(i)+(dr.IsDBNull(i)?" is ":" = ")+(dr.IsDBNull(i)?"null":DataGenerateSQL(temp, ls_colType));
                    }

                    // This return ends the whole script, not just the current row.
                    if(set_values == string.Empty || where == string.Empty)
                        return string.Empty;

                    // Substring drops the last comma of the set list.
                    sql.Append("update ").Append(tbname)
                       .Append(" set ")
                       .Append(set_values.Substring(0, set_values.Length - 1))
                       .Append(" where 1=1 ").Append(where).Append(";\r\n");
                }
                return sql.ToString();
            }
        }

        /// <summary>
        /// 判断数据库对象是否存在
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public virtual bool DBObjectExists(string name)
        {
            // The % type pattern accepts an object of any type.
            return ExistsObject(name,"%");
        }

        /// <summary>
        /// 执行脚本多个脚本
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public virtual int Execute(string format,params object[] args)
        {
            // Formats the text when arguments are given, splits it into batches and runs each
            // batch as its own command on the current Transaction. It returns the affected-row
            // count of the last batch run, or 0 when every batch is blank. With arguments, any
            // literal braces in the SQL must be doubled for string.Format.
            int i=0;
            string sql = string.Empty;
            // Without arguments the text is used as it is, so braces in it do not need escaping.
            if(args==null || args.Length==0)
                sql = format;
            else
                sql = string.Format(format,args);

            // The added line break lets a final "go" line at the very end match the "\r\ngo\r\n"
            // separator.
            sql += "\r\n";
            string[] array = new string[]{"\r\ngo\r\n"};

            // MySQL and MariaDB scripts are split on $$, the usual delimiter around procedure
            // bodies; other dialects split on a go line.
            switch(DBMS.ToUpper())
            {
                case "MARIADB":
                case "MYSQL":
                    array = new string[]{"$$"};
                    break;
            }

            // Uppercase GO lines are normalised before splitting. Example for MySQL: "select
            // 1;$$select 2;" runs as two commands.
            string[] cmds =  sql.Replace("\r\nGO\r\n", "\r\ngo\r\n").Split(array,  StringSplitOptions.None);

            for(int j=0; j<cmds.Length; j++)
            {
                // The word delimiter is removed wherever it appears, so a "delimiter $$" line does
                // not reach the server.
                cmds[j] = cmds[j].Replace("delimiter","");
                if(cmds[j].Trim()==string.Empty)
                    continue;

                // Each batch gets its own command, disposed after use; the near-unlimited timeout
                // lets long scripts finish.
                using (DbCommand  cmd = this.BaseConnection.CreateCommand())
                {
                    cmd.Transaction=this.Transaction;
                    cmd.CommandType=CommandType.Text;
                    cmd.CommandText=cmds[j];
                    cmd.CommandTimeout=999999;
                    i = cmd.ExecuteNonQuery();
                }
            }
            
            // Counts from earlier batches are not added up.
            return i;
		}

        public int ExecuteProc(string ls_sql)
        {
            // Uses the connection's current database.
            return ExecuteProc(ls_sql, Database,"");
        }

        public int ExecuteProc(string ls_sql, string as_database)
        {
            // No window name.
            return ExecuteProc(ls_sql,as_database,"");
        }

        public int ExecuteProc(string ls_sql, string as_database, string as_window)
        {
            int i=1;
            string ls_procname = string.Empty;
            string ls_procmeter = string.Empty;
            bool bl = false;
            int li_rows = 0;
            // Leading spaces are ignored and the keyword may be in any case.
            if(!ls_sql.Trim().ToLower().StartsWith("execute"))
                throw new WarningException("错误的存储过程调用格式！");

            // The DBMS property decides the call form; a null DBMS throws here.
            switch(DBMS.ToUpper())
            {
                case "SYC":
                case "ASE":
                case "ASA":
                case "SYBASE":
                    li_rows=Execute(ls_sql);
                    return li_rows;

                case "MYSQL":
                case "MARIADB":
                        // Every occurrence of execute is removed, in any case, and the text up to
                        // the first space is taken as the procedure name. Example: "execute up_x
                        // 'a',1;" gives name up_x and arguments "'a',1;".
                        ls_sql = Regex.Replace(ls_sql,"execute","",RegexOptions.IgnoreCase).Trim();
                        i = ls_sql.IndexOf(" ");

                        if (i >= 0)
                        {
                            ls_procname = ls_sql.Substring(0, i);
                            ls_procmeter = ls_sql.Substring(i + 1).Trim();
                        }
                        else
                            ls_procname = ls_sql;

                        // A trailing semicolon is dropped before the arguments are wrapped in
                        // parentheses.
                        if(ls_procmeter.EndsWith(";"))
                            ls_procmeter = ls_procmeter.Substring(0,ls_procmeter.Length-1);
                        if(ls_procmeter!=string.Empty)
                            ls_procmeter = "("+ls_procmeter+")";

                        // Example result: "call up_x('a',1)". Without arguments it is "call up_x".
                        ls_sql = 
                            "call "+ls_procname+ls_procmeter;
                        li_rows=Execute(ls_sql);
                        return li_rows;
                default:
                    // For other dialects the procedure name and the argument text are split the
                    // same way, but the arguments are not trimmed.
                    ls_sql = Regex.Replace(ls_sql,"execute","",RegexOptions.IgnoreCase).Trim();
                    i = ls_sql.IndexOf(" ");
                    if (i < 0)
                        ls_procname = ls_sql;
                    else
                    {
                        ls_procname = ls_sql.Substring(0, i);
                        ls_procmeter = ls_sql.Substring(i + 1);
                    }
                    break;
            }

            #region 执行DB2等数据库

            string ls_sqltype = string.Empty;
            // The procedure must exist in sysobjects, otherwise WarningException names it.
            ls_sql = string.Format("select 1 from sysobjects where name='{0}'", ls_procname);
            bl = this.Exists(ls_sql);
            if(!bl)
                throw new WarningException("存储过程"+ls_procname+"不存在！");

            string[] prms = null;

            // Quotes are removed and the list is split on commas, so an argument cannot contain a
            // comma. Example: "'a', 2" gives "a" and " 2".
            if(ls_procmeter.ToLower() != string.Empty)
                prms = ls_procmeter.Replace("'", "").Split(',');
            
            // The return value is the procedure's @result, not a row count.
            li_rows=ExecuteProcedure(ls_procname, prms);
            return li_rows;
            #endregion
        }

        /// <summary>
        /// Runs a procedure by dialect. Sybase-family text has dbo. removed and runs as it is.
        /// MySQL and MariaDB text is turned into "call name(args)" as in the string overload. Other
        /// dialects build the argument array from the text and rq with CreateProcedureParameters
        /// and pass it to ExecuteProcedure.
        /// </summary>
        public int ExecuteProc(string proc,JsonDictionary rq)
        {
            List<JsonDictionary> list = new List<JsonDictionary>();
            object[] prms = null;
            string ls_sqltype = string.Empty;
            int li_rows = 0;

            int i = 0;
            string sql = string.Empty;
            switch(DBMS.ToUpper())
            {
                case "SYC":
                case "ASE":
                case "ASA":
                case "SYBASE":
                    // Only the dbo. owner prefix is removed; the rest of the text is sent
                    // unchanged.
                    li_rows = Execute(proc.Replace("dbo.",""));
                    break;

                case "MYSQL":
                case "MARIADB":
                    sql = proc;
                    // dbo. is removed as well as every execute keyword, so "execute dbo.up_x 1"
                    // becomes "call up_x(1)".
                    sql = Regex.Replace(sql,"execute","",RegexOptions.IgnoreCase).Trim().Replace("dbo.","");
                    i = sql.IndexOf(" ");

                        string ls_procname = string.Empty;
                        string ls_procmeter = string.Empty;

                        if (i >= 0)
                        {
                            ls_procname = sql.Substring(0, i);
                            ls_procmeter = sql.Substring(i + 1).Trim();
                        }
                        else
                            ls_procname = sql;

                        if(ls_procmeter.EndsWith(";"))
                            ls_procmeter = ls_procmeter.Substring(0,ls_procmeter.Length-1);
                        if(ls_procmeter!=string.Empty)
                            ls_procmeter = "("+ls_procmeter+")";

                        sql = 
                            "call "+ls_procname+ls_procmeter;
                        li_rows=Execute(sql);
                    break;

                default:
                    // The argument values come from the text's positional list first and from rq
                    // by parameter name after that.
                    prms = CreateProcedureParameters(proc, rq);
                    li_rows = ExecuteProcedure(proc, prms);
                    break;
            }
            
            return li_rows;
        }

        /// <summary>
        /// 执行脚本多个脚本
        /// </summary>
        /// <param name="format"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public virtual int ExecuteSQL(string format,params object[] args)
        {
            // Splits and runs batches exactly as Execute does and returns the last batch's
            // affected-row count.
            int i=0;
            string sql = string.Empty;
            if(args==null || args.Length==0)
                sql = format;
            else
                sql = string.Format(format,args);

            sql += "\r\n";
            string[] array = new string[]{"\r\ngo\r\n"};

            switch(DBMS.ToUpper())
            {
                case "MARIADB":
                case "MYSQL":
                    array = new string[]{"$$"};
                    break;
            }

            // Uppercase GO lines are normalised before the split, as in Execute.
            string[] cmds =  sql.Replace("\r\nGO\r\n", "\r\ngo\r\n").Split(array,  StringSplitOptions.None);

            for(int j=0; j<cmds.Length; j++)
            {
                cmds[j] = cmds[j].Replace("delimiter","");
                if(cmds[j].Trim()==string.Empty)
                    continue;

                using (DbCommand  cmd = this.BaseConnection.CreateCommand())
                {
                    cmd.Transaction=this.Transaction;
                    cmd.CommandType=CommandType.Text;
                    cmd.CommandText=cmds[j];
                    cmd.CommandTimeout=999999;
                    i = cmd.ExecuteNonQuery();
                }
            }

            return i;
		}

        /// <summary>
        /// Runs a script file one line at a time inside a single transaction, so each non-empty
        /// line must be a complete statement. Returns false only when the file does not exist. An
        /// execution failure is logged and rolled back, and the return value stays true.
        /// </summary>
        public virtual bool ExecuteSQLFile(string SQLFile)
        {
            bool rt = true;
            if (!File.Exists(SQLFile))
                return false;
            
            string sql;
            // BeginTransaction needs the connection to be open already.
            DbTransaction tran = this.BaseConnection.BeginTransaction();
            DbCommand cmd = this.BaseConnection.CreateCommand();
            cmd.Transaction = tran;
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout=999999;

            using (StreamReader reader = new StreamReader(SQLFile))
            {
                try
                {
                    // Blank lines are skipped; a line with only spaces is still sent as a command.
                    while ((sql = reader.ReadLine()) != null)
                    {
                        if (sql.Length == 0)
                        {
                            continue;
                        }
                        cmd.CommandText  =  sql;
                        cmd.ExecuteNonQuery();
                    }
                    // The commit happens only after every line has run, so a failure on any line
                    // leaves none of them applied.
                    tran.Commit();
                }
                catch (Exception ex)
                {
                   // The failure is written to both logs and the transaction is rolled back; the
                   // exception is not passed on.
                   LogWriter.write(ex.Message);
                   tran.Rollback();
                    ErrorLog.save_exception(ex);
                }
            }

            return rt;
        }

        public bool ExecuteSQLTransaction(string as_sql)
        {
            // No database name, so the statement runs against the current database.
            return ExecuteSQLTransaction(as_sql, "");
        }

        public bool ExecuteSQLTransaction(string as_sql, string as_database)
        {
            // The database argument is passed on as an empty string along with an empty window
            // name.
            return ExecuteSQLTransaction(as_sql, "", "");
        }

        public bool ExecuteSQLTransaction(string as_sql, string as_database, string as_window)
        {
            int Row = -1;
            bool ok = true;

            // exec returns -1 on failure, so a statement that affects 0 rows still counts as
            // success.
            Row = exec(as_sql);
            ok = Row >= 0;

            return ok;
        }

        /// <summary>
        /// 以事务方式执行SQL，返回受影响行数；失败时已回滚，异常存于ex，返回-1
        /// </summary>
        protected int exec(string sql)
        {
            // Clears the last error before running, so after a success ex and LastException are
            // null again.
            try
            {
                ex = null;
                return ExecuteTransaction(sql);
            }
            catch (Exception err)
            {
                // The exception is kept in ex and its message in ErrorMessage instead of being
                // thrown; ExecuteTransaction has already rolled back.
                ex = err;
                ErrorMessage = err.Message;
                return -1;
            }
        }

        /// <summary>
        /// 执行SQL命令,并返回受影响行数
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public int ExecuteTransaction(string sql)
        {
            // Runs one command text in its own transaction and returns its affected-row count. On
            // any error it rolls back, writes the exception and then the SQL with both stack
            // traces to the error log, and rethrows the original exception.
            int i = 0;
            string ls_result = string.Empty;
            // The transaction is disposed at the end of the block whether the command succeeds or
            // not.
            using (DbTransaction tran = this.BaseConnection.BeginTransaction())
            {
                try
                {
                    DbCommand cmd = this.BaseConnection.CreateCommand();
                    cmd.Transaction  =  tran;
                    cmd.CommandType  =  CommandType.Text;
                    cmd.CommandText  =  sql;
                    cmd.CommandTimeout=999999;
                    // The command text may hold several statements if the provider accepts them;
                    // all run inside this one transaction.
                    i = cmd.ExecuteNonQuery();
                    tran.Commit();
                    cmd.Dispose();
                }
                catch (Exception ex)
                {
                    // The rollback comes before logging so that the connection is free again even
                    // if logging fails.
                    tran.Rollback();
                    ErrorLog.save_exception(ex);
                    
                    try
                    {
                        ErrorLog.save_exception(sql+"\r\n\r\n\r\n\r\n"+ex.Message+"\r\n\r\n"+ex.StackTrace+"\r\n\r\n"+	ex.GetBaseException().Message	+"\r\n\r\n"+	ex.GetBaseException().StackTrace
                       );
                    }catch
                    {}

                    // throw without an argument keeps the original stack trace for the caller.
                    throw;
                }
            }

            return i;
        }
		
		public string ExecuteZipPackage(string zipfile, ref string temppath, string password="", string as_option = "%", string as_path = "", string as_appname = "")
        {
            string rt = string.Empty;
            StringBuilder lsb_mesg = new StringBuilder();

            // Returns an empty string without opening the archive; temppath is left as passed.
            return string.Empty;
        }

        /// <summary>
        /// When the text has a "{" after its first character, it is formatted with args first; the
        /// formatted text and the same args then go to exists.
        /// </summary>
        public bool Exists(string sql, params object[] args)
		{
			string format = string.Empty;
			// A "{" at position 0 is not treated as a format placeholder.
			if(sql.IndexOf("{")>0)
			{
				format = string.Format(sql, args);
				return exists(format, args);
			}
			else
			{
				return exists(sql,args);
			}
		}

        public virtual bool ExistsObject(string name,string type)
        {
            // Looks in the connection's current database.
            return ExistsObject(name, type, Database);
        }

        /// <summary>
        /// Builds a dialect-specific lookup for one object name and reports true when the single
        /// value it returns equals the name, ignoring case. SQLite reads sqlite_master with a LIKE
        /// on type. MySQL and MariaDB read information_schema. Other dialects read db..sysobjects.
        /// </summary>
        public virtual bool ExistsObject(string name,string type, string dbname)
        {
            string sql = string.Empty;
            string table = "information_schema.TABLES";
            string objname="table_name";
            string owner=string.Empty;
            string item = string.Empty;
            string column = string.Empty;

            // Name, type and database name are trimmed, so surrounding spaces do not affect the
            // match.
            name = name.Trim();
            type = type.Trim();
            dbname = dbname.Trim();

            switch(DBMS.ToUpper())
            {
                case "MARIADB":
                case "MYSQL":
                    break;
                case "SQLITE":
                    // type is used with LIKE, so "table" finds tables and "%" finds objects of any
                    // type; the name is compared in upper case.
                    sql = string.Format("select name from sqlite_master where type like '{0}' and upper(name) = '{1}'",type,name.ToUpper());
                    break;
                default:
                    // {2} is the database; an empty dbname falls back to the connection's
                    // Database.
                    sql = "SELECT name FROM {2}..sysobjects WHERE NAME='{0}' AND TYPE like '{1}'";
                    column = dbname == string.Empty?Database:dbname;
                    sql = string.Format(sql, name, type, column);
                    break;
            }

            if(DBMS.ToUpper()=="MARIADB" || DBMS.ToUpper()=="MYSQL")
            {
                // A name of sysobjects is looked up among views.
                if(name.ToLower()=="sysobjects")
                    type="V";

                // The type code picks the catalog table: P looks in ROUTINES, V in views, U or
                // TABLE in TABLES limited to base tables. "%" reads a table named sysobjects in
                // the current database, using its name and dbname columns.
                switch(type.ToUpper())
                {
                    case "P":
                        table = "information_schema.ROUTINES";
                        objname="routine_name";
                        owner="routine_schema";
                        break;
                    case "V":
                        table = "information_schema.views";
                        objname="table_name";
                        owner="table_schema";
                        break;
                    case "U":
                    case "TABLE":
                        table = "information_schema.TABLES";
                        objname="table_name";
                        owner="table_schema";
                        item = " and table_type='BASE TABLE'";
                        break;
                    case "%":
                        table = "";
                        objname="name";
                        owner="dbname";
                        break;
                }

                // The chosen table gets the alias sysobjects. Example for type P, name up_x and
                // database shop: "select routine_name from information_schema.ROUTINES sysobjects
                // where routine_name = 'up_x' and routine_schema like 'shop' ".
                sql=string.Format("select {1} from {0} sysobjects where {1} = '{2}' and {3} like '{4}' {5}",table,objname,name,owner,dbname,item);
            }

            // GetString turns a missing row into an empty string, which then fails the comparison
            // for any non-empty name.
            item = GetString(sql);

            bool bl = false;
            bl = item.ToLower()==name.ToLower();
            return bl;
        }

        public virtual bool ExistsTable(string name)
        {
            // Checks the connection's current database.
            return ExistsTable(name,Database);
        }

        public virtual bool ExistsTable(string name, string dbname)
        {
            // The type code is "table" for SQLite and "U" for the others, matching what
            // ExistsObject expects.
            return ExistsObject(name,GetTableTypeString(),dbname);
        }

        /// <summary>
        /// Maps a .NET type name to a column definition for DataReaderToTableCreateSQL. Integer and
        /// boolean names become int, decimal and numeric become numeric(12,4), date names become
        /// datetime. Everything else becomes varchar(50). Every result allows null.
        /// </summary>
        public string GenerateColumnTypeSQL(string as_colType)
        {
            string rt=string.Empty;
            // The match is on the exact lowercased name, so system.int64 and system.double, which
            // are not listed, become varchar(50).
            switch(as_colType.ToLower())
            {
                case "system.int32":
                case "int32":
				case "int":
				case "int64":
				case "system.boolean":
                case "boolean":
				case "bool":
                    rt = "int null";
                    break;
                
                 case "system.decimal":
                 case "decimal":
				 case "system.numeric":
                 case "numeric":
                    rt = "numeric(12,4) null";
                    break;
                
                 case "system.date":
                 case "date":
                 case "system.datetime":
                 case "datetime":
                    rt = "datetime null";
                    break;
                
                // Strings and any unlisted type are limited to 50 characters.
                default:
                    rt = "varchar(50) null";
                    break;
            }
            
            return rt;
        }

        /// <summary>
        /// Uses the connection's ConnectionType.
        /// </summary>
        public virtual string GenerateConnectionString()
        {
            return GenerateConnectionString(ConnectionType);
        }

        public virtual string GenerateConnectionString(string ConnType)
        {
            string rt=string.Empty;
            // For SQLite, DBParm is overwritten with DBFile as a side effect, before any branch is
            // chosen.
            if(DBMS.ToUpper() == "SQLITE")
                DBParm = DBFile;

            // A null ConnType goes through ?. to the default branch.
            switch(ConnType?.ToUpper())
            {
                case "OLEDB":
                    rt = base_function.GenarateOleDbConnectionString(OleDBDriver
                            ,DBMS
                            ,Server
                            ,Database
                            ,Logid
                            ,LogPass
                            ,DBParm
                            ,ServerIP
                            ,Port
                        );
                    break;
                case "ODBC":
                    rt = base_function.GenarateConnectionString(OdbcDriver
                            ,DBMS
                            ,Server
                            ,Database
                            ,Logid
                            ,LogPass
                            ,DBParm
                            ,ServerIP
                            ,Port
                        );
                    break;
                default:
                    // Types other than OLEDB and ODBC return the ConnectionString already set,
                    // without building a new one.
                    rt = ConnectionString;
                    break;
            }
            return rt;
        }

        public virtual string GenerateIdentityString(string tbname)
        {
            return GenerateIdentityString(DBMS,tbname);
        }

        /// <summary>
        /// Returns the query that reads the last generated identity value in the given dialect.
        /// </summary>
        public virtual string GenerateIdentityString(string dbtype,string tbname)
        {
            string rt = string.Empty;
            switch(dbtype.ToUpper())
            {
                case "SQLITE":
                    rt = "select last_insert_rowid();";
                    break;
                case "MYSQL":
                case "MARIADB":
				    rt = "select LAST_INSERT_ID(); ";
                    break;
                case "MSS":
                case "MSSQL":
                case "SQLSERVER":
                // Any dialect not named above, including the SQL Server names, gets the @@IDENTITY
                // query.
                default:
                    rt = "select  @@IDENTITY;";
                    break;
            }
            return rt;
        }

        /// <summary>
        /// For each request dictionary in js, runs up_get_alertnum with the window name and op_code
        /// and stores the numeric result under num, or 0 when the result is not a number. The
        /// dictionaries are changed in place and the same js object is returned. js must be an
        /// object[] or List&lt;object&gt;; any other value leaves prms null and the loop throws.
        /// </summary>
        public object GetAlertNum(string op_code, object js)
        {
            string sql = string.Empty;
            string proc = string.Empty;
            string window = string.Empty;
            string rs = string.Empty;

            object[] prms = null;
            // A List<object> is copied to an array; the dictionaries inside are still the same
            // objects, so the num values show up in the caller's list.
            if(js is object[])
            {
                prms = js as object[];
            }
            else if(js is List<object>)
            {
                prms = (js as List<object>).ToArray();
            }
            
            // Items that are not JsonDictionary are skipped.
            foreach(object item in prms)
            {
                JsonDictionary rq = item as JsonDictionary;
                if(rq == null)
                    continue;
                    
                // The application field is used when window is empty.
                window = rq.GetString("window");
                if(window==string.Empty)
                    window = rq.GetString("application");

                // Single quotes in both values are doubled, so they stay inside their string
                // literals.
                proc = string.Format("execute up_get_alertnum '{0}','{1}'",window.Replace("'","''"),(op_code ?? string.Empty).Replace("'","''"));

                // The procedure's text result has its line breaks removed before the numeric test.
                rs = GetProcResult(proc);
                rs = rs.Replace("\r\n","").Replace("\n","");

                // Example: a result of "5\n" becomes "5", and num is set to 5.
                if(ApiHelper.IsNumber(rs))
                    rq["num"]=int.Parse(rs);
                else
                    rq["num"]=0;
            }
            return js;
        }

        /// <summary>
        /// Reads one scalar. Null or DBNull gives 1900-01-01; any other non-DateTime value throws
        /// InvalidCastException at the cast.
        /// </summary>
        public DateTime GetDateTime(string sql)
        {
            object obj = GetObject(sql);
            if (obj == null || obj is DBNull)
                return new DateTime(1900, 1, 1);
            return (DateTime)obj;

        }

        /// <summary>
        /// 获取文件
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="localfilename"></param>
        /// <returns></returns>
		public bool GetFile(string filename,string localfilename)
		{
			// The file is looked for in the TEMP folder under the application path.
			return GetFile(NoName.ApplicationPath+"\\TEMP",filename,localfilename);
		}

        public bool GetFile(string filetype, string filename, string localfilename, Action<Tero.TeroResponse.ProgressStage, long> progress = null)
        {
            // The file is moved, not copied, so the source disappears. File.Move throws if the
            // source is missing or the destination already exists. The progress callback is never
            // called.
            File.Move(Path.Combine(filetype,filename),localfilename);
            return true;
        }

        /// <summary>
        /// Reads a MySQL/MariaDB procedure's parameter names in declared order from
        /// information_schema. When length is 0 or more, a different parameter count throws.
        /// Passing -1 turns the check off.
        /// </summary>
        protected virtual string[] GetMariaDBProcedureParameterNames(string procname,int length)
        {
            List<string> list = new List<string>();
            // The procedure is looked up in the connection's current database.
            string as_sql = string.Format("SELECT PARAMETER_NAME FROM information_schema.parameters WHERE ROUTINE_TYPE='PROCEDURE' AND SPECIFIC_NAME='{0}' AND SPECIFIC_SCHEMA='{1}' ORDER BY ordinal_position",procname,Database);

            IDataReader dr = GetReader(as_sql);
            int li=0;
            while(dr.Read())
            {
                list.Add(dr.GetString(0));
                li++;
            }
            dr.Close();
            string[] rt = list.ToArray();
            // The reader is closed before the count is checked.
            if(li!= length   && length >= 0)
                throw new Exception("存储过程参数数量不一致");

            return rt;
        }

        public virtual string GetMariaDBTableIndexes(string as_tbname)
        {
            // Uses the current database.
            return GetMariaDBTableIndexes(Database, as_tbname);
        }

        public virtual string GetMariaDBTableIndexes(string as_database, string as_tbname)
        {
            // "%" is a LIKE pattern that matches every index name.
            return GetMariaDBTableIndexes(as_database, as_tbname,"%");
        }

        /// <summary>
        /// Rebuilds "create index" statements for one table from the InnoDB system tables in
        /// information_schema and returns them joined with no separator. Each statement ends with
        /// ");". Index type 3 is excluded by the query.
        /// </summary>
        public virtual string GetMariaDBTableIndexes(string as_database, string as_tbname, string as_index)
        {
            string sql = string.Empty;
            IDataReader dr = null;
			IDataReader dr2 = null;
            string index = string.Empty;
            string create_index = string.Empty;
			
            int as_pos = 0;

            string as_table = string.Empty;
			
            StringBuilder sb = new StringBuilder();

			// InnoDB stores table names as "database/table", so the name is matched against a
			// concat and split on "/" to get the plain table name back.
			sql = string.Format(@"select 
	substring(INNODB_SYS_TABLES.name,1,LOCATE('/',INNODB_SYS_TABLES.name) - 1) as dbname,
	INNODB_SYS_INDEXES.table_id as table_id,
	INNODB_SYS_TABLES.name as table_name,
	substring(INNODB_SYS_TABLES.name,LOCATE('/',INNODB_SYS_TABLES.name) + 1,20) as tbname,
	INNODB_SYS_INDEXES.index_id as index_id,
	INNODB_SYS_INDEXES.name as index_name,
	INNODB_SYS_INDEXES.type as index_type
from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES
where INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id
	and INNODB_SYS_TABLES.name like '%/%'
	and INNODB_SYS_TABLES.name = concat('{0}','/','{1}')
	and INNODB_SYS_INDEXES.name like '{2}'
	and INNODB_SYS_INDEXES.type <> 3;",as_database,as_tbname,as_index);
            // The outer reader stays open while one inner reader per index is opened, so the
            // provider must allow that.
            dr = GetTableReader(sql);
            while(dr.Read())
            {
                as_table = dr.IsDBNull(3)?string.Empty:dr.GetString(3);
                // Ordinal 4 is index_id, which the fields query below needs.
                as_pos = dr.IsDBNull(4)?0:int.Parse(dr[4].ToString());
                index= dr.IsDBNull(5)?string.Empty:dr.GetString(5);

                // Example: index ix_code on goods with fields corpid and code gives "create index
                // ix_code on goods(corpid,code);".
                create_index = "create index "+index + " on "+ as_table + "(";

                sql = string.Format("select name from information_schema.INNODB_SYS_FIELDS INNODB_SYS_FIELDS where index_id={0} order by pos asc",as_pos.ToString());
                // The inner query reads the index's fields in key position order.
                dr2 = GetReader(sql);
                while(dr2.Read())
                {
                    create_index = create_index+ dr2.GetString(0)+",";
                }
                dr2.Close();
                create_index +=");";
                // Removes the comma left after the last field: "t(a,b,);" becomes "t(a,b);".
                create_index = create_index.Replace(",);",");");
                sb.Append(create_index);
            }

            dr.Close();
			
			return sb.ToString();
        }

        public virtual  string GetMariaDBTableSyntax(string name)
		{
			// Uses the current database.
			return GetMariaDBTableSyntax(Database,name);
		}

        /// <summary>
        /// Rebuilds a CREATE TABLE for a MySQL/MariaDB table from information_schema.columns and
        /// adds its index statements. A table that does not exist gives an empty string.
        /// </summary>
        public virtual string GetMariaDBTableSyntax(string as_database, string name)
        {
            string sql = string.Empty;
            string sql_final = string.Empty;
			IDataReader dr = null;

            string as_column=string.Empty;
            string as_type=string.Empty;
            int as_length=0;
            int as_precision=0;
            int as_scale=0;
            string as_allow_null="YES";
            string as_column_key=string.Empty;
            string as_extra=string.Empty;
            string as_default = string.Empty;
            if(!ExistsTable(name,as_database))
                return string.Empty;

            // Several columns appear twice under different aliases; the reads below use fixed
            // ordinals into this select list.
            sql = string.Format(
@"select
				table_schema as dbname,
				table_name as id,
				table_name as tbname,
				table_name,
				column_name as name,
				ORDINAL_POSITION as colid,
				ORDINAL_POSITION,
				column_default,
				is_nullable as allow_null,
				is_nullable,
				data_type as coltype,
				data_type,
				character_maximum_length as length,
				character_maximum_length,
				numeric_precision as prec,
				numeric_precision,
				numeric_scale as scale,
				datetime_precision,
				column_key,
				extra,
				column_default
			from information_schema.columns
			where table_schema='{0}' and table_name='{1}' order by ORDINAL_POSITION",as_database, name);
			
            // Ordinals used below: 4 column name, 8 nullable, 10 data type, 12 character length,
            // 14 precision, 16 scale, 18 column_key, 19 extra, 20 column_default.
            dr = GetReader(sql);
            while(dr.Read())
            {
                as_column = dr.IsDBNull(4)?string.Empty:dr.GetString(4);
                if(as_column == string.Empty)
                    continue;
                as_type = dr.IsDBNull(10)?string.Empty:dr.GetString(10);
                as_allow_null = dr.IsDBNull(8)?string.Empty:dr.GetString(8);
                // Missing numbers become 0. They are printed only for the char and numeric types
                // below.
                as_length = dr.IsDBNull(12)?0:int.Parse(dr[12].ToString());
                as_precision= dr.IsDBNull(14)?0:int.Parse(dr[14].ToString());
                as_scale = dr.IsDBNull(16)?0:int.Parse(dr[16].ToString());
                as_column_key= dr.IsDBNull(18)?string.Empty:dr.GetString(18);
                as_extra = dr.IsDBNull(19)?string.Empty:dr.GetString(19);
                as_default = dr.IsDBNull(20)?string.Empty:dr.GetString(20);
                // Each column line starts as "name type".
                sql_final = sql_final+as_column+" "+as_type;
                // Length is added for char and varchar; precision and scale for decimal, numeric
                // and double. Example: varchar with length 20 gives "varchar(20)".
                switch(as_type.ToLower())
                {
                    case "varchar":
                    case "char":
                        sql_final = sql_final+"("+as_length.ToString()+")";
                        break;
                    case "decimal":
                    case "numeric":
                    case "double":
                        sql_final = sql_final+"("+as_precision.ToString()+","+as_scale.ToString()+")";
                        break;
                }
                // Anything other than NO, including an empty value, is written as NULL.
                if(as_allow_null.ToUpper()=="NO")
                    sql_final+=" NOT NULL ";
                else
                    sql_final+=" NULL ";

                if(as_column_key.ToUpper()=="PRI")
                     sql_final+=" primary key ";

                // The default text is appended right after the key marker, without a DEFAULT
                // keyword. Example: "code varchar(20) NOT NULL  primary key ,".
                sql_final = sql_final+as_default+",";
            }
			dr.Close();
			
			// The column list is wrapped as "create table name(...);", using the name as passed.
			sql_final = "create table "+name+"(\r\n"+sql_final+");";
			// Removes the comma after the last column.
			sql_final = sql_final.Replace(",);",");");

            // Index statements follow the create table with no separator other than the ");" that
            // ends each one.
            sql_final += GetMariaDBTableIndexes(as_database, name);

			return sql_final;
		}

        /// <summary>
        /// MySQL and MariaDB read names from information_schema; other dialects use the base class
        /// lookup.
        /// </summary>
        protected override string[] GetProcedureParameterNames(string procname, int length)
        {
            string[] rt = new string[1];
            switch(DBMS.ToUpper())
            {
                case "MARIADB":
                case "MYSQL":
                    return GetMariaDBProcedureParameterNames(procname,length);
            }
            
            return base.GetProcedureParameterNames(procname, length);
        }

        /// <summary>
        /// Returns the MySQL/MariaDB parameter rows of a procedure as dictionaries keyed by the
        /// selected column names, in declared order. The GetProcReader overloads read
        /// parameter_name and data_type from these rows.
        /// </summary>
        protected virtual object GetProcedureParameterNames(string procname)
        {
            string as_sql = string.Empty;
            List<JsonDictionary> list = new List<JsonDictionary>();

            switch(DBMS.ToUpper())
            {
                case "MARIADB":
                case "MYSQL":
                    as_sql = string.Format(
@"select
	specific_catalog,
	specific_schema,
	specific_name,
	ordinal_position,
	parameter_mode,
	parameter_name,
	data_type,
	character_maximum_length,
	character_octet_length,
	numeric_precision,
	numeric_scale,
	datetime_precision,
	character_set_name,
	collation_name,
	dtd_identifier,
	routine_type
from information_schema.parameters
WHERE ROUTINE_TYPE = 'PROCEDURE'
AND SPECIFIC_NAME = '{0}'
AND SPECIFIC_SCHEMA = '{1}' ORDER BY ordinal_position",procname,Database);
                    break;
            }

            // The reader is disposed when the using block ends.
            using (IDataReader dr = GetTableReader(as_sql))
            {
                while(dr.Read())
                {
                    JsonDictionary rs = new JsonDictionary();
                    for(int i=0;i<dr.FieldCount;i++)
                    {
                        // Values keep their provider types; no lowercasing or formatting is
                        // applied.
                        rs[dr.GetName(i)]=dr[i];
                    }
                    list.Add(rs);
                }
            }
            
            return list;
        }

        /// <summary>
        /// 获取存储过程执行结果
        /// </summary>
        /// <param name="as_proc">过程名</param>
        /// <returns></returns>
        public List<JsonDictionary> GetProcJson(string proc)
        {
            // No request dictionary, so values can only come from the procedure text.
            return GetProcJson(proc, null);
        }

        /// <summary>
        /// 获取执行后结果
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public List<JsonDictionary> GetProcJson(JsonDictionary rq)
        {
            // The procedure text is taken from the proc field of the request.
            string proc = rq.GetString("proc");
            return GetProcJson(proc,rq);
        }

        /// <summary>
        /// Builds the argument array from the text and rq, reduces the text to the bare procedure
        /// name, and returns every result row as a dictionary keyed by column name with raw values.
        /// </summary>
        public List<JsonDictionary> GetProcJson(string proc, JsonDictionary rq)
        {
            List<JsonDictionary> list = new List<JsonDictionary>();

            string sql = string.Empty;
            object[] prms = null;
            int li_rows = 0;
            // Built before the name is cut out, because CreateProcedureParameters parses the
            // argument list from the full text.
            prms = CreateProcedureParameters(proc, rq);
            Console.WriteLine(JsonHelper.to_string(prms));
            // The parameter array is printed to the console as JSON.
            if(proc.StartsWith("execute "))
            {
                // Example: "execute dbo.up_list 'A',1" becomes "up_list 'A',1", and the name is
                // the text before the first space, up_list.
                sql = proc.Replace("execute ","").Replace("dbo.","");
                li_rows = sql.IndexOf(" ");
                proc = sql.Substring(0,li_rows);
            }
            else if(proc.StartsWith("call "))
            {
                // A closing ");" is appended before the name is cut at the first "(", so "call
                // up_x(1" and "call up_x(1)" give the same name.
                sql = proc.Replace("\r\n","").Replace("\n","") + ");";
                li_rows = sql.IndexOf("(");
                proc = sql.Substring(0,li_rows).Replace("call ","");
            }

            // The reader is disposed once all rows have been copied.
            using (IDataReader dr = GetProcReader(proc, prms))
            {
                while (dr.Read())
                {
                    JsonDictionary rec = new JsonDictionary();
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        // Column names keep the reader's case here, unlike DataReaderToJson.
                        rec[dr.GetName(i)] = dr[i];
                    }
                    list.Add(rec);
                }
            }
            return list;
        }

        /// <summary>
        /// Runs procedure text and returns an open reader that the caller must dispose.
        /// Sybase-family dialects send the text as it is. Others normalise the spacing, require it
        /// to start with execute (case-sensitive), split off the name and the comma-separated
        /// arguments, and call the procedure with them.
        /// </summary>
        public IDataReader GetProcReader(string as_sql)
        {
            IDataReader dw=null;
            int li_pos = 1;
            string prm = as_sql;
            
            // A null DBMS throws here.
            switch (DBMS.ToUpper())
            {
                case "SYC":
                case "SYBASE":
                case "ASE":
                    return GetReader(as_sql);
                case "ASA":
                    return GetReader(as_sql);
                default:
                    // Double spaces are collapsed and spaces around commas removed. Each pattern
                    // repeats until it no longer occurs, so runs of three or more spaces also
                    // shrink.
                    string[] prms={"  ",", "," ,"};
                    for(int i=0;i<prms.Length;i++)
                    {
                        li_pos=1;
                        while(li_pos>=0)
                        {
                            switch(prms[i])
                            {
                                case "  ":
                                    prm = prm.Replace("  "," ");
                                    break;
                                default:
                                    prm = prm.Replace(prms[i],prms[i].Trim());
                                    break;
                            }
                            // Replace removes all occurrences in one pass; the loop only repeats
                            // for text the pass itself produced, such as a new double space.
                            li_pos = prm.IndexOf(prms[i]);
                        }
                    }

                    prm = prm.Trim();
                    // Text that does not begin with lowercase execute gives a null reader rather
                    // than an error.
                    if(!prm.StartsWith("execute"))
                    {
                        return dw;
                    }

                    string ls_procname = string.Empty;
                    // li_pos is -1 when the loops end, so this is Substring(7), which skips
                    // exactly the seven letters of execute.
                    prm=prm.Substring(li_pos+8).Trim();
                    li_pos = prm.IndexOf(" ");
                    string[] parms = null;
                    if(li_pos>=0)
                    {
                        ls_procname = prm.Substring(0,li_pos);
                        prm = prm.Substring(li_pos);
                        // Quotes are removed and the word space stands for a single space.
                        // Example: "execute up_x 'a','b'" gives name up_x and arguments a and b.
                        parms = prm.Trim().Replace("'","").Replace("space"," ").Split(',');
                    }
                    else
                    {
                        ls_procname = prm;
                    }

                    // The string array is passed as the params object[] of the positional
                    // overload.
                    return GetProcReader(ls_procname,parms);
            }
        }

        /// <summary>
        /// 获取执行结果
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <returns></returns>
        public IDataReader GetProcReader(JsonDictionary dic)
        {
            // Runs the procedure named in the request's sql text. Its arguments come either from
            // the text itself or from a dictionary, chosen below. Sybase-family dialects send the
            // sql text as it is.
            IDataReader dw=null;

            int li_pos = 1;
            // The sql field holds the execute text; prm keeps the unmodified copy for the Sybase
            // branch.
            string sql = dic.GetString("sql");
            string prm = sql;
            string prmtype = string.Empty;
            string proc = string.Empty;
            string prmtext = string.Empty;
            object[] prms=null;
            
            // A null DBMS throws here.
            switch (DBMS.ToUpper())
            {
                case "SYC":
                case "SYBASE":
                case "ASE":
                case "ASA":
                    // Sybase-family text is sent without normalising.
                    return GetReader(prm);
                default:
                    // Same spacing normalisation as GetProcReader(string).
                    string[] prm1={"  ",", "," ,"};
                    for(int i=0;i<prm1.Length;i++)
                    {
                        li_pos=1;
                        while(li_pos>=0)
                        {
                            switch(prm1[i])
                            {
                                case "  ":
                                    sql = sql.Replace("  "," ");
                                    break;
                                default:
                                    sql = sql.Replace(prm1[i],prm1[i].Trim());
                                    break;
                            }
                            li_pos = sql.IndexOf(prm1[i]);
                        }
                    }

                    sql = sql.Trim();
                    if(!sql.StartsWith("execute"))
                    {
                        return dw;
                    }

                    string ls_procname = string.Empty;
                    // After normalisation the keyword is followed by exactly one space, so
                    // skipping 8 characters removes "execute " and the name starts the text.
                    sql=sql.Substring(8).Trim();
                    li_pos = sql.IndexOf(" ");
                    string[] prms2 = null;
                    // ParmType none only matters when the text has no space after the name; both
                    // branches then use the whole text as the procedure name.
                    if(li_pos>=0 || dic.GetString("ParmType")=="none")
                    {
                        if(li_pos>0)
                        {
                            ls_procname = sql.Substring(0,li_pos);
                            sql = sql.Substring(li_pos);
                            prms2 = sql.Trim().Replace("'","").Replace("space"," ").Split(',');
                        }
                        else
                        {
                            ls_procname = sql;
                        }
                    }
                    else
                    {
                        ls_procname = sql;
                    }
                
                    // The declared parameters are used to decide between positional and named
                    // binding.
                    List<JsonDictionary> list = GetProcedureParameterNames(ls_procname) as List<JsonDictionary>;
                    JsonDictionary rq = new JsonDictionary();
                    // Positional values are used only when they were given, their count matches
                    // the declared parameters, and the text has no "@" after position 0. Otherwise
                    // the values are bound by name from a dictionary.
                    if(prms2 == null || list.Count != prms2.Length || sql.IndexOf("@")>0)
                    {
                        // Without a parm field the request itself provides the values.
                        if(!dic.ContainsKey("parm"))
                        {
                            rq=dic;
                        }
                        else
                        {
                            // parm may be an array (its first element is used), a dictionary, or
                            // JSON text that is parsed into one.
                            if(dic["parm"] is object[])
                            {
                                rq=(dic["parm"] as object[])[0] as JsonDictionary;
                            }
                            else if(dic["parm"] is JsonDictionary)
                            {
                                rq=dic["parm"] as JsonDictionary;
                            }
                            else if(dic["parm"] is string)
                            {
                                rq = JsonHelper.to_object(dic["parm"].ToString()) as JsonDictionary;
                            }
                        }

                        // Empty operator fields are filled from op_code and op_name, which the
                        // calling request is expected to carry.
                        if(rq.GetString("operator")==string.Empty)
                            rq["operator"]=dic["op_code"];
                        if(rq.GetString("operator_code")==string.Empty)
                            rq["operator_code"]=dic["op_code"];
                        if(rq.GetString("operator_name")==string.Empty)
                            rq["operator_name"]=dic["op_name"];
                    
                        // Named binding is done by GetProcReader(string, JsonDictionary).
                        return GetProcReader(ls_procname,rq);
                    }

                    // Positional values go straight to the provider command.
                    return GetProcedureReader(ls_procname, prms2);
            }
        }

        /// <summary>
        /// 按存储过程参数列表从请求中取值并执行
        /// </summary>
        /// <param name="as_proc"></param>
        /// <param name="dic"></param>
        /// <returns></returns>
        public IDataReader GetProcReader(string as_proc, JsonDictionary dic)
        {
            // Runs a procedure with its arguments bound by parameter name from dic. Sybase-family
            // dialects send dic's sql text as it is. For other dialects the declared parameter
            // list decides the order, and each value is taken from dic under the parameter's name.
            string sql = dic.GetString("sql");
            string prm = sql;
            string ls_value = string.Empty;
            string ls_name = string.Empty;
            string ls_type = string.Empty;
            string[] prms = null;

            // "execute name a,b" is split on single spaces, and positional values are kept only
            // when there are exactly three parts. Example: "execute up_x 'a',2" gives a and 2;
            // "execute up_x 'a', 2" has four parts, so the values are bound by name instead.
            if(as_proc.StartsWith("execute "))
            {
                string[] parts = as_proc.Split(' ');
                as_proc = parts[1];
                if(parts.Length == 3)
                {
                    string[] values = parts[2].Split(',');
                    prms = new string[values.Length];
                    for(int i=0;i<values.Length;i++)
                    {
                        prms[i] = values[i].Replace("'","");
                    }
                }
            }

            // A null DBMS throws here.
            switch (DBMS.ToUpper())
            {
                case "SYC":
                case "SYBASE":
                case "ASE":
                    // This branch sends the sql field from dic, not as_proc.
                    return GetReader(prm);
                case "ASA":
                    return GetReader(prm);
                default:
                    // A procedure name is required for the other dialects.
                    if(as_proc == string.Empty)
                        throw new WarningException("存储过程未定义");
                    break;
            }

            // The declared parameters give the order and the types used for binding.
            List<JsonDictionary> list = GetProcedureParameterNames(as_proc) as List<JsonDictionary>;
            if(dic.GetString("operator")==string.Empty)
                dic["operator"]=dic["op_code"];
            if(dic.GetString("operator_code")==string.Empty)
                dic["operator_code"]=dic["op_code"];
            if(dic.GetString("operator_name")==string.Empty)
                dic["operator_name"]=dic["op_name"];

            // With no declared parameters, prms stays as parsed from the text, possibly null.
            if(list != null && list.Count > 0)
            {
                // Positional values are kept only when their count matches the declared
                // parameters.
                if(prms == null || prms.Length != list.Count)
                {
                    prms = new string[list.Count];
                    for(int i=0;i<list.Count;i++)
                    {
                        ls_name = list[i].GetString("parameter_name");
                        ls_type = list[i].GetString("data_type").ToLower();
                        // When the exact name is missing, the as_ prefix is removed. Example:
                        // parameter as_corpid reads dic["corpid"].
                        if(!dic.ContainsKey(ls_name))
                            ls_name = ls_name.Replace("as_","");
                        object value = dic[ls_name];
                        // Numeric types are passed as text from GetDouble. Date types are kept
                        // only when ApiHelper.IsDateTime accepts them, otherwise null. Nested
                        // dictionaries and arrays are sent as JSON text.
                        switch(ls_type)
                        {
                            case "int":
                            case "long":
                            case "number":
                            case "double":
                            case "deciaml":
                                if(value == null)
                                    ls_value = null;
                                else
                                    ls_value = DictionaryExtensions.GetDouble(dic, ls_name).ToString();
                                break;
                            case "datetime":
                            case "date":
                                ls_value = dic.GetString(ls_name);
                                if(!ApiHelper.IsDateTime(ls_value))
                                    ls_value = null;
                                break;
                            default:
                                // Any type not listed above, including char, varchar and decimal,
                                // goes through this text branch.
                                if(value == null)
                                    ls_value = null;
                                else if(value is JsonDictionary || value is object[])
                                    ls_value = JsonHelper.to_string(value);
                                else
                                    ls_value = dic.GetString(ls_name);
                                break;
                        }
                        prms[i] = ls_value;
                    }
                }
            }

            // The string array is used as object[] for the params overload.
            object[] args = prms;
            return GetProcReader(as_proc, args);
        }

        /// <summary>
        /// 获取执行结果
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <returns></returns>
        public virtual IDataReader GetProcReader(string procname, params object[] args)
        {
            // Passes straight on to GetProcedureReader; the caller owns the open reader.
            IDataReader dw=null;
            dw = GetProcedureReader(procname, args);
            return dw;
        }

        public string GetProcResult(string ls_sql)
        {
            // Uses the current database and no window name.
            return GetProcResult(ls_sql, Database, "");
        }

        public string GetProcResult(string ls_sql, string as_database)
        {
            return GetProcResult(ls_sql, as_database, "");
        }

        public string GetProcResult(string ls_sql, string as_database, string as_window)
        {
            string as_value = string.Empty;
            // The reader is disposed after ForestJson.to_result has turned it into text.
            using (IDataReader dr = GetProcReader(ls_sql))
            {
                // Rows are formatted by ForestJson.to_result with the "ALL" option and a tab
                // separator.
                as_value = ForestJson.to_result(dr, "ALL", "\t");
            }
            return as_value;
        }

        /// <summary>
        /// 获取执行结果
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public string GetProcResult(JsonDictionary dic)
        {
            string as_value = string.Empty;
            using (IDataReader dr = GetProcReader(dic))
            {
                as_value = ForestJson.to_result(dr, "ALL", "\t");
            }
            return as_value;
        }

        /// <summary>
        /// 获取执行结果
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <returns></returns>
        public string GetProcResult(string as_proc, JsonDictionary parm)
        {
            string as_value = string.Empty;
            using (IDataReader dr = GetProcReader(as_proc, parm))
            {
                as_value = ForestJson.to_result(dr, "ALL", "\t");
            }
            return as_value;
        }

        /// <summary>
        /// Chooses by QueryType, in any case: select runs GetSQLResult on the sql text, procedure
        /// runs GetProcResult with parm. Any other type returns an empty string.
        /// </summary>
        public string GetQueryResult(JsonDictionary rq)
        {
            string cmd_type = rq.GetString("QueryType");
            string as_value = string.Empty;
            string sql = rq.GetString("sql");
            string s="";
            JsonDictionary parm = null;
            switch (cmd_type.ToLower())
            {
                case "select":
                    as_value = GetSQLResult(sql);
                    break;
                case "procedure":
                    // parm becomes null when the field is not a dictionary.
                    parm = rq["parm"] as JsonDictionary;
                    as_value = GetProcResult(sql, parm);
                    break;
            }
            
            return as_value;
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="sql"></param>
		/// <returns></returns>
        public DbDataReader GetReader(string sql)
        {
            // Runs a query and returns its open reader; the caller must close it. The loop body
            // runs at most once. On one of the listed connection-loss messages it logs, tries
            // Open, waits 300 ms and leaves with a null reader. Any other error is logged and
            // rethrown.
            int i=0;
			DbDataReader dr=null;

			// The counter limits the loop to a single pass.
			while(i<1)
			{
            using (DbCommand cmd = this.BaseConnection.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = sql;
                cmd.CommandTimeout=999999;

                // A non-zero CommandTimeout property replaces the default of 999999 seconds.
                if(CommandTimeout!=0) cmd.CommandTimeout=CommandTimeout;

				try
				{
                // The command is disposed by using, but the reader it returned stays usable and is
                // handed back to the caller.
                dr = cmd.ExecuteReader();
				}catch(Exception e){
					// The connection-loss case is detected by searching the exception message for
					// fixed texts.
					if(e.Message.IndexOf("您的主机中的软件中止了一个已建立的连接")>=0 || e.Message.IndexOf("Connection must be valid and open")>=0
						 || e.Message.IndexOf("Connection must be Open")>=0 || e.Message.IndexOf("Failed to read the result set")>0 || e.Message.IndexOf("Broken pipe")>=0)
					{
                        ErrorLog.save_exception(new Exception("数据库读取失败1。(1619160422):\r\n"+sql+"\r\n----"+BaseConnection.DataSource+"\r\n"+e.Message+"\r\n"+e.StackTrace));
						try{
							// A failed reopen is ignored; the caller then gets the null reader.
							Open();
						}catch{}
						i++;

                        Thread.Sleep(300);
						continue;
					}
					else
					{
						ErrorLog.save_exception(new Exception("数据库读取失败2。(1619160422):\r\n"+sql+"\r\n----"+BaseConnection.DataSource+"\r\n"+e.Message+"\r\n"+e.StackTrace));
						throw;
					}
				}
				
				i++;
            }
				// Reached after a successful ExecuteReader, so the loop ends with the reader set.
				break;
			}
            
			return dr;
        }

        /// <summary>
        /// 使用指定单据类型生成一个服务端规则下的单据ID
        /// </summary>
        /// <param name="ls_Corpid">企业ID</param>
        /// <param name="ls_bill_code">单据类型:A供应商,B客商...</param>
        /// <returns></returns>
        public string GetServerBillid(string ls_Corpid, string ls_bill_code)
        {
            // No title prefix is given.
            return GetServerBillid(ls_Corpid, ls_bill_code, "");
        }

        /// <summary>
        /// 使用指定单据类型生成一个服务端规则下的单据ID
        /// </summary>
        /// <param name="ls_Corpid">企业ID</param>
        /// <param name="ls_bill_code">单据类型:A供应商,B客商...</param>
        /// <param name="ls_code_title">单据号的正文:如A0001中的A就是正文</param>
        /// <returns></returns>
        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title)
        {
            // A length of -1 is passed on.
            return GetServerBillid(ls_Corpid, ls_bill_code, ls_code_title, -1);
        }

        /// <summary>
        /// 使用指定单据类型生成一个服务端规则下的单据ID
        /// </summary>
        /// <param name="ls_Corpid">企业ID</param>
        /// <param name="ls_bill_code">单据类型:A供应商,B客商...</param>
        /// <param name="ls_code_title">单据号的正文:如A0001中的A就是正文</param>
        /// <param name="li_bill_len">单据号:如A0001中的0001,该项为0时,由系统自动判断长度</param>
        /// <returns></returns>
        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title, int li_bill_len)
        {
            // Uses the current database.
            return GetServerBillid(ls_Corpid, ls_bill_code, ls_code_title, li_bill_len, Database);
        }

        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title, int li_bill_len, string as_database)
        {
            // Delegates to GetServerBillidx and returns its result unchanged.
            string as_value = GetServerBillidx(ls_Corpid, ls_bill_code, ls_code_title, li_bill_len, as_database);
            return as_value;
        }

        /// <summary>
        /// 使用指定单据类型生成一个服务端规则下的单据ID
        /// </summary>
        /// <param name="ls_Corpid">企业ID</param>
        /// <param name="ls_bill_code">单据类型:A供应商,B客商...</param>
        /// <param name="ls_code_title">单据号的正文:如A0001中的A就是正文</param>
        /// <param name="li_bill_len">单据号:如A0001中的0001,该项为0时,由系统自动判断长度</param>
        /// <returns></returns>
        public string GetServerBillidx(string ls_Corpid, string ls_bill_code, string ls_bill_title, int li_bill_len, string as_database)
        {
            int li_start = 0;//在这个值范围内循环重试,
            int li_end = 0;
            string ls_code = string.Empty;//服务端单据号
            string ls_title = string.Empty;
            string ls_Bill = string.Empty;
            string ls_lockID = string.Empty;
            string ls_filename = string.Empty;
            string ls_sql = string.Empty;
            bool ib_edit = true;
            IDataReader idr_lock = null;
            string fileContent = string.Empty;
            string filename = string.Empty;
            FileStream fileStream = null;

            // The lock id is built from the company id and bill code, e.g. "lock_C1_A".
            ls_lockID = "lock_" + ls_Corpid + "_" + ls_bill_code;
			// Returns an empty string for every input.
			return ls_Bill;
        }

        /// <summary>
        /// 获取Dataset
        /// </summary>
        /// <param name="as_sql"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public List<JsonDictionary> GetSQLJSon(string as_sql, params object[] args)
        {
            // Runs a read query and returns every row as a dictionary keyed by column name with
            // raw values. In file mode, rows are written in blocks to temp files and only the file
            // names are returned. A reader-busy error is retried, up to 5 attempts in all.
            string retType = string.Empty;
            List<JsonDictionary> rt = new List<JsonDictionary>();
            int li_row = 0;
            List<string> list = new List<string>();
            string as_path = NoName.ApplicationPath + "\\temp\\";
            string ls_file = string.Empty;
            int i=0;
            // File mode needs exactly two arguments, the second being "file" in any case.
            if(args.Length==2 && args[1] is string && (args[1] as string).ToLower()=="file")
                retType = "File";
            // Text with update, delete, insert, truncate or drop followed by whitespace is
            // rejected before anything runs. For example, a literal such as 'delete me' also
            // triggers it.
            if(Regex.IsMatch(as_sql,@"(update|delete|insert|truncate|drop)\s",RegexOptions.IgnoreCase))
                throw new ServerWarningException("错误的SQL语法!");

            // At most 5 attempts: after failures 1 to 4 the loop waits and tries again; the fifth
            // failure is thrown.
            while(i<5)
            {
            try
            {
            // A "?" after the first character sends the query through this.reader with the
            // arguments; otherwise the text runs as it is.
            using (IDataReader idr = as_sql.IndexOf('?')>0?this.reader(as_sql, args):GetReader(as_sql))
            {
                while (idr.Read())
                {
                    JsonDictionary rs = new JsonDictionary();
                    for (int col = 0; col < idr.FieldCount; col++)
                    {
                        rs[idr.GetName(col)] = idr[col];
			        }
			        rt.Add(rs);
			        
			        li_row++;
			        // Every 5000 rows in file mode the collected rows are written out as JSON and
			        // the list starts over, so memory use stays bounded.
			        if(li_row%5000==0 && retType=="File")
			        {
                        ls_file = Guid.NewGuid().ToString().Replace("-","")+".tmp";
                        // Files go to the temp folder under the application path, with a GUID name
                        // and the system default encoding.
                        File.WriteAllText(as_path+@"\"+ls_file,JsonHelper.to_string(rt),Encoding.Default);
                        list.Add(ls_file);
                        rt = new List<JsonDictionary>();
                    }
                }
                // Rows left over after the last full block go into one more file.
                if(retType=="File" && rt.Count>0)
			    {
                    ls_file = Guid.NewGuid().ToString().Replace("-","")+".tmp";
                    File.WriteAllText(as_path+@"\"+ls_file,JsonHelper.to_string(rt),Encoding.Default);
                    list.Add(ls_file);
                }
            }
            }catch(Exception ex){
                i++;
                // Only the "already an open DataReader" error is retried, after a 200 ms pause; it
                // is logged each time.
                if(ex.Message.IndexOf("There is already an open DataReader associated with this Connection which must be closed first")>=0
                    && i<5)
                {
                    Thread.Sleep(200);
                    ErrorLog.save_exception(ex.GetBaseException().GetBaseException());
                    ErrorLog.save_exception(new Exception("sql:\r\n\r\n"+as_sql+"\r\n\r\nMessage:\r\n"+ex.Message+"\r\n\r\nStackTrace:\r\n"+ex.StackTrace));
                }
                else
                {
                    ErrorLog.save_exception(ex.GetBaseException().GetBaseException());
                    ErrorLog.save_exception(new Exception("sql:\r\n\r\n"+as_sql+"\r\n\r\nMessage:\r\n"+ex.Message+"\r\n\r\nStackTrace:\r\n"+ex.StackTrace));
                    // Other errors and the fifth busy error are logged and then thrown.
                    throw ex;
                }
                continue;
            }
            break;
            }
            
            // In file mode the result is replaced by one {"File": name} entry per written file.
            if(list.Count>0)
            {
                rt = new List<JsonDictionary>();
                foreach(string s in list)
                {
                    rt.Add(new JsonDictionary("File",s));
                }
            }
            return rt;
        }

        /// <summary>
        /// 获取结果文本
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public string GetSQLResult(string sql, params object[] args)
		{
            // Returns the rows as tab-separated text with one line per row. Every 50000 rows the
            // text is flushed to a temp file; once that has happened, the method returns JSON
            // {"File": path} instead of the text. Data-changing statements are rejected as in
            // GetSQLJSon.
            StringBuilder ls_text = new StringBuilder();
            int i = 0;
            JsonDictionary js = null;
            string filename=string.Empty;
            FileStream fs=null;
            StreamWriter sw=null;
            if(Regex.IsMatch(sql,@"(update|delete|insert|truncate|drop)\s",RegexOptions.IgnoreCase))
                throw new ServerWarningException("错误的SQL语法!");

            // The file name combines the current ticks and a nonce, so concurrent calls write to
            // different files.
            filename=NoName.ApplicationPath+"\\temp\\"+DateTime.Now.Ticks.ToString()+"_"+ApiHelper.nonce()+".txt";
			// The query always goes through this.reader with the arguments.
			using (IDataReader dr = this.reader(sql, args))
            {
                while (dr.Read())
                {
                    for (int j = 0; j < dr.FieldCount; j++)
                    {
                        // DBNull is not null here; it reaches the last branch, where
                        // DBNull.ToString() gives an empty field.
                        if (dr[j] == null)
                        {
                            ls_text.Append("");
                        }
                        else if(dr[j] is DateTime)
						{
							ls_text.Append(dr.GetDateTime(j).ToString("yyyy-MM-dd HH:mm:ss.fff"));
						}
                        else if(dr[j] is string)
                        {
							// Text is cleaned so it cannot break the layout: CRLF pairs,
							// backslashes and tabs are removed and quotes become #. Example: a"b
							// becomes a#b.
							ls_text.Append(dr[j].ToString().Replace("\r\n","").Replace("'","#").Replace("\"","#").Replace("\\","").Replace("\t","").Trim());
                        }else{
                            ls_text.Append(dr[j].ToString());
                        }

                        if (j < dr.FieldCount - 1)
                            ls_text.Append("\t");
                    }
                    // AppendLine uses the environment's newline, CRLF on Windows.
                    ls_text.AppendLine();

                    i++;

                    // The file is created on the first full block of 50000 rows and the buffer is
                    // then cleared.
                    if(i % 50000 == 0)
                    {
                        if(fs==null)
                            {
                            fs = new FileStream(filename,FileMode.OpenOrCreate,FileAccess.Write);
                            sw = new StreamWriter(fs,Encoding.Default);
                            }

                        sw.Write(ls_text.ToString().ToString());
                        sw.Flush();

						// Setting js marks that output went to a file, which changes what is
						// returned.
						js = new JsonDictionary("File",filename);
                        ls_text = new StringBuilder();
                    }
                }
            }
            
			// Remaining rows are appended to the same file before the file reference is returned.
			if(js!=null)
			{
                if(ls_text.Length>0)
                {
                sw.Write(ls_text.ToString().ToString());
                sw.Flush();
                }
                sw.Close();
                fs.Close();
                return JsonHelper.to_string(js);
			}else{
                // Results under 50000 rows are returned directly as text.
                return ls_text.ToString();
            }
		}

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="sql"></param>
		/// <param name="args"></param>
		/// <returns></returns>
        public string GetString(string sql, params object[] args)
		{
            // A null from get_string becomes an empty string.
            return get_string(sql, args) ?? string.Empty;
		}

        /// <summary>
        /// 从数据库获取系统变量数值，并返回生成js
        /// </summary>
        /// <param name="as_corpid"></param>
        /// <param name="as_item"></param>
        /// <returns></returns>
        public object GetSystemProperty(string as_corpid, string as_item)
        {
            // Only the system_config item is supported. It returns a dictionary keyed by each
            // setting's lowercased code, whose value is the row as a dictionary keyed by
            // lowercased column names. Any other item returns an empty string.
            string sql = string.Empty;
            JsonDictionary js = new JsonDictionary();
            IDataReader idr;
            switch(as_item)
            {
                case "system_config":
                    // Rows for the company come first. Defaults from system_config_all under a
                    // fixed corpid are added only for codes the company has no row for, so company
                    // settings override them.
                    sql = string.Format(@"SELECT 

		 system_config.corpid,   
         system_config.code,   
         system_config.status,   
         system_config.message,   
         system_config.automatism_len,   
         system_config.table_name,   
         system_config.table_column,   
         system_config.title,   
         system_config.type
	FROM system_config
where system_config.corpid = '{0}'
union all
  SELECT

		  system_config.corpid,   
         system_config.code,   
         system_config.status,   
         system_config.message,   
         system_config.automatism_len,   
         system_config.table_name,   
         system_config.table_column,   
         system_config.title,   
         system_config.type
	FROM system_config_all system_config
where system_config.corpid = 'jalmevik'
	and not exists(select 1 from system_config s1 where s1.corpid = '{0}' and s1.code = system_config.code)",as_corpid);

                idr = GetReader(sql);
                while(idr.Read())
                {
                    JsonDictionary rs = new JsonDictionary();
				    for (int i=0;i<idr.FieldCount;i++)
				    {
					    // The row dictionary is stored under its code before all its fields are
					    // filled; it is the same object, so later fields still appear. Codes that
					    // differ only in case overwrite each other.
					    if (idr.GetName(i).ToLower()=="code")
					    {
						    // The code column must be text, because GetString reads it.
						    js[idr.GetString(i).ToLower()]=rs;
					    }

					    if(idr[i] is DateTime)
					    {
						    rs[idr.GetName(i).ToLower()] = idr.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss.fff");
					    }
					    else
					    {
						    rs[idr.GetName(i).ToLower()]=idr[i];
					    }
				    }
                }
                idr.Close();

                return js;
        }

        // Any item other than system_config ends here.
        return string.Empty;
    }

        public string GetTableColumns(string as_tbname)
        {
            // Current database, no excluded columns.
            return GetTableColumns(Database, as_tbname, "");
        }

        public string GetTableColumns(string as_tbname, string as_without)
        {
            // Current database, with excluded columns.
            return GetTableColumns(Database, as_tbname, as_without);
        }

        /// <summary>
        /// 取表的字段名列表(逗号分隔)，去掉as_without中列出的字段
        /// </summary>
        public string GetTableColumns(string as_dbname, string as_tbname, string as_without)
        {
            // Returns the table's column names in ordinal order joined by commas, leaving out
            // those listed in as_without (case-insensitive). The names come from
            // information_schema.columns through a parameterised query on the current transaction.
            List<string> cols = new List<string>();
            // Wrapped in commas for whole-name matching. Example: "nd,Memo" becomes ",nd,memo,".
            as_without = ("," + as_without + ",").ToLower();
            using (DbCommand cmd = this.BaseConnection.CreateCommand())
            {
                cmd.Transaction = this.Transaction;
                cmd.CommandType = CommandType.Text;
                // Database and table names are sent as parameters, not placed in the SQL text.
                cmd.CommandText = "select column_name from information_schema.columns where table_schema=@db and table_name=@tb order by ordinal_position";
                DbParameter p1 = cmd.CreateParameter();
                p1.ParameterName = "@db";
                p1.Value = as_dbname;
                cmd.Parameters.Add(p1);
                DbParameter p2 = cmd.CreateParameter();
                p2.ParameterName = "@tb";
                p2.Value = as_tbname;
                cmd.Parameters.Add(p2);
                using (DbDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        string col = dr.GetString(0).Trim();
                        // Names are trimmed before comparing and stored trimmed.
                        if (as_without.IndexOf("," + col.ToLower() + ",") < 0)
                            cols.Add(col);
                    }
                }
            }
            // An unknown table gives an empty string.
            return string.Join(",", cols);
        }

        public virtual string GetTableKeycolumn(string ls_table, string firstcol)
        {
            // Uses the current database.
            return GetTableKeycolumn(ls_table, firstcol, Database);
        }

        public virtual string GetTableKeycolumn(string ls_table, string firstcol,string dbname)
        {
            // Key columns for a fixed set of table names, matched ignoring case; dbname plays no
            // part.
            switch (ls_table.ToLower())
            {
                case "comm_barcode":
                    return "corpid,barcode";
                case "comm_uncode":
                    return "corpid,uncode";
                case "commodity":
                case "sys_depart":
                case "sys_organ":
                case "sh_scale":
                case "receiver":
                case "receiver_pur":
                case "personnel":
                    return "code";
                case "poslist":
                    return "corpid,posid";
                case "posetup":
                    return "posid,item";
                case "pop_info":
                    return "CORPID,BILLID,DEPART,CODE,BILL_TYPE";
                case "d_datadel":
                    return "CORPID,TBNAME,DEPART,CODE";
                case "vip_integral_set":
                    return "organ,sort";
                case "vip_type":
                    return "type";
                case "vip_cards":
                    return "card_id";
                case "sh_tld":
                    return "plu";
                case "code_list":
                    return "corpid,class,code";
                // Any other table uses the column the caller supplies.
                default:
                    return firstcol;
            }
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public IDataReader GetTableReader(string sql, params object[] args)
        {
            // Delegates to get_table_reader with the same arguments.
            return get_table_reader(sql, args);
        }

        public virtual string GetTableSyntax(string name)
		{
			// Uses the current database.
			return GetTableSyntax(Database,name);
		}

        public virtual string GetTableSyntax(string as_database, string name)
		{
			// Uses the connection's own dialect.
			return GetTableSyntax(DBMS,as_database,name);
		}

        /// <summary>
        /// Rebuilds a CREATE TABLE for a table from information_schema.columns and adds its index
        /// statements. MySQL and MariaDB go to GetMariaDBTableSyntax. A table that does not exist
        /// gives an empty string.
        /// </summary>
        public virtual string GetTableSyntax(string as_dbms, string as_database, string name)
        {
            string sql = string.Empty;
            string sql_final = string.Empty;
			IDataReader dr = null;

            string as_column=string.Empty;
            string as_type=string.Empty;
            int as_length=0;
            int as_precision=0;
            int as_scale=0;
            string as_allow_null="YES";
            string as_column_key=string.Empty;
            string as_extra=string.Empty;

            // The existence check comes first, so a missing table returns before any metadata
            // query.
            if(!ExistsTable(name,as_database))
                return string.Empty;

            switch(as_dbms.ToUpper())
            {
                case "MYSQL":
                case "MARIADB":
                    return GetMariaDBTableSyntax(as_database,name);
                default:
                    // The same column query as the MariaDB builder, so the ordinals line up with
                    // it.
                    sql = string.Format(
@"select
				table_schema as dbname,
				table_name as id,
				table_name as tbname,
				table_name,
				column_name as name,
				ORDINAL_POSITION as colid,
				ORDINAL_POSITION,
				column_default,
				is_nullable as allow_null,
				is_nullable,
				data_type as coltype,
				data_type,
				character_maximum_length as length,
				character_maximum_length,
				numeric_precision as prec,
				numeric_precision,
				numeric_scale as scale,
				datetime_precision,
				column_key,
				extra,
				column_default
			from information_schema.columns
			where table_schema='{0}' and table_name='{1}' order by ORDINAL_POSITION",as_database, name);
                    dr = GetReader(sql);
                    break;
            }

            while(dr.Read())
            {
                as_column = dr.IsDBNull(4)?string.Empty:dr.GetString(4);
                if(as_column == string.Empty)
                    continue;
                as_type = dr.IsDBNull(10)?string.Empty:dr.GetString(10);
                as_allow_null = dr.IsDBNull(8)?string.Empty:dr.GetString(8);
                as_length = dr.IsDBNull(12)?0:int.Parse(dr[12].ToString());
                as_precision= dr.IsDBNull(14)?0:int.Parse(dr[14].ToString());
                as_scale = dr.IsDBNull(16)?0:int.Parse(dr[16].ToString());
                // In this select, ordinals 19 and 20 are extra and column_default; the value read
                // from 19 is what gets appended after the nullability.
                as_column_key= dr.IsDBNull(19)?string.Empty:dr.GetString(19);
                as_extra = dr.IsDBNull(20)?string.Empty:dr.GetString(20);
                sql_final = sql_final+as_column+" "+as_type;
                switch(as_type.ToLower())
                {
                    case "varchar":
                    case "char":
                        sql_final = sql_final+"("+as_length.ToString()+")";
                        break;
                    case "decimal":
                    case "numeric":
                    case "double":
                        sql_final = sql_final+"("+as_precision.ToString()+","+as_scale.ToString()+")";
                        break;
                }
                if(as_allow_null.ToUpper()=="NO")
                    sql_final+=" NOT NULL ";
                else
                    sql_final+=" NULL ";
                // Each column ends with a comma; the last one is removed after wrapping.
                sql_final = sql_final+as_column_key+",";
            }
			dr.Close();
			
			sql_final = "create table "+name+"(\r\n"+sql_final+");";
			sql_final = sql_final.Replace(",);",");");
            // The index statements come from the InnoDB tables for this dialect too.
            sql_final += GetMariaDBTableIndexes(as_database, name);

			return sql_final;
        }

        /// <summary>
        /// Type code for ExistsObject: "table" for SQLite, "U" for everything else.
        /// </summary>
        public virtual string GetTableTypeString()
        {
            switch(DBMS.ToUpper())
            {
                case "MARIADB":
                case "MYSQL":
                    return "U";
                case "SQLITE":
                    return "table";
                default:
                    return "U";
            }
        }

        /// <summary>
        /// Inserts one dictionary or a sequence of dictionaries as rows, one statement per row
        /// inside a single transaction. It returns the number of rows inserted, or -1 when the
        /// commit fails. A failing insert rolls back and throws with the statement text.
        /// as_includecolumn and as_dropcolumn are comma lists that filter keys, ignoring case.
        /// </summary>
        public int JsonInsertToTable(object obj, string as_table, string as_option, string as_includecolumn, string as_dropcolumn)
        {
            IEnumerable lis = null;
            string colnames=string.Empty;
            StringBuilder sql = new StringBuilder(256);
            string sqlite=string.Empty;
            DbConnection  con = this.BaseConnection;
            DbTransaction tran = con.BeginTransaction();
            DbCommand    cmd = con.CreateCommand();
            cmd.Transaction = tran;
            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = 999999;
            int li_rows = 0;
            string ls_where = string.Empty;
            // Only SQLite uses the UPDATE option, turning it into insert or replace; for other
            // dialects no delete is generated.
            if(as_option.ToUpper() == "UPDATE")
            {
                switch(DBMS.ToUpper())
                {
                    case "SQLITE":
                        sqlite = " or replace ";
                        as_option = string.Empty;
                        break;
                }
            }

            // A single dictionary is wrapped in an array so the loop below handles both forms.
            if(obj is IDictionary)
            {
                lis = new object[]{obj} as IEnumerable;
            }
            else if(obj is IEnumerable)
            {
                lis = obj as IEnumerable;
            }
            else
            {
                return 0;
            }

            // Both lists are lowercased and wrapped in commas, e.g. "code,Name" becomes
            // ",code,name,".
            if(as_includecolumn!=string.Empty)
                as_includecolumn = ","+as_includecolumn.ToLower()+",";
            if(as_dropcolumn!=string.Empty)
                as_dropcolumn = ","+as_dropcolumn.ToLower()+",";

            // Every element must be a JsonDictionary, or the foreach cast throws; null elements
            // are skipped.
            foreach(JsonDictionary line in lis)
            {
                string ls_coldata = string.Empty;
                // Nothing from the lists is built for a null element, so it adds no row and no
                // count.
                if(line==null)
                    continue;

                StringBuilder ls_insert = new StringBuilder();
                StringBuilder ls_values = new StringBuilder();
                sql = new StringBuilder();
                ls_where = string.Empty;
                foreach(KeyValuePair<string,object> kv in line)
                {
                    string ls_data = string.Empty;
                    if(as_includecolumn!=string.Empty && as_includecolumn.IndexOf(","+kv.Key.ToLower()+",")<0)
                        continue;
                    if(as_dropcolumn!=string.Empty && as_dropcolumn.IndexOf(","+kv.Key.ToLower()+",")>=0)
                        continue;
                    
                    // A comma is added only once the builder already holds something, so the first
                    // column has none.
                    ls_insert.Append(ls_insert.Length>0?",":"");
					ls_values.Append(ls_values.Length>0?",":"");

					// Null becomes SQL null, dates are quoted with milliseconds, and bool becomes
					// 1 or 0. Other value types are written unquoted through ToString, and
					// anything else is quoted.
					if(kv.Value==null)
					{
						ls_data = "null";
					}
					else if(kv.Value is DateTime)
					{
						ls_data = "'"+((DateTime)kv.Value).ToString("yyyy-MM-dd HH:mm:ss.fff")+"'";
					}
					else if(kv.Value is bool)
					{
						ls_data = ((bool)kv.Value)?"1":"0";
					}
					else if(kv.Value is ValueType)
					{
						// Value types such as int and decimal are written as their ToString text
						// with no quotes.
						ls_data = kv.Value.ToString();
					}
					else{
						// Quotes inside text become # and the text is trimmed before quoting.
						// Example: it's becomes 'it#s'.
						ls_data = "'"+kv.Value.ToString().Replace("\'","#").Replace("\"","#").Trim()+"'";
					}
					
					// Only unquoted results can match here, since quoted text begins with a quote.
					if(ls_data.ToLower() == "true")
					{
						ls_data = "1";
					}
					else if(ls_data.ToLower() == "false")
					{
						ls_data = "0";
					}

					// U+E813 is removed from the finished literal.
					ls_data = ls_data.Replace("\uE813","").Trim();
					ls_insert.Append(kv.Key);
					ls_values.Append(ls_data);
                }
                
                // Keys are used as column names exactly as written in the dictionary.
                sql.Append("insert").Append(sqlite).Append(" into ").Append(as_table).Append('(')
                    .Append(ls_insert).Append("  ) ")
                    .Append(" values(").Append(ls_values).Append("  );\n");

                cmd.CommandText  =  sql.ToString();
                
                try
                {
                    cmd.ExecuteNonQuery();
                }catch(Exception ex)
                {
                    // The transaction is rolled back before throwing, so rows inserted earlier are
                    // undone too.
                    tran.Rollback();
					Console.WriteLine(ex.Message);
                    throw new Exception("语法错误:"+sql.ToString());
                    
                }
                // The count includes only rows whose insert ran.
                li_rows++;
            }
            try
            {
                // All rows are committed together.
                tran.Commit();
                return li_rows;
            }
            catch
            {
                tran.Rollback();
                return -1;
            }
        }

        /// <summary>
        /// 优化delete语句的where后的内容
        /// </summary>
        /// <param name="as_sql"></param>
        /// <returns></returns>
        public virtual string OptimizeDeleteIndexes(string as_sql)
        {
            // Reorders the " and " conditions after the first " where " in a delete statement and
            // returns the rebuilt text. Pure equality conditions come first; then conditions with
            // >='200 sort after the others. Then > before the rest, < conditions by their quoted
            // value, and finally quoted values in descending order. Every condition must contain a
            // single quote, because its value is cut from the first quote.
            int li_pos = 0;
            string ls_front = string.Empty;
            string ls_rear = string.Empty;
            List<JsonDictionary> list = new List<JsonDictionary>();
            string ls_array = string.Empty;
            // Everything up to and including " where " is kept as it is.
            li_pos = as_sql.IndexOf(" where ");
            ls_front = as_sql.Substring(0,li_pos+7);
            ls_rear = as_sql.Substring(li_pos+7);
            // Conditions are split on " and " exactly, so a lowercase and with single spaces is
            // required.
            string[] lines = ls_rear.Split(new string[]{" and "},  StringSplitOptions.None);
            foreach(string line in lines)
            {
                JsonDictionary rec = new JsonDictionary();
                rec["line"]=line;
                // value is the text from the first quote on; it is used by the sort keys.
                li_pos = line.IndexOf("'");
                rec["value"]=line.Substring(li_pos);
                list.Add(rec);
            }
            
            // Example: "corpid='A' and d>='2020-01-01' and d<'2020-02-01'" is reordered to
            // "corpid='A' and d<'2020-02-01' and d>='2020-01-01'".
            var ls=list.OrderBy(row=>(row.GetString("line").IndexOf("=")>0 && row.GetString("line").IndexOf(">")<0 && row.GetString("line").IndexOf("<")<0)?0:9)
                .ThenBy(row=>row.GetString("line").IndexOf(">='200")>0?9:1)
                .ThenBy(row=>row.GetString("line").IndexOf(">")>0?0:1)
                .ThenBy(row=>row.GetString("line").IndexOf("<")>0?row.GetString("value"):"zzzzzzzzzzzzzzzzzzzz")
                .ThenByDescending(row=>row.GetString("value"));
            foreach(JsonDictionary rec in ls)
            {
                // Conditions are joined again with " and " in the sorted order.
                ls_array=ls_array+(ls_array==string.Empty?"":" and ")+rec.GetString("line");
            }
            ls_rear = ls_front+ls_array;

            return ls_rear;
        }

        /// <summary>
        /// 打印单据,只包含数据部分
        /// </summary>
        /// <param name="ls_window_name">窗口名</param>
        /// <param name="ls_tbname">单据表名</param>
        /// <param name="ls_dataobjects">相关数据窗口名</param>
        /// <param name="ls_billid">要打印的单据ID</param>
        /// <returns>是否打印成功(异常除外)</returns>
        public bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_billid)
        {
            // No company id. This path ends in the six-argument overload, which throws
            // NotSupportedException.
            return PrintBill(ls_window_name, ls_tbname, ls_dataobjects, "", ls_billid);
        }

        /// <summary>
        /// 打印单据,只包含数据部分
        /// </summary>
        /// <param name="ls_window_name">窗口名</param>
        /// <param name="ls_tbname">单据表名</param>
        /// <param name="ls_dataobjects">相关数据窗口名</param>
        /// <param name="ls_corpid">企业ID</param>
        /// <param name="ls_billid">要打印的单据ID</param>
        /// <returns>是否打印成功(异常除外)</returns>
        public bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_corpid, string ls_billid)
        {
            // Uses the current database; the overload called throws NotSupportedException.
            return PrintBill(ls_window_name, ls_tbname, ls_dataobjects, ls_corpid, ls_billid, Database);
        }

        /// <summary>
        /// 把给定查询结果转换为Insert 语法
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public virtual List<string> SQLBuildInsertFile(string as_dbms,string sql,  string tbname, string filename, string as_dropcolumn, int ai_rows)
        {
            // Runs sql and writes its rows as insert files through DataReaderBuildInsertFile,
            // returning the file list. That overload always uses the MariaDB form and drops nd
            // columns, whatever as_dbms holds. The reader is closed even when building fails.
            IDataReader dr=null;
            List<string> list = null;
            // The default file name goes under Temp in the application path, made unique by the
            // current ticks.
            if(filename==string.Empty)
                filename=NoName.ApplicationPath+"\\Temp\\"+DateTime.Now.Ticks.ToString()+"-"+tbname;
            try
            {
                // With no table name, the name is taken from the query by
                // base_function.gf_get_sqltable.
                if(tbname==string.Empty)
                    tbname=base_function.gf_get_sqltable(sql);
                dr = GetReader(sql);

                // The option is fixed to insert; the retrieve type is empty.
                object obj = DataReaderBuildInsertFile(dr, as_dbms, tbname, filename, "insert", as_dropcolumn, "", ai_rows);
                list = obj as List<string>;
            }catch{
            throw;
            }finally{
                // Closing only an open reader keeps the close from failing if the builder already
                // closed it.
                if(dr!=null && !dr.IsClosed)
                    dr.Close();

            }
            return list;
        }

        /// <summary>
        /// 把给定查询结果转换为Insert 语法
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows)
		{
			// No excluded columns, and nd columns dropped.
			return SQLBuildMariaDBInsertFile(sql,  tbname,  filename,  as_option,  ai_rows, "","");
		}
        
        /// <summary>
        /// 把给定查询结果转换为Insert 语法
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename,string as_option, int ai_rows, string as_dropcolumn)
        {
            // nd columns dropped.
            return SQLBuildMariaDBInsertFile(sql,  tbname,  filename,  as_option,  ai_rows,  as_dropcolumn, "");
        }

        /// <summary>
        /// 把给定查询结果转换为Insert 语法
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename,string as_option, int ai_rows, string as_dropcolumn, string as_includeND)
        {
            // Runs sql and writes its rows as MariaDB insert files, returning the file paths. The
            // table name defaults to the one parsed from the query, and the file name to a unique
            // name in the Temp folder.
            IDataReader dr=null;
            List<string> list = null;
            if(tbname==string.Empty)
                tbname=base_function.gf_get_sqltable(sql);

            // Only the default file name needs the Temp folder, so it is created only in that
            // case.
            if(filename==string.Empty)
            {
                filename=NoName.ApplicationPath+"\\Temp\\"+DateTime.Now.Ticks.ToString()+"_"+new Random().Next(999999).ToString().PadLeft(6,'0')+"_"+tbname;
                // The default name combines ticks, a random six-digit number and the table name,
                // e.g. "...\Temp\638...._004217_goods".
                if(!Directory.Exists(NoName.ApplicationPath+"\\Temp"))
                    Directory.CreateDirectory(NoName.ApplicationPath+"\\Temp");
            }
            
            try
            {
                dr = GetReader(sql);
                // Split size, excluded columns and the nd switch are passed on unchanged.
                list = BuildMariaDBInsertFile(dr, tbname, filename, as_option, ai_rows, as_dropcolumn, as_includeND);
            }catch{
            throw;
            }finally{
                if(dr!=null && !dr.IsClosed)
                    dr.Close();
            }

            return list;
        }
        
        /// <summary>
        /// Reads the "Main" section.
        /// </summary>
        public void SqlcaInitializtion(string iniFile)
        {
             SqlcaInitializtion(iniFile, "Main");
        }

        /// <summary>
        /// The two-argument overload has an empty body, so no settings are read from the file.
        /// </summary>
        public void SqlcaInitializtion(string aIniFile, string section)
        {
        }
		
        /// <summary>
        /// Setting the path first calls SqlcaInitializtion for the Main section, then stores the
        /// path.
        /// </summary>
        public string iniFile
        {
            set
            {
                SqlcaInitializtion(value, "Main");
                __iniFile = value;
            }

            get
            {
                return __iniFile;
            }
        }

        /// <summary>
        /// Selects the connection-string form; "ODBC" and "OLEDB" are the values tested.
        /// </summary>
        public string ConnectionType { get; set; } = "";
        /// <summary>
        /// Dialect name that almost every method switches on; it must be set before Open.
        /// </summary>
        public string DBMS { get; set; }
        public string Server { get; set; }
        public string Port { get; set; }
        string __Database = string.Empty;

        /// <summary>
        /// Changing the name while connected switches the live connection with ChangeDatabase.
        /// Otherwise only the stored name changes, and it is used by the next Open.
        /// </summary>
        public string Database
        {
            get { return __Database; }
            set
            { 
                // The switch happens only for a new name and once the provider type is resolved
                // and the connection is marked open.
                if(value!=__Database && this._dbconn!=null && IsConnected)
                {
                    BaseConnection.ChangeDatabase(value); 
                }
                __Database=value;
            }
        }

        public string ServerIP { get; set; }

        public string Logid { get; set; }
        public string LogPass { get; set; }
        public string DBParm { get; set; }
        public string Driver { get; set; }
        public string OdbcDriver { get; set; }
        public string OleDBDriver { get; set; }
        /// <summary>
        /// Set by DataReaderBuildInsertFile to the number of rows written.
        /// </summary>
        public int RowsAffected { get; set; }

        public string DBFile { get; set; }

        /// <summary>
        /// Set true after a successful Open and false by Close or a failed Open.
        /// </summary>
        public bool IsConnected { get; set; }=false;

        /// <summary>
        /// Provider connection type resolved by dbinit and instantiated by GetConnection.
        /// </summary>
        private Type _dbconn;

        public string AppSecrect { get; set; }

        public Exception LastException { get; set; }

        /// <summary>
        /// 最近一次执行失败的异常(同LastException)
        /// </summary>
        public Exception ex { get => LastException; set => LastException = value; }

        public bool IsWorking { get; set; } = false;

        public string corpid { get; set; } = string.Empty;
        public string organ { get; set; } = string.Empty;

        JsonDictionary config = new JsonDictionary();

        public string CryptType{get;set;}

        public string Certificate {get;set;} = string.Empty;

        public string access_token {get;set;}= string.Empty;

        /// <summary>
        /// Protected access to the resolved provider connection type.
        /// </summary>
        protected Type dbconn
        {
            get { return this._dbconn; }
            set { this._dbconn = value; }
        }

        private Type _dbadapter;

        /// <summary>
        /// Protected access to the provider data adapter type.
        /// </summary>
        protected Type dbadapter
        {
            get { return this._dbadapter; }
            set { this._dbadapter = value; }
        }

        /// <summary>
        /// Updated on each successful Open.
        /// </summary>
        public DateTime ConnectTime { get; set; } = DateTime.Now;

        public string ErrorMessage { get; set; }

        public SQLDbConnection()
		{
		}

		/// <summary>
		/// The argument is passed to Open(string), so it is used as a connection string.
		/// </summary>
		public SQLDbConnection(string name)
		{
			this.Open(name);
		}
		
		/// <summary>
		/// Close also runs when the object is finalized, on the finalizer thread.
		/// </summary>
		~SQLDbConnection()
		{
			this.Close();
		}

        /// <summary>
        /// Opens with a connection string built from the current properties.
        /// </summary>
        public override void Open()
        {
            this.Open(null);
        }
  
        /// <summary>
        /// Resolves the provider types on first use and opens the connection with constr, or with
        /// one built from the properties when constr is empty. For MySQL and MariaDB, session
        /// settings run right after connecting. Any failure, including in those settings, leaves
        /// IsConnected false and rethrows.
        /// </summary>
        public virtual void Open(string constr)
        {
            // Provider types are resolved only once per instance.
            if (this._dbconn == null)
            {
                this.dbinit();
            }

            // The string is built from ConnectionType, DBMS and the server properties.
            if (string.IsNullOrEmpty(constr))
            {
                constr = this.GetConnectionString(ConnectionType,DBMS);
            }

            try
            {
                // The near-unlimited timeout is set before the connection opens.
                this.CommandTimeout=999999;
                base.Open(constr);
                IsConnected = true;
                ConnectTime = DateTime.Now;
                // These settings run through Execute, which splits MySQL scripts on $$; with no $$
                // the four statements go as one command.
                switch(DBMS.ToUpper())
                {
                    case "MARIADB":
                    case "MYSQL":
                        Execute(@"SET @@session.collation_connection = 'gbk_chinese_ci';
SET @@sql_mode=concat(@@sql_mode,',STRICT_TRANS_TABLES');
SET SQL_SAFE_UPDATES = 0;
SET GLOBAL group_concat_max_len=102400;");
                        break;
                }
            }catch
            {
                // The flag is reset before rethrowing so the object does not report a connection
                // it never made.
                IsConnected = false;
                throw;
            }
        }

        public virtual void Open(string iniFile, string seg)
        {
            // A missing file throws before any setting is read.
            if(!File.Exists(iniFile))
                throw new FileNotFoundException();

            this.SqlcaInitializtion(iniFile, seg);
            this.Open(null);
        }

        /// <summary>
        /// Returns an unopened instance with only DBMS set; the caller sets the rest and calls
        /// Open.
        /// </summary>
        public static SQLDbConnection Create(string as_dbms)
        {
            SQLDbConnection conn = null;

            conn = new SQLDbConnection();
            conn.DBMS = as_dbms;
            return conn;
        }

        /// <summary>
        /// Clears IsConnected after the base connection closes.
        /// </summary>
        public override void Close()
        {
            base.Close();
            IsConnected = false;
        }

        public void sAuthen(List<object> apps)
        {
		}

        /// <summary>
        /// 创建指定的数据库连接对象
        /// </summary>
        /// <returns></returns>
        protected override DbConnection GetConnection()
        {
            // Needs the type resolved by dbinit; with a null type CreateInstance throws.
            return Activator.CreateInstance(this.dbconn) as DbConnection;
        }

        /// <summary>
        /// 创建指定的数据库连接对象的数据适配器
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        protected override DbDataAdapter GetDataAdapter(DbCommand command)
        {
            // The adapter is built with the command as its single constructor argument.
            return Activator.CreateInstance(this.dbadapter, new object[] { command }) as DbDataAdapter;
        }

        public virtual string GetConnectionString(string ConnetType, string dbms)
        {
            // For SQLite the DBFile path takes the place of DBParm.
            return GetConnectionString(ConnetType,dbms,this.Server,this.Port,this.Database,this.Logid,this.LogPass,this.DBMS.ToUpper()=="SQLITE"?this.DBFile:this.DBParm,this.Driver);
        }

        /// <summary>
        /// 按数据库类型生成连接字符串
        /// </summary>
        public virtual string GetConnectionString(string ConnetType, string dbms, string ServerName, string ServerPort, string Database, string Logid, string LogPass, string DBParm, string Driver = "")
        {
            string rt = string.Empty;
            // The property ConnectionType decides the branch; any value other than ODBC gives a
            // native provider string.
            if(ConnectionType.ToUpper() != "ODBC")
            {
                switch(dbms.ToUpper())
                {
                    case "MSSQL":
                    case "SQLSERVER":
                    case "MSS":
                        // A server named (local) uses Windows authentication; otherwise a
                        // non-empty port is added after a comma, e.g. "Server=db1,1433".
                        if(ServerName == "(local)")
                            rt = "server=.;database="+Database+";integrated security=SSPI";
                        else
                            rt = "Server="+ServerName+(ServerPort==string.Empty?string.Empty:","+ServerPort)+";uid="+Logid+";pwd="+LogPass+";database="+Database;
                        break;
                    case "ASE":
                        // Without an IP the server name is used, with port 5000 and login sa as
                        // defaults.
                        rt = "Data Source="+(ServerIP==string.Empty?ServerName:ServerIP)+";database="+Database+";charset=cp850;Port="+(ServerPort==string.Empty?"5000":ServerPort)+";UID="+(Logid==string.Empty?"sa":Logid)+";PWD="+LogPass;
                        break;
                    case "SYBASE":
                    case "SYC":
                        rt = "Provider="+(Driver==string.Empty?"Sybase.ASEOLEDBProvider":Driver)+";Data Source="+ServerName+";Initial Catalog="+Database+";User ID="+Logid+";Password="+LogPass;
                        break;
                    case "ORACLE":
                        rt = "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST="+Server+")(PORT="+ServerPort+"))(CONNECT_DATA=(SERVICE_NAME="+Database+")));Persist Security Info=True;User ID="+Logid+";Password="+LogPass+";";
                        break;
                    case "SQLITE":
                        // With no file the result is an empty string.
                        if(DBParm!=string.Empty)
                            rt = string.Format("data source={0}",DBParm);
                        break;
                    case "MARIADB":
                    case "MYSQL":
                    default:
                        // MySQL, MariaDB and any unlisted dialect use this string, which allows
                        // user variables and a large pool.
                        rt = "Data Source="+ServerName+";Port="+ServerPort+";User ID="+Logid+";Password="+LogPass+";Database="+Database+";Allow User Variables=True;Ignore Command Transaction=True;Connection Timeout=15;max pool size=2000;";
                        break;
                }
                return rt;
            }

            // ODBC strings are chosen by the first three letters of DBMS, so "MARIADB" matches
            // "MAR".
            switch(DBMS.Substring(0,3).ToUpper())
            {
                case "SYC":
                    rt = "Driver={Sybase System 11};Srvr="+ServerName+";database="+Database+";uid="+Logid+";pwd="+LogPass;
                    break;
                case "ASE":
                    rt = "Driver={"+(Driver==string.Empty?"SYBASE ASE ODBC Driver":Driver)+"};NetworkAddress="+(ServerIP==string.Empty?ServerName:ServerIP)+","+(ServerPort==string.Empty?"5000":ServerPort)+";Db="+Database+";Uid="+Logid+";Pwd="+LogPass;
                    break;
                case "MSS":
                    rt = "Driver={SQL Server};Server="+ServerName+(ServerPort==string.Empty?string.Empty:","+ServerPort)+";Database="+Database+";Uid="+Logid+";Pwd="+LogPass;
                    break;
                case "ASA":
                    rt = "Driver={"+(Driver==string.Empty?"SQL Anywhere 11":Driver)+"};ENG="+ServerName+";DBN="+Database+";LINKS=tcpip(host="+ServerIP+";port="+ServerPort+";DOBROADCAST=NONE);Uid="+Logid+";Pwd="+LogPass+";log=";
                    break;
                case "ODB":
                    rt = "DSN="+ServerName+";Uid="+Logid+";Pwd="+LogPass;
                    break;
                case "MYS":
                case "MAR":
                    // The MySQL ODBC driver name defaults when Driver is empty.
                    rt = "DRIVER={"+(string.IsNullOrEmpty(Driver)?"MySQL ODBC 5.1 Driver":Driver)+"}; SERVER="+ServerName+";DATABASE="+Database+";UID="+Logid+";PWD="+LogPass+";PORT="+ServerPort+";OPTION=67108864; ";
                    break;
                case "ORA":
                    rt = "Driver={"+(string.IsNullOrEmpty(Driver)?"Microsoft ODBC for Oracle":Driver)+"};Server="+ServerName+";Persist Security Info=False;Trusted_Connection=Yes;UID="+Logid+";PWD="+LogPass;
                    break;
            }
            return rt;
        }

		/// <summary>
		/// Resolves the provider connection and adapter types for DBMS by loading the provider
		/// assembly from the application's base folder. SQLite, Oracle and MySQL/MariaDB are
		/// handled; a missing assembly throws FileNotFoundException. For other dialects and for
		/// ODBC the types stay null.
		/// </summary>
		protected virtual void dbinit()
		{
		    
			string ls_path=string.Empty;
			Assembly asmRunTime=null;
			
			if (this._dbconn == null)
            {
                // Settings are read from the ini file only when DBMS is not yet set and the file
                // exists.
                if(DBMS==null && iniFile!=null && File.Exists(iniFile))
                    SqlcaInitializtion(iniFile);

                // The ODBC branch assigns no provider types.
                if(ConnectionType=="ODBC")
                {
                    switch(DBMS.ToUpper())
                    {
                        case "SYC":
                            break;
                        case "SQLSERVER":
                        case "MSSQL":
                        default:
                            break;
                    }
                }
                else
                {
                    // A null DBMS throws here.
                    switch(DBMS.ToUpper())
                    {
                        case "SQLITE":
                            // The assembly must sit next to the application; it is loaded from
                            // that exact path.
                            ls_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "System.Data.SQLite.dll");
                            if(!File.Exists(ls_path))
                                throw new FileNotFoundException("System.Data.SQLite.dll 不存在");
                            
                            asmRunTime = Assembly.LoadFile(ls_path);
                            _dbconn = asmRunTime.GetType("System.Data.SQLite.SQLiteConnection");
                            _dbadapter = asmRunTime.GetType("System.Data.SQLite.SQLiteDataAdapter");
                            break;
                        case "ORACLE":
                            ls_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Oracle.ManagedDataAccess.dll");
                            if(!File.Exists(ls_path))
                                throw new FileNotFoundException("Oracle.ManagedDataAccess.dll 不存在");
                            
                            asmRunTime = Assembly.LoadFile(ls_path);
                            _dbconn = asmRunTime.GetType("Oracle.ManagedDataAccess.Client.OracleConnection");
                            _dbadapter = asmRunTime.GetType("Oracle.ManagedDataAccess.Client.OracleDataAdapter");
                            break;
                        case "MYSQL":
                        case "MARIADB":
                           ls_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MySql.Data.dll");
                            if(!File.Exists(ls_path))
                                throw new FileNotFoundException("MySql.Data.dll 不存在");
                            
                            asmRunTime = Assembly.LoadFile(ls_path);
                            _dbconn = asmRunTime.GetType("MySql.Data.MySqlClient.MySqlConnection");
                            _dbadapter = asmRunTime.GetType("MySql.Data.MySqlClient.MySqlDataAdapter");
                           break;
                    }
                }
            }
            
            ls_path=string.Empty;
        }

        /// <summary>
        /// Creates a stored-procedure command on BaseConnection; the timeout is set only when
        /// CommandTimeout is non-zero.
        /// </summary>
        protected virtual DbCommand CreateProcedureCommand(string procname)
        {
            DbCommand cmd = this.BaseConnection.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = procname;
            if(CommandTimeout!=0) cmd.CommandTimeout=CommandTimeout;
            return cmd;
        }

        protected virtual bool CreateProcedureReturnParameter(DbCommand cmd)
        {
            DbParameter param = cmd.CreateParameter();
            param.ParameterName = "@result";
            param.DbType = DbType.Int32;
            param.Direction = ParameterDirection.ReturnValue;
            cmd.Parameters.Add(param);
            return true;
        }

        /// <summary>
        /// 生成执行参数
        /// </summary>
        protected virtual object[] CreateProcedureParameters(string procname, JsonDictionary rq)
        {
            // Builds positional argument values for a procedure. They come from the "execute name
            // a,b" or "call name(...)" text first, then from rq by parameter name, with the as_
            // prefix stripped when needed, else null. MySQL and Sybase look up the declared
            // parameters; other dialects return the parsed text values, or null when the text has
            // neither prefix.
            string sql = string.Empty;
            string list = string.Empty;
            string ls_colType = string.Empty;
            int li_len = 0;
            string[] prms = null;

            List<string> parms = new List<string>();
            // The execute form needs a space after the name. Example: "execute dbo.up_x 'a',2"
            // gives name up_x and values a and 2.
            if(procname.StartsWith("execute "))
            {
                sql = procname.Replace("execute ","").Replace("dbo.","");
                li_len = sql.IndexOf(" ");
                procname = sql.Substring(0,li_len);
                list = sql.Substring(li_len+1);
                prms = list.Replace("'","").Split(',');
            }
            else if(procname.StartsWith("call "))
            {
                sql = procname.Replace("\r\n","").Replace("\n","") + ");";
                li_len = sql.IndexOf("(");
                procname = sql.Substring(0,li_len).Replace("call ","");
                list = sql.Substring(li_len+1);
                li_len = sql.IndexOf(")");
                list = list.Substring(0,li_len);
                prms = list.Replace("'","").Split(',');
            }
            sql = string.Empty;
            // A null DBMS throws here.
            switch (DBMS.ToUpper())
            {
                case "MARIADB":
                case "MYSQL":
                    sql = string.Format(
@"SELECT PARAMETER_NAME,DATA_TYPE FROM information_schema.parameters WHERE SPECIFIC_NAME='{0}'
						AND ROUTINE_TYPE='PROCEDURE' AND SPECIFIC_SCHEMA='{1}' ORDER BY ordinal_position",procname,Database);
                    break;
                case "SYBASE":
                case "SYC":
                    sql = string.Format(
@"select b.name from {1}..sysobjects a,{1}..syscolumns b 
							where a.id=b.id and a.type='P' and a.name='{0}' order by b.colid",procname,Database);
                    break;
            }

            // Dialects without a parameter query return the values parsed from the text as they
            // are.
            if(sql!=string.Empty)
            {
                using (IDataReader dr = GetTableReader(sql))
                {
                    int i=0;
                    for(; dr.Read(); i++)
                    {
                        // The second column is read as the data type; it does not affect the
                        // values chosen.
                        ls_colType = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
                        // Positional values fill the first parameters; rq supplies any that
                        // remain.
                        if(prms!=null && i<prms.Length)
                        {
                            parms.Add(prms[i]);
                        }
                        else if(rq!=null && rq.ContainsKey(dr.GetString(0)))
                        {
                            // The as string cast turns values that are not strings, such as
                            // numbers, into null.
                            parms.Add(rq[dr.GetString(0)] as string);
                        }
                        else if(rq!=null && rq.ContainsKey(dr.GetString(0).Replace("as_","")))
                        {
                            parms.Add(rq[dr.GetString(0).Replace("as_","")] as string);
                        }
                        else
                        {
                            parms.Add(null);
                        }
                    }
                }
            }
            else
            {
                return prms;
            }

            // The array has one entry per declared parameter.
            return parms.ToArray();
        }

        /// <summary>
        /// 执行存储过程
        /// </summary>
        public virtual int ExecuteProcedure(string procname, params object[] args)
        {
            // The command is disposed after it runs; the timeout is raised to 999999 seconds.
            using (DbCommand cmd = this.CreateProcedureCommand(procname))
            {
                cmd.CommandTimeout=999999;
                // The return parameter is added before the argument parameters.
                bool ret = this.CreateProcedureReturnParameter(cmd);
                this.CreateProcedureParameters(cmd, procname, args);
                cmd.ExecuteNonQuery();
                // Returns the procedure's return value; a non-integer value would throw at the
                // cast.
                return ret ? (int)cmd.Parameters["@result"].Value : 0;
            }
        }

        /// <summary>
        /// 执行存储过程
        /// </summary>
        public virtual DbDataReader GetProcedureReader(string procname, params object[] args)
        {
            // The command is disposed by using, while the returned reader stays open for the
            // caller.
            using (DbCommand cmd = this.CreateProcedureCommand(procname))
            {
                cmd.CommandTimeout=999999;
                this.CreateProcedureParameters(cmd, procname, args);
                return cmd.ExecuteReader();
            }
        }

        /// <summary>
        /// Copies the connection settings, credentials included, into a new unopened instance;
        /// connection state and transaction are not copied.
        /// </summary>
        public virtual object Clone()
        {
            SQLDbConnection connection = new SQLDbConnection();

            connection.ConnectionType = this.ConnectionType;
            connection.DBMS = this.DBMS;
            connection.Driver=this.Driver;
            connection.OdbcDriver = this.OdbcDriver;
            connection.OleDBDriver = this.OleDBDriver;
            connection.Server = this.Server;
            connection.ServerIP = this.ServerIP;
            connection.Port = this.Port;
            connection.Logid = this.Logid;
            connection.LogPass = this.LogPass;
            // The copy is not connected, so the Database setter only stores the name.
            connection.Database = this.Database;
            connection.DBFile = this.DBFile;
            connection.ConnectionString = this.ConnectionString;
            connection.DBParm = this.DBParm;

            return connection;
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="sql"></param>
		/// <param name="args"></param>
		/// <returns></returns>
         public object GetObject(string format, params object[] args)
         {
             // string.Format always runs here, even without arguments, so literal braces in the
             // SQL must be doubled.
             return this.GetObject(string.Format(format, args));
         }

         /// <summary>
        /// 读取数据
        /// </summary>
        /// <param name="sql"></param>
		/// <returns></returns>
         public object GetObject(string sql)
         {
			// Returns the first column of the first row. On the listed connection-loss messages it
			// logs, tries Open, waits 300 ms and returns null. Other errors are logged and
			// rethrown.
			int i=0;
			
			while(i<1)
			{
            try
            {
                using (DbCommand cmd = this.BaseConnection.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = sql;
                    cmd.CommandTimeout=999999;
                    if(CommandTimeout!=0) cmd.CommandTimeout=CommandTimeout;
					LogWriter.d(sql, "SQL");
                    // Each query is written to the debug log under the SQL tag before it runs.
                    return cmd.ExecuteScalar();
                }
            }catch(Exception e){
				if(e.Message.IndexOf("您的主机中的软件中止了一个已建立的连接")>=0 || e.Message.IndexOf("Connection must be valid and open")>=0
					 || e.Message.IndexOf("Connection must be Open")>=0 || e.Message.IndexOf("Failed to read the result set")>0 || e.Message.IndexOf("Broken pipe")>=0)
				{
                    ErrorLog.save_exception(new Exception("数据库读取失败1。(1619160422):\r\n"+sql+"\r\n----"+BaseConnection.DataSource+"\r\n"+e.Message+"\r\n"+e.StackTrace));
					try{
						Open();
					}catch{}
					i++;

                    Thread.Sleep(300);
					continue;
				}
				else
				{
					ErrorLog.save_exception(new Exception("数据库读取失败2。(1619160422):\r\n"+sql+"\r\n----"+BaseConnection.DataSource+"\r\n"+e.Message+"\r\n"+e.StackTrace));
					throw;
				}
			}
			}
                // Reached only after the connection-loss branch.
                return null;
         }

         /// <summary>
         /// Null or DBNull gives 0. Int64, decimal and double are cast down, and decimal and double
         /// lose their fraction, e.g. 3.9 becomes 3. Any other type must already be Int32, or the
         /// unboxing throws InvalidCastException.
         /// </summary>
         public int GetInt32(string sql)
         {
             object obj = GetObject(sql);
             if (obj == null || obj is DBNull)
                 return 0;
             else if (obj is Int64)
                 return (int)(Int64)obj;
             else if(obj is decimal)
                 return (int)(decimal)obj;
             else if(obj is double)
                 return (int)(double)obj;
             else
                 return (int)obj;
         }

         public int GetInt32(string format, params object[] args)
         {
            return GetInt32(string.Format(format, args));
         }

         /// <summary>
         /// Null or DBNull gives 0; UInt64, Int32 and UInt32 are converted, and anything else must
         /// be Int64 or the unboxing throws.
         /// </summary>
         public Int64 GetInt64(string sql)
         {
             object obj = GetObject(sql);
             if (obj == null || obj is DBNull)
                 return 0;
             else if (obj is UInt64)
                 return (Int64)(UInt64)obj;
             else if(obj is Int32)
                 return (int)obj;
             else if(obj is UInt32)
                 return (UInt32)obj;
             else
                 return (Int64)obj;
         }

         public Int64 GetInt64(string format, params object[] args)
         {
             return GetInt64(string.Format(format, args));
         }

         /// <summary>
         /// Null or DBNull gives 0, decimal is converted, and anything else must already be double,
         /// so a float or int result throws.
         /// </summary>
         public double GetDouble(string sql)
         {
             object obj = GetObject(sql);
             if (obj == null || obj is DBNull)
                 return 0;
             else if (obj is decimal)
                 return (double)(double)(decimal)obj;
             else
                 return (double)obj;
         }

         public double GetDouble(string format, params object[] args)
         {
             return GetDouble(string.Format(format, args));
         }

         /// <summary>
         /// Integers are converted through their text, e.g. 42 to 42m, and double by a cast.
         /// Anything else must already be decimal.
         /// </summary>
         public decimal GetDecimal(string sql)
         {
             object obj = GetObject(sql);
             if (obj == null || obj is DBNull)
                 return decimal.Zero;
             else if ((obj is Int64) || (obj is Int32) || (obj is Int16) || (obj is int))
                return decimal.Parse(obj.ToString());
             else if (obj is double)
                 return (decimal)(double)obj;
             else
                 return (decimal)obj;
         }

         public decimal GetDecimal(string format, params object[] args)
         {
            return GetDecimal(string.Format(format, args));
         }

        public string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys)
        {
            // Uses the current database.
            return SQLToDeleteAndInsertIntoTable(ls_sql, DBMS, ls_table,as_keys, Database);
        }

        public string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys, string as_database)
        {
            // The type string picks the delete-and-insert conversion.
            return SQLToInsertIntoTable(ls_sql, DBMS, ls_table,as_keys,as_database,"SQLToDeleteAndInsertIntoTable");
        }

        public string SQLToInsertIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys)
        {
            return SQLToInsertIntoTable(ls_sql,as_dbms,ls_table,as_keys,Database);
        }

        public string SQLToInsertIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys, string as_database)
        {
            // The type string picks plain inserts.
            return SQLToInsertIntoTable(ls_sql, as_dbms,ls_table,as_keys,as_database, "SQLToInsertIntoTable");
        }

        /// <summary>
        /// Runs as_sql and converts its rows into a script chosen by as_type, ignoring case. With a
        /// null reader it logs and returns an empty string. as_database does not affect the query,
        /// which runs against the current database.
        /// </summary>
        public string SQLToInsertIntoTable(string as_sql, string as_dbms, string as_tbname, string as_keys, string as_database, string as_type)
        {
            IDataReader dr = null;
			string rs=string.Empty;
			
			// The reader is disposed at the end of the block, after the script has been built.
			using(DbDataReader dr2=GetReader(as_sql))
			{
            dr = dr2;
            // GetReader returns null after a connection-loss error.
            if(dr==null)
            {
                ErrorLog.save_exception(new Exception("SQLToInsertIntoTable Is null:"+as_sql));
                return string.Empty;
            }

            // Delete-and-insert uses insert or replace on SQLite, a multi-row replace that skips
            // nd on MySQL/MariaDB, and delete by key then insert elsewhere.
            switch(as_type.ToUpper())
            {
                case "SQLTODELETEANDINSERTINTOTABLE":
                    switch(as_dbms.ToUpper())
                    {
                        case "SQLITE":
                            rs = DataReaderToDeleteAndInsertSQLiteSQL(dr, as_tbname, as_keys);
                            break;
						case "MARIADB":
                        case "MYSQL":
                            // The option turns into "replace", and ",nd," is excluded.
                            rs = BuildMariaDBInsertStatement(dr, as_tbname,"update=replace&&without=,nd,");
                            break;
                        default:
                            rs = DataReaderToDeleteAndInsertSQL(dr, as_tbname, as_keys);
                            break;
                    }
                    break;
				case "SQLTOINSERTINTOMARIADBTABLE":
					rs = BuildMariaDBInsertStatement(dr,as_tbname,"insert");
					break;
                case "SQLTOINSERTINTOTABLE":
                    // The dbms option matters only for "dbms=syc", which removes the ";"
                    // terminators.
                    rs = DataReaderToInsertSQL(dr, as_tbname,"dbms="+as_dbms);
                    break;
                default:
                    rs = DataReaderToInsertSQL(dr,as_tbname, "dbms="+as_dbms);
                    break;
			}
			}
			
			return rs;
        }

        public string SQLToReplaceIntoTable(string ls_sql, string ls_table, string as_keys)
        {
            // Uses the connection's dialect and current database, in the delete-and-insert form.
            return SQLToInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, Database, "SQLTODELETEANDINSERTINTOTABLE");
        }

        public string SQLToReplaceIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys)
        {
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, Database, "SQLTODELETEANDINSERTINTOTABLE");
        }

        public string SQLToReplaceIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys, string as_database)
        {
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, as_database, "SQLTODELETEANDINSERTINTOTABLE");
        }
		
		/// <summary>
        /// 表结构转换保存，这是一个XML模式的文件
        /// 采用流的方式读数据，不会造成内存过度消耗
        /// 能用来导出海量的数据，但如果是并发情况则不适用。
        /// 如果是大数据量传输，则要调用者先行阻止并发
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="id_column"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public virtual string SQLToXmlFile(string sql, string id_column, string filename)
        {
            // Writes the query result to an XML file and returns the file name. A root element
            // holds one record element per row, with one child per column named by the lowercased
            // column name. The column named id_column is replaced by a 1-based row counter. Rows
            // are streamed, so memory use stays flat.
            IDataReader dr=null;
			string s2=string.Empty;
			string value=string.Empty;
			int id=1;
			string colName=string.Empty;
			FileStream fs=null;
			StreamWriter sWriter=null;
			string output=string.Empty;
			string encoding="UTF-8";
			
			// Lowercased so it can be compared with the lowercased column names.
			id_column = id_column.ToLower();
			try{
            // Any existing file is deleted first, so the new file starts empty.
            if(System.IO.File.Exists(filename))
                System.IO.File.Delete(filename);

            fs = new FileStream(filename, FileMode.OpenOrCreate);
            sWriter = new StreamWriter(fs);

            //写文件头
            output=string.Format("<?xml version=\"1.0\" encoding=\"{0}\"?>\r\n<SCSAT-EI>",encoding);
            // The XML declaration and the opening root element are written before the query runs.
            sWriter.WriteLine(output);

            // GetReader can return null after a connection-loss error, and then Read throws inside
            // the try.
            dr = this.GetReader(sql);
            
            while(dr.Read())
            {
                output="\t<record>\r\n";
                for(int i=0;i<dr.FieldCount;i++)
                {
                    colName = dr.GetName(i).ToLower();
                    // Example: with id_column "id", rows get 1, 2, 3 in that element whatever the
                    // database holds.
                    if(colName == id_column)
                    {
                        value = id.ToString();
                    }
                    else
                    {
                        s2 = dr.GetFieldType(i).ToString().ToLower();

                        switch(s2)
                        {
                            case "system.datetime":
                            case "datetime":
                                value = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                break;
                            case "system.date":
                            case "date":
                                value = dr.IsDBNull(i)?"null":dr.GetDateTime(i).ToString("yyyy-MM-dd");
                                break;
                            case "system.boolean":
                            case "boolean":
                                value = dr.IsDBNull(i)?"0":(dr.GetBoolean(i)?1:0).ToString();
                                break;
                            default:
                                value = dr.IsDBNull(i)?"null":dr[i].ToString().Replace("'","").Replace("\"","");
                                break;
                        }

                        if (value == "True")
                            value = "1";
                        if (value == "False")
                            value = "0";

                        value = value.Replace("\r","").Replace("\n","").Replace("\uE813","").Replace(@"\",@"\\");
                    }
                    // Values are placed between the tags as they are, with no XML escaping.
                    output += string.Format("\t\t<{0}>{1}</{0}>\r\n",colName,value);
                }
                output +="\t</record>";
                sWriter.WriteLine(output);
                // The counter goes up per row, not per database id.
                id++;
            }

            //转完，写下XML脚
            output="</SCSAT-EI>";
            sWriter.WriteLine(output);

            // Flushing before the finally makes sure the closing root element reaches the file.
            sWriter.Flush();
			}catch{
			throw;
			}finally{
				// The reader and streams are closed on both success and failure; errors while
				// closing are ignored.
				if(dr!=null && !dr.IsClosed)
					dr.Close();
				try{
					if(sWriter!=null)
						sWriter.Close();
					if(fs!=null)
						fs.Close();
				}catch{
				}
			}
            return filename;
        }

        /// <summary>
        /// Uses the current database.
        /// </summary>
        public virtual bool TBColumnExists(string tbname,string colname)
        {
            return TBColumnExists(Database,tbname,colname);
        }

        /// <summary>
        /// Reports whether a table has a column by running a dialect-specific query and checking
        /// that it returns a row. An empty dbname means the current database, and any error gives
        /// false.
        /// </summary>
        public virtual bool TBColumnExists(string dbname, string tbname, string colname)
        {
            string as_sql = string.Empty;
            bool bl_rt = false;
            if(dbname == string.Empty)
                dbname = Database;
			
            switch(DBMS.ToUpper())
            {
                case "SQLITE":
                    // SQLite looks for the column name followed by a space in the table's CREATE
                    // text, trying the name as given, in upper case and in lower case.
                    as_sql = string.Format(@"select name from sqlite_master 
                        where type='table' and (name='{0}' or name='{1}' or name='{2}') 
                            and (sql like '%{3} %' or sql like '%{4} %' or sql like '%{5} %')",
                                tbname,tbname.ToUpper(),tbname.ToLower(),colname,colname.ToUpper(),colname.ToLower());
					break;
                case "MARIADB":
                case "MYSQL":
					// For MySQL and MariaDB the query reads tables named sysobjects and syscolumns
					// inside that database.
					as_sql = string.Format(@"select 1 from {0}.sysobjects sysobjects,{0}.syscolumns syscolumns 
                            where sysobjects.name='{1}' and syscolumns.id=sysobjects.id and syscolumns.name='{2}'",
                                        dbname,tbname,colname);
					break;
                default:
					as_sql = string.Format(@"select 1 from {0}..sysobjects sysobjects,{0}..syscolumns syscolumns 
                            where sysobjects.name='{1}' and syscolumns.id=sysobjects.id and syscolumns.name='{2}'",
                                        dbname,tbname,colname);
                    break;
            }
			
			if(as_sql==string.Empty)
                return false;

            IDataReader dr = null;
            try
            {
                // Errors from the query are swallowed and the result stays false.
                dr = GetReader(as_sql);
                // One row is enough; the value itself is not read.
                bl_rt = dr.Read();
            }catch
            { 
            }finally{
				try{
				dr.Close();
				}catch{}
			}

            return bl_rt;
        }

        /// <summary>
        /// No item label.
        /// </summary>
        public virtual bool UpdataToServer(object obj)
        {
            return this.UpdataToServer(obj, "");
        }

        /// <summary>
        /// 直连数据库时，SQL语句直接在本库以事务方式执行
        /// </summary>
        public bool UpdataToServer(object obj, string item)
        {
            // A string is run as one statement in its own transaction; the result tells whether it
            // succeeded.
            if (obj is string)
                return ExecuteSQLTransaction(obj as string);
            // Any non-string payload is rejected, with the item label in the message.
            throw new NotSupportedException("直连数据库不支持此上传:" + item);
        }

        /// <summary>
        /// 本地目录下是否有符合过滤器、且在最后修订时间之后的文件
        /// </summary>
        public bool GetDirectoryFileList(string as_path)
        {
            // Any file name, from the earliest default date.
            return GetDirectoryFileList(as_path, "*.*");
        }

        public bool GetDirectoryFileList(string as_path, string as_filter)
        {
            // The 1970 default counts every file.
            return GetDirectoryFileList(as_path, as_filter, "1970-01-01");
        }

        public bool GetDirectoryFileList(string as_path, string as_filter, string as_lastdate)
        {
            // A missing folder gives false.
            if (!Directory.Exists(as_path)) return false;
            // The date text is parsed with the current culture; invalid text throws
            // FormatException.
            DateTime lastdate = DateTime.Parse(as_lastdate);
            // True as soon as one file matching the filter was written on or after the date.
            return new DirectoryInfo(as_path).GetFiles(as_filter).Any(fi => fi.LastWriteTime >= lastdate);
        }

        public bool GetExcelTemplate(string as_corpid)
        {
            return GetExcelTemplate(as_corpid, "");
        }

        public bool GetExcelTemplate(string as_corpid, string as_lastdate)
        {
            return GetExcelTemplate(as_corpid, as_lastdate, "");
        }

        public bool GetExcelTemplate(string as_corpid, string as_lastdate, string as_path)
        {
            // Always false; no template is fetched.
            bool lb_return = false;
            return lb_return;
        }

        public string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm)
        {
            return GetRetrieveFile(as_window_name, as_Library, as_dwname, as_database, as_parm, "");
        }

        public string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm, string as_target_file)
        {
            // Returns the target file name as passed.
            return as_target_file;
        }

        public string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, JsonDictionary rq)
        {
            // Always an empty string.
            return string.Empty;
        }

        /// <summary>
        /// 直连数据库没有文件服务
        /// </summary>
        public System.Threading.Tasks.Task<Tero.TeroResponse> GetFileAsync(string filetype, string serverfilename, string localfilename, Action<Tero.TeroResponse.ProgressStage, long> progress = null)
        {
            // Throws for every call.
            throw new NotSupportedException("直连数据库不支持GetFileAsync");
        }

        /// <summary>
        /// 以下功能由服务器提供，直连数据库时不可用
        /// </summary>
        public bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_corpid, string ls_billid, string as_database)
        {
            // Both shorter PrintBill overloads end here and throw.
            throw new NotSupportedException("直连数据库不支持PrintBill");
        }

        public string GetCardMoney(string jsstr)
        {
            throw new NotSupportedException("直连数据库不支持GetCardMoney");
        }

        public string GetCommodityInfo(JsonDictionary js)
        {
            throw new NotSupportedException("直连数据库不支持GetCommodityInfo");
        }

        public string GetCommodityList(JsonDictionary js)
        {
            throw new NotSupportedException("直连数据库不支持GetCommodityList");
        }

        public string GetVipCardsList(JsonDictionary rq)
        {
            throw new NotSupportedException("直连数据库不支持GetVipCardsList");
        }

        public string MobileRequest(JsonDictionary rq)
        {
            throw new NotSupportedException("直连数据库不支持MobileRequest");
        }

        public string OnlinePay(string jsstr)
        {
            throw new NotSupportedException("直连数据库不支持OnlinePay");
        }

        public string OnlinePayCancel(string jsstr)
        {
            throw new NotSupportedException("直连数据库不支持OnlinePayCancel");
        }

        public string GetOnlinePayResult(string jsstr)
        {
            throw new NotSupportedException("直连数据库不支持GetOnlinePayResult");
        }

        public string GetServiceProperty(string as_item)
        {
            return GetServiceProperty(as_item, "");
        }

        public string GetServiceProperty(string as_item, string as_key)
        {
            throw new NotSupportedException("直连数据库不支持GetServiceProperty");
        }

        public object ServiceInvoke(string func, object obj = null)
        {
            throw new NotSupportedException("直连数据库不支持ServiceInvoke:" + func);
        }

        public bool UploadFile(string filename)
        {
            // No type and no parameter.
            return this.UploadFile(filename, "",null);
        }

        public bool UploadFile(string LocalFile, string as_type, object parm)
        {
            // Returns true without reading or sending the file.
            bool rt = true;
            return rt;
        }
	}
}
