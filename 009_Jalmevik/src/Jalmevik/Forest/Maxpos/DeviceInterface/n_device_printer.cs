/*
 * Builds sales receipts and other slips from template files and database rows, and sends them to a
 * printer through a background print queue. Templates are read once per path into _templates.
 * Their placeholders, such as {item,align,width} and bracketed markers like [Header], are then
 * filled with values sized to fixed column widths, where characters above code 127 count as two
 * columns. uf_printbill assembles a full receipt by calling the header, detail, total, balance,
 * integral, rebate, footer and coupon builders; each builder either queries the sales tables by
 * sale id through sqlca or reads a dictionary from the caller. The printing methods pass their
 * output to uf_print_text, which fills PrinterCutInfo on first use and hands the data to Print;
 * Print chains the write onto __PrintTask under __PrinterJob. Nearly every method reads SYS, so it
 * must be set before use, and Print(string) writes through the printer that Open created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    /// <summary>
    /// Printer device with template-filling and printing methods. GetDevice chooses the concrete
    /// type by device name, and the virtual Open, uf_print_text and Print members can be overridden
    /// by derived types to change how output reaches the hardware.
    /// </summary>
    public class n_device_printer
    {
        /// <summary>
        /// ESC (27) begins the byte commands built by linemargin and resetlinespacing and the cut
        /// and feed strings used below; GS (29) begins the cut strings.
        /// </summary>
        public static readonly byte ESC = 27;
        public static readonly byte GS = 29;

        /// <summary>
        /// Created in Open and used by Print(string) and Close. It stays null until Open runs,
        /// which is the case for the fallback object GetDevice returns when creating the named type
        /// fails.
        /// </summary>
        private TALLEBEX.SysPrinter _printer;

        /// <summary>
        /// Returns the parent's key_function, or null when iw_parent is not set.
        /// </summary>
        public key_function Fun
        {
            get
            {
                return iw_parent?.Fun;
            }
        }

        public string DeviceName = string.Empty;
        public string DevicePort = "NUL";
        public MaxposInterface iw_parent = null;
        public sys_profile SYS = null;
        public SQLDbConnection sqlca = null;
        /// <summary>
        /// Template cache keyed by file path, or by whatever string uf_get_PrnDetail was given.
        /// Nothing here removes entries, so an edited template file is read again only by a new
        /// instance or when its cached text is empty.
        /// </summary>
        public g.xdic _templates = new g.xdic();
        /// <summary>
        /// Coupon rows that uf_printbill hands to uf_print_salefq for the [送券信息] section; null or
        /// an empty list leaves that section blank.
        /// </summary>
        public List<g.xdic> sf = null;
        public int baud = 9600;
        /// <summary>
        /// Cut command that Print appends when CutPaper is set. It is null until the first
        /// uf_print_text call fills it from SYS.PrinterDeviceType, and is kept after that.
        /// </summary>
        public string PrinterCutInfo = null;
        public object __DeviceLocker = null;
        /// <summary>
        /// Lock object that makes reading and replacing __PrintTask one step, so two threads
        /// calling Print cannot both chain onto the same task.
        /// </summary>
        public object __PrinterJob = new object();
        /// <summary>
        /// Tail of the print queue. It starts completed so the first job runs at once, and each
        /// Print call replaces it with a continuation of the previous tail.
        /// </summary>
        private Task __PrintTask = Task.CompletedTask;
        public string PrinterType = string.Empty;
        public bool IsOpen = false;

        public n_device_printer()
        {
        }

        /// <summary>
        /// Closes the printer when the object is collected; Close does nothing when Open never ran.
        /// </summary>
        ~n_device_printer()
        {
            Close();
        }

        /// <summary>
        /// Same as the three-argument overload with an empty printer mode.
        /// </summary>
        public static n_device_printer GetDevice(string devname, string as_port)
        {
            return GetDevice("", devname, as_port);
        }

        /// <summary>
        /// Maps a device name to a type name in this namespace, creates that type by name and opens
        /// it. The name is upper-cased first, so Latin names match in any case. Names outside the
        /// list use this base class. Any exception from creation or Open is swallowed, and the
        /// method then returns the plain object made on the first line, which was never opened and
        /// has a null _printer.
        /// </summary>
        public static n_device_printer GetDevice(string printer_mode, string devname, string as_port)
        {
            n_device_printer device = new n_device_printer();
            string typeName;
            switch (devname.ToUpper())
            {
                case "HISENSE":
                case "海信":
                    typeName = "n_device_printer_Hisense";
                    break;
                case "有安":
                case "辉宏":
                    typeName = "n_device_printer_hr3x";
                    break;
                case "中科英泰":
                    typeName = "n_device_printer_zkyt";
                    break;
                default:
                    typeName = "n_device_printer";
                    break;
            }
            try
            {
                // A null assembly name makes Activator search the executing assembly. The full
                // name is the namespace plus the lower-cased type name, and the returned handle
                // must be unwrapped to get the object.
                System.Runtime.Remoting.ObjectHandle handle = Activator.CreateInstance((string)null, "Jalmevik.Forest.Maxpos.DeviceInterface." + typeName.ToLower());
                object instance = handle.Unwrap();
                // Only an n_device_printer, or a type derived from it, replaces the fallback. Any
                // other object is dropped, and the unopened fallback is returned.
                if (instance is n_device_printer)
                {
                    device = instance as n_device_printer;
                    device.DeviceName = devname;
                    device.Open();
                }
            }
            catch
            {
            }
            return device;
        }

        /// <summary>
        /// Creates a WindowsPrinter and opens it with a null name. Derived types can override this
        /// to open other hardware.
        /// </summary>
        public virtual void Open()
        {
            _printer = new Velvovio.Uni.Devices.Windows.WindowsPrinter();
            _printer.Open((string)null);
        }

        public void Close()
        {
            _printer?.Close();
        }

        /// <summary>
        /// Picks the cut string for a printer model. The first listed model gets GS, 'V' and the
        /// character '1'. OTHER or an empty model gets no cut. Every other model gets GS, 'V' and
        /// the byte value 1. An empty argument falls back to SYS.PrinterDeviceType, and the match
        /// ignores case through ToUpper. uf_print_cut uses its own, different table.
        /// </summary>
        private string GetPrinterCutInfo(string deviceType = "")
        {
            if (deviceType == string.Empty) deviceType = SYS.PrinterDeviceType;
            switch (deviceType.ToUpper())
            {
                case "XP-58C":
                    return "\u001DV1";
                case "OTHER":
                case "":
                    return string.Empty;
                default:
                    return "\u001DV\u0001";
            }
        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling backslashes and then single
        /// quotes, so a'b\c becomes a''b\\c. A null value gives an empty string.
        /// </summary>
        private static string SqlText(object value)
        {
            return (Convert.ToString(value) ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Fills a text template from a dictionary. Each entry whose value is a list of
        /// dictionaries expands a repeat block &lt;key&gt;…&lt;/key&gt;: the block's inner line is
        /// filled once per row. Every other {key} placeholder is then filled from the top-level
        /// dictionary. The argument can be a path or the template text itself.
        /// </summary>
        public static string uf_format_text(string tmpFile, g.xdic dic)
        {
            string text;
            StringBuilder rows = new StringBuilder();
            // A path to an existing file is read. Otherwise an argument longer than 30 characters
            // is taken as the template text, and a shorter one that is not a file gives an empty
            // result.
            if (File.Exists(tmpFile))
            {
                text = base_function.ReadAllFormatText(tmpFile);
            }
            else if (tmpFile.Length > 30)
            {
                text = tmpFile;
            }
            else
            {
                return string.Empty;
            }
            // Strings are IEnumerable too, so string values also reach the tag search; any entry
            // whose tag pair is not found is skipped.
            foreach (KeyValuePair<string, object> item in (Dictionary<string, object>)dic)
            {
                if (!(item.Value is IEnumerable)) continue;
                // Tags are searched with the key lower-cased, so the template must write
                // repeat-block tag names in lower case.
                int start = text.IndexOf("<" + item.Key.ToLower() + ">");
                int end = text.IndexOf("</" + item.Key.ToLower() + ">");
                if (start < 0 || end < 0) continue;
                // The block runs from the opening tag to the end of the closing tag. Its length is
                // end - start plus the closing tag's length, which is key length + 3 for "</" and
                // ">".
                string block = text.Substring(start, end - start + item.Key.Length + 3);
                rows.Length = 0;
                foreach (g.xdic row in item.Value as IEnumerable)
                {
                    // The inner line drops the opening tag plus 2 characters and the closing tag
                    // plus the 2 characters before it, so a two-character line break (CRLF) must
                    // follow <key> and precede </key>. For key items, the text <items> CRLF X CRLF
                    // </items> is 20 characters, and Substring(9, 20 - 19) gives X.
                    string line = block.Substring(item.Key.Length + 4, block.Length - (item.Key.Length + 2 + item.Key.Length + 3 + 4));
                    rows.AppendLine(ReplaceFields(line, row));
                }
                // Removes the line break AppendLine added after the last row (two characters on
                // Windows), so the block's own surrounding layout is kept.
                if (rows.Length >= 2) rows.Length = rows.Length - 2;
                text = text.Replace(block, rows.ToString());
            }
            // Placeholders outside the blocks are filled last, after the blocks have been expanded
            // with their row values.
            return ReplaceFields(text, dic);
        }

        /// <summary>
        /// Replaces each {key} or {key,align,width} placeholder with the dictionary's value for
        /// key, formatted by type and fitted to width display columns. A key that is missing prints
        /// its own name. With three comma parts the value is padded or cut to the width; otherwise
        /// it is only trimmed. Example: {qty,R,6} with the int 12 gives four spaces then 12.
        /// </summary>
        private static string ReplaceFields(string tmpFile, g.xdic rs)
        {
            string result = tmpFile;
            // Splitting on } and taking each piece from its first { yields each placeholder in
            // turn. The scan runs over the original pieces, so values containing braces are never
            // scanned again.
            string[] parts = result.Split('}');
            foreach (string part in parts)
            {
                int start = part.IndexOf("{");
                if (start < 0) continue;
                string field = part.Substring(start) + "}";
                string inner = field.Substring(1, field.Length - 2);
                // Only exactly three comma parts give an alignment and a width. Any other count
                // keeps the whole inner text as the key with width 0, which trims the value
                // instead of padding it.
                string[] options = inner.Split(',');
                string key = inner;
                string alignment;
                int width;
                string value;
                if (options.Length == 3)
                {
                    string upper = options[1].ToUpper();
                    // Alignment letters are compared upper-cased; anything other than C, R or T is
                    // treated as left (L).
                    alignment = upper == "C" || upper == "R" || upper == "T" ? upper : "L";
                    // int.Parse throws when the width part is not a number.
                    width = int.Parse(options[2]);
                    key = options[0];
                }
                else
                {
                    alignment = "L";
                    width = 0;
                }
                if (((Dictionary<string, object>)rs).ContainsKey(key))
                {
                    // Values are formatted by runtime type: DateTime as yyyy-MM-dd HH:mm:ss, int
                    // and long with no decimals, decimal and double with two decimals, and
                    // anything else through GetString.
                    if (rs[key] is DateTime)
                        value = rs.GetDateTime(key).ToString("yyyy-MM-dd HH:mm:ss");
                    else if (rs[key] is int || rs[key] is long)
                        value = rs.GetDecimal(key).ToString("0");
                    else if (rs[key] is decimal || rs[key] is double)
                        value = rs.GetDecimal(key).ToString("0.00");
                    else
                        value = rs.GetString(key);
                }
                else
                {
                    // A key missing from the dictionary prints the key itself, so {abc} becomes
                    // abc.
                    value = key;
                }
                if (width > 0)
                {
                    int length = GetStringWidthLength(value);
                    // Values as wide as the field or wider are cut with GetSubstring; narrower
                    // ones are padded according to the alignment.
                    if (!(length < width))
                    {
                        value = GetSubstring(value, width);
                    }
                    else
                    {
                        switch (alignment)
                        {
                            case "R":
                                value = new string(' ', width - length) + value;
                                break;
                            case "C":
                                // Centering pads both sides by half the gap rounded down, so an
                                // odd gap leaves the result one column short: width 10 with abc
                                // gives 3 + 3 + 3 = 9 columns.
                                string pad = new string(' ', (width - length) / 2);
                                value = pad + value + pad;
                                break;
                            case "T":
                                value = value.Trim();
                                break;
                            default:
                                value += new string(' ', width - length);
                                break;
                        }
                    }
                }
                else
                {
                    // Without a width the value is only trimmed.
                    value = value.Trim();
                }
                // Replace changes every copy of the same placeholder in one step.
                result = result.Replace(field, value);
            }
            return result;
        }

        /// <summary>
        /// Parses a template into one n_style per {item,align,length} or {item,align,length:prec}
        /// placeholder. The argument is looked up in _templates first. If it is not cached, it is
        /// read as a file and cached under that path; otherwise it is used as the template text
        /// itself. Callers pass both file paths and already-filled text.
        /// </summary>
        public List<n_style> uf_get_PrnDetail(string FileName)
        {
            List<n_style> styles = new List<n_style>();
            string text = _templates.GetString(FileName);
            if (text == null || text == string.Empty)
            {
                if (File.Exists(FileName))
                {
                    text = base_function.ReadAllFormatText(FileName);
                    _templates[FileName] = text;
                }
                else
                {
                    text = FileName;
                }
            }
            // Line breaks are removed before parsing, so a placeholder broken across lines yields
            // a Text that no longer matches the caller's unflattened template.
            text = text.Replace("\r\n", "");
            text = text.Replace("\n", "");
            foreach (string part in text.Split('}'))
            {
                if (part == string.Empty) continue;
                int start = part.IndexOf("{");
                if (start < 0) continue;
                n_style style = new n_style();
                // Text starts at the first { of the piece and gets its } back below, so it equals
                // the placeholder as written and can be passed straight to Replace.
                style.Text = part.Substring(start);
                // Each placeholder here needs at least three comma parts; fewer make fields[1] or
                // fields[2] throw. Any simple {name} markers must therefore be replaced before the
                // text reaches this method.
                string[] fields = style.Text.Split(',');
                style.Item = fields[0].Substring(1);
                style.Alignment = fields[1];
                string length = fields[2].Trim();
                // A colon in the length part splits it into width and decimal places: 10:3 gives
                // Length 10 and Prec 3. uf_print_detail uses Prec for quantities.
                if (length.IndexOf(":") > 0)
                {
                    int colon = length.IndexOf(":");
                    style.Length = int.Parse(length.Substring(0, colon));
                    style.Prec = int.Parse(length.Substring(colon + 1).Trim());
                }
                else
                {
                    style.Length = int.Parse(fields[2]);
                }
                style.Text += "}";
                styles.Add(style);
            }
            return styles;
        }

        /// <summary>
        /// Fits a value to the style's width in display columns. Values that are as wide or wider
        /// are cut by GetSubstring; narrower ones are right-aligned, centred, trimmed or
        /// left-aligned according to Alignment. Example: Length 8, R and 12.50 (5 columns) give
        /// three spaces then 12.50. A Length of 0 returns the value uncut, because GetSubstring
        /// never reaches a width of 0.
        /// </summary>
        public static string FormatToText(n_style n1, string ls_value)
        {
            string value = ls_value;
            int width = GetStringWidthLength(value);
            if (!(width < n1.Length))
            {
                value = GetSubstring(value, n1.Length);
            }
            else
            {
                switch (n1.Alignment)
                {
                    case "R":
                        value = new string(' ', n1.Length - width) + value;
                        break;
                    case "C":
                        string pad = new string(' ', (n1.Length - width) / 2);
                        value = pad + value + pad;
                        break;
                    case "T":
                        value = value.Trim();
                        break;
                    default:
                        value += new string(' ', n1.Length - width);
                        break;
                }
            }
            return value;
        }

        /// <summary>
        /// Counts display columns as one per character up to code 127 and two for each character
        /// above that, so ab plus one CJK character gives 4. Characters 128 to 255 also count as
        /// two. A null string throws.
        /// </summary>
        public static int GetStringWidthLength(string str)
        {
            int width = 0;
            foreach (char c in str)
            {
                width++;
                if (c > 127) width++;
            }
            return width;
        }

        /// <summary>
        /// Copies characters until their column count reaches len, using the same one-or-two-column
        /// rule. A wide character that would overshoot by one column is dropped and copying stops.
        /// So ab plus two CJK characters cut to 3 gives ab (2 columns), and cut to 4 gives ab plus
        /// the first CJK character.
        /// </summary>
        public static string GetSubstring(string str, int len)
        {
            StringBuilder result = new StringBuilder();
            int width = 0;
            foreach (char c in str)
            {
                if (!(c > 127))
                {
                    result.Append(c);
                    width++;
                }
                else
                {
                    if (len - width == 1) break;
                    result.Append(c);
                    width += 2;
                }
                // Stops only when the count equals len exactly; with len 0 that never happens, and
                // the whole string is returned.
                if (width == len) break;
            }
            return result.ToString();
        }

        /// <summary>
        /// Fills a one-line syntax of {code,align,length[,format]} placeholders once per row and
        /// joins the rows with CRLF, with none after the last. ls_str picks the bracket pair: {
        /// with } or [ with ]. Rows come from a single dictionary, a list of dictionaries or an
        /// array of dictionaries.
        /// </summary>
        public static string FormatToText(object obj1, string ls_syntax, string ls_str = "{")
        {
            g.xdic[] rows = null;
            List<g.xdic> fields = new List<g.xdic>();
            string close = string.Empty;
            string result = string.Empty;
            decimal amount = default(decimal);
            decimal price = default(decimal);
            if (obj1 is g.xdic)
            {
                rows = new g.xdic[] { obj1 as g.xdic };
            }
            else if (obj1 is List<g.xdic>)
            {
                rows = (obj1 as List<g.xdic>).ToArray();
            }
            else if (obj1 is g.xdic[])
            {
                rows = obj1 as g.xdic[];
            }
            switch (ls_str)
            {
                case "{":
                    close = "}";
                    break;
                case "[":
                    close = "]";
                    break;
            }
            // Splitting on the closing bracket leaves each placeholder at the end of its piece.
            // Pieces shorter than 3 characters, or without the opening bracket, are literal text.
            foreach (string part in ls_syntax.Split(new string[] { close }, StringSplitOptions.None))
            {
                if (part.Length < 3) continue;
                int start = part.IndexOf(ls_str);
                if (start < 0) continue;
                string inner = part.Substring(start + 1);
                string[] options = inner.Split(',');
                // Three parts give code, align and length; a fourth adds a .NET format string for
                // numbers and dates. Other counts are left in the line as literal text.
                if (options.Length < 3 || options.Length > 4) continue;
                g.xdic field = new g.xdic();
                field["code"] = options[0];
                // syntax rebuilds the exact placeholder so Replace can find it in each row's copy
                // of the line.
                field["syntax"] = ls_str + inner + close;
                field["align"] = options[1];
                field["length"] = options[2];
                if (options.Length == 4) field["format"] = options[3];
                fields.Add(field);
            }
            for (int i = 0; i < rows.Length; i++)
            {
                g.xdic row = rows[i];
                string line = ls_syntax;
                foreach (g.xdic field in fields)
                {
                    string code = ForestJson.GetItem(field, "code");
                    string format = ForestJson.GetItem(field, "format");
                    int length = field.GetInt32("length");
                    object data = row[code];
                    string value = string.Empty;
                    string pad;
                    // The pseudo-code 数量*单价 prints quantity*price from amount and sale_price. The
                    // quantity shows one, two or three decimals depending on its precision: 2
                    // gives 2.0, 0.25 gives 0.25 and 0.125 gives 0.125. The price always has two
                    // decimals.
                    if (code == "数量*单价")
                    {
                        amount = row.GetDecimal("amount");
                        price = row.GetDecimal("sale_price");
                        if (amount == Math.Round(amount, 1))
                            value = Math.Round(amount, 3).ToString("0.0") + "*" + price.ToString("0.00");
                        else if (amount == Math.Round(amount, 2))
                            value = Math.Round(amount, 3).ToString("0.00") + "*" + price.ToString("0.00");
                        else
                            value = Math.Round(amount, 3).ToString("0.000") + "*" + price.ToString("0.00");
                    }
                    else if (data != null)
                    {
                        // Numbers go through decimal.Parse of their text, and dates through
                        // DateTime.Parse, before format is applied; other values use ToString. A
                        // null cell leaves an empty value, which is still padded to the field
                        // width.
                        if (data is long || data is int || data is short || data is double || data is decimal)
                            value = decimal.Parse(data.ToString()).ToString(format);
                        else if (data is DateTime)
                            value = DateTime.Parse(data.ToString()).ToString(format);
                        else
                            value = data.ToString();
                    }
                    int width = base_function.GetChineseStringLength(value);
                    if (!(width < length))
                    {
                        value = base_function.GetChineseSubstring(value, length);
                    }
                    else
                    {
                        switch (ForestJson.GetItem(field, "align"))
                        {
                            case "R":
                                // Because width < length here, the pad string has exactly length -
                                // width spaces.
                                value = " ".PadRight(length - width) + value;
                                break;
                            case "C":
                                // Centering puts half the gap on the left, pads the right with
                                // PadRight and cuts the result to length columns.
                                pad = " ".PadRight(length).Substring(0, (length - width) / 2);
                                value = base_function.GetChineseSubstring((pad + value).PadRight(length), length);
                                break;
                            case "T":
                                value = value.Trim();
                                break;
                            default:
                                value = base_function.GetChineseSubstring(value.PadRight(length), length);
                                break;
                        }
                    }
                    line = line.Replace(ForestJson.GetItem(field, "syntax"), value);
                }
                result = result + line + (i == rows.Length - 1 ? string.Empty : "\r\n");
            }
            return result;
        }

        /// <summary>
        /// Routes output to the receipt-printer settings when as_printer is 凭证打印机 and to the
        /// default printer otherwise; neither path asks for a paper cut.
        /// </summary>
        private void PrintToPrinter(string as_printer, object data)
        {
            switch (as_printer)
            {
                case "凭证打印机":
                    uf_print_text(SYS.ReceiptPrinterType, SYS.ReceiptPrinterName, SYS.ReceiptPrinterPort, data);
                    break;
                default:
                    uf_print_text(data);
                    break;
            }
        }

        /// <summary>
        /// Builds a full sales receipt from the bill template and prints it, or returns the text
        /// without printing when ab_print is false. obj1 is a sale id (long or int) or a sale
        /// dictionary that may carry salesitems and salestender arrays. The markers [Header],
        /// [Detail], [Total], [Balance], [积分信息], [返利信息], [Footer] and [送券信息] are replaced in that
        /// order. as_prntype adds a banner to the footer, and as_printer picks the printer. The
        /// result is empty after printing or when another payment is running.
        /// </summary>
        public string uf_printbill(object obj1, string as_depart = "ALL", string as_prntype = "", string as_printer = "收银打印机", bool ab_print = true)
        {
            string text;
            string sql;
            string styleFile = SYS.BillPrintStyle;
            string printPath = Path.Combine(Jalmevik.NoName.ApplicationPath, "PrintFiles");
            int lineCount = 0;
            long id = 0L;
            g.xdic sale = null;
            object items = null;
            object tenders = null;
            // An empty BillPrintStyle makes the main template fall back to Normal.txt under
            // PrnStyle\小票格式 in the application folder. The section builders still look for their
            // files in the directory of SYS.BillPrintStyle.
            if (string.IsNullOrEmpty(styleFile))
            {
                styleFile = Path.Combine(Jalmevik.NoName.ApplicationPath, "PrnStyle", "小票格式", "Normal.txt");
            }
            // The main template is cached under its path; a cached empty string counts as missing
            // and is read again.
            text = _templates.GetString(styleFile);
            if (text == string.Empty || text == null)
            {
                text = base_function.ReadAllFormatText(styleFile);
                _templates[styleFile] = text;
            }
            string part;
            // An int id is widened to long. A dictionary supplies the id and, when present, its
            // item and tender arrays.
            if (obj1 is long)
            {
                id = (long)obj1;
            }
            else if (obj1 is int)
            {
                id = (int)obj1;
            }
            else if (obj1 is g.xdic)
            {
                sale = obj1 as g.xdic;
                id = sale.GetInt32("id");
                // The as object[] cast gives null for any other collection type, and the id is
                // then used instead.
                items = sale["salesitems"] as object[];
                tenders = sale["salestender"] as object[];
            }
            // Without arrays the id itself is passed on, so uf_print_detail and uf_print_balance
            // query the database.
            items = items ?? id;
            tenders = tenders ?? id;
            // In 总计信息 mode everything before [Detail] is dropped. Only the bill's current last row
            // (Fun.Bill.lastrow) is printed as detail, followed by the totals, with no header.
            if (as_depart != "总计信息")
            {
                part = uf_print_header(obj1);
                text = text.Replace("[Header]", part);
                part = uf_print_detail(items, 0, "总体打印", as_prntype);
                text = text.Replace("[Detail]", part);
            }
            else
            {
                int detailPos = text.IndexOf("[Detail]");
                if (detailPos > 0) text = text.Substring(detailPos);
                part = uf_print_detail(obj1, iw_parent.Fun.Bill.lastrow, "总体打印", as_prntype);
                text = text.Replace("[Detail]", part);
            }
            part = uf_print_total(obj1);
            text = text.Replace("[Total]", part);
            part = uf_print_balance(tenders);
            text = text.Replace("[Balance]", part);
            part = uf_print_integral(id);
            // When the integral text is empty, or for a reprint with ReprintNotIntegral set to
            // YES, the marker is replaced together with the CRLF after it. An empty section
            // therefore leaves no blank line; otherwise only the marker is replaced.
            if (part == string.Empty || as_prntype == "重打" && SYS.posetup["ReprintNotIntegral"] == "YES")
                text = text.Replace("[积分信息]\r\n", part);
            else
                text = text.Replace("[积分信息]", part);
            // Same rule for the rebate section: empty text removes the marker together with its
            // line break.
            part = uf_print_autofx(id);
            if (part == string.Empty)
                text = text.Replace("[返利信息]\r\n", part);
            else
                text = text.Replace("[返利信息]", part);
            part = uf_print_footer(obj1);
            // The as_prntype values 重打, 作废, 盘点 or 盘点表, 网上商城 and 批发销售 each append one fixed banner
            // line after the footer; other values add none.
            if (as_prntype == "重打")
            {
                part += "****此小票为重复打印****\r\n";
            }
            else if (as_prntype == "作废")
            {
                part += "****此小票为作废小票****\r\n";
            }
            else if (as_prntype == "盘点" || as_prntype == "盘点表")
            {
                part += "****此小票为盘点表****\r\n";
            }
            else if (as_prntype == "网上商城")
            {
                part += "****此小票为网上商城订单****\r\n";
            }
            else if (as_prntype == "批发销售")
            {
                part += "****此小票为批发销售凭条****\r\n";
            }
            // With 重打小票方式 set to 打印开票二维码, an invoice QR code is added when wxid and AppSecrect are
            // both configured. When obj1 was only an id, the sale is read from sales_bak, with
            // sum_sell summed over its 单品销售 and 退货 items.
            if (SYS.posetup["重打小票方式"] == "打印开票二维码")
            {
                if (sale == null)
                {
                    sql = string.Format("select \r\n\t\t\t\t\t\t\tsales.*,\r\n\t\t\t\t\t\t\t(select sum(sum_sell) from salesitems_bak salesitems where salesitems.id=sales.id and salesitems.type in ('单品销售','退货')) as sum_sell\r\n\t\t\t\t\t\tfrom sales_bak sales where id={0}", id);
                    List<g.xdic> rows = sqlca.GetSQLJSon(sql, Array.Empty<object>());
                    if (rows != null && rows.Count > 0) sale = rows.FirstOrDefault();
                }
                if (sale != null && SYS.posetup["wxid"] != string.Empty && SYS.posetup["AppSecrect"] != string.Empty)
                {
                    // These writes change the dictionary in place. When obj1 was a dictionary, the
                    // caller's object afterwards holds selldate and sum_sell as formatted strings.
                    sale["corpid"] = SYS.corpid;
                    sale["organ"] = SYS.Organ;
                    sale["selldate"] = sale.GetDateTime("selldate").ToString("yyyyMMddHHmmss");
                    sale["sum_sell"] = sale.GetDecimal("sum_sell").ToString("0.00");
                    // The six fields are joined with | and stripped of line breaks. The md5 of
                    // that text followed by AppSecrect is appended after another |, so the
                    // receiptno parameter reads corpid|organ|selldate|posid|receipt|sum_sell|sign.
                    string receiptNo = ForestJson.to_result(sale, "corpid,organ,selldate,posid,receipt,sum_sell", "|").Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
                    string sign = g.xapi.md5(receiptNo + SYS.posetup["AppSecrect"]);
                    receiptNo = receiptNo + "|" + sign;
                    string url = string.Format("http://vip.shop.example/vx{0}/invoice?receiptno={1}", SYS.posetup["wxid"], receiptNo);
                    // The QR bitmap is written to a fixed file in the application folder at size
                    // 360. The [开票二维码] marker added to the footer tells the print step below to
                    // send the text and this image together.
                    string qrFile = Jalmevik.NoName.ApplicationPath + "\\开票二维码.bmp";
                    Jalmevik.CommonExtensions.to_QrCode(url, qrFile, 360);
                    part += "[开票二维码]\r\n";
                }
            }
            text = text.Replace("[Footer]", part);
            // Coupon lines come from the sf field, which must be set before this call.
            if (sf == null || sf.Count == 0)
            {
                part = string.Empty;
            }
            else
            {
                part = uf_print_salefq(sf);
            }
            text = text.Replace("[送券信息]", part);
            if (!Directory.Exists(printPath)) Directory.CreateDirectory(printPath);
            // In debug mode, a 打印前 row for the current bill id and last row is written to
            // operator_log before printing, with text fields passed through SqlText.
            if (SYS.EnableDebugMode)
            {
                sql = string.Format("insert into operator_log(corpid,id,line_no,posid,oprcode,oprname,txtinfo,cmd,cmdname,oprinfo)\r\n\t\t\t\t\tvalues('{0}',{1},{2},'{3}','{4}','{5}','{6}','{7}','{8}','{9}');",
                    new object[] { SqlText(SYS.corpid), iw_parent.Fun.Bill.id, iw_parent.Fun.Bill.lastrow, SqlText(SYS.posid), SqlText(SYS.receid), SqlText(SYS.name), SqlText(iw_parent.Fun.iCommand), "ue_key_total", "打印前", "" });
                sqlca.ExecuteTransaction(sql);
            }
            iw_parent?.Fun.uf_operator_log("打印前1", "");
            // While another payment is running, nothing is printed: the open-printer error is
            // shown and an empty string is returned. This happens after all the building, QR
            // generation and logging above.
            if (SYS.posetup["IsOtherPayRunning"] == "YES")
            {
                iw_parent.Fun.uf_errorwait("打开打印机失败！");
                return string.Empty;
            }
            // Segment printing sends the receipt in chunks of 40 lines with a 200 ms pause after
            // each. Splitting on LF leaves each CR in place, so adding LF back keeps CRLF endings,
            // with one extra LF at the very end. Chunks go through PrintToPrinter, so image
            // markers get no image handling in this mode.
            if (SYS.posetup["SegmentPrint"] == "YES")
            {
                string[] lines = text.Split('\n');
                text = string.Empty;
                foreach (string line in lines)
                {
                    text = text + line + "\n";
                    lineCount++;
                    // lineCount returns to 0 after each send, so every chunk holds exactly 40
                    // lines; the rest is sent after the loop.
                    if (!(lineCount < 40))
                    {
                        PrintToPrinter(as_printer, text);
                        lineCount = 0;
                        text = string.Empty;
                        // The base Print only queues the job, so this pause spaces out the queuing
                        // rather than the physical printing.
                        Thread.Sleep(200);
                    }
                }
                if (text != string.Empty && ab_print)
                {
                    PrintToPrinter(as_printer, text);
                }
            }
            else if (ab_print)
            {
                try
                {
                    // The > 0 test means a marker at the very start of the text is not detected.
                    // [二维码] splits the text around the marker and inserts 二维码.bmp from the
                    // application folder.
                    if (text.IndexOf("[二维码]") > 0)
                    {
                        // Image receipts go out without a paper cut, unlike plain text on the
                        // default printer.
                        byte[][] data = uf_print_bmp(text, "二维码", "");
                        PrintToPrinter(as_printer, data);
                    }
                    else if (text.IndexOf("[开票二维码]") > 0)
                    {
                        byte[][] data = uf_print_bmp(text, "开票二维码", "");
                        switch (as_printer)
                        {
                            case "凭证打印机":
                                uf_print_text(iw_parent.SYS.ReceiptPrinterType, iw_parent.SYS.ReceiptPrinterName, iw_parent.SYS.ReceiptPrinterPort, data);
                                break;
                            default:
                                uf_print_text(data);
                                break;
                        }
                    }
                    else
                    {
                        switch (as_printer)
                        {
                            case "凭证打印机":
                                uf_print_text(SYS.ReceiptPrinterType, SYS.ReceiptPrinterName, SYS.ReceiptPrinterPort, text);
                                break;
                            default:
                                // Only plain text sent to the default printer is printed with a
                                // cut.
                                uf_print_text(SYS.PrinterType, SYS.PrinterName, SYS.PrinterPort, text, true);
                                break;
                        }
                    }
                }
                catch
                {
                    // Errors raised while building or queuing show the open-printer message. With
                    // the base Print, errors from the write itself happen later on the background
                    // task and never reach this handler.
                    iw_parent?.Fun?.uf_errorwait("打开打印机失败！");
                }
            }
            iw_parent?.Fun.uf_operator_log("打印后", "");
            // With ab_print false the composed receipt text is returned, for example for preview.
            return ab_print ? string.Empty : text;
        }

        /// <summary>
        /// Builds the text of a receipt stub from 销售小票副券.txt under PrnStyle and returns it without
        /// printing. The result is empty when the file is missing or empty, or when the sale has no
        /// item rows. [Balance] gets the tender lines from uf_print_balance. Each {column} of the
        /// summary row (selldate, busdate, posid, receid, sum_sell) is then replaced by its value,
        /// with sum_sell given two decimals.
        /// </summary>
        public string uf_printbill_duplicate(long li_id)
        {
            string styleFile = Path.Combine(Jalmevik.NoName.ApplicationPath, "PrnStyle", "销售小票副券", "销售小票副券.txt");
            if (!File.Exists(styleFile)) return string.Empty;
            string text = _templates.GetString(styleFile);
            if (text == string.Empty || text == null)
            {
                text = base_function.readFile(styleFile);
                _templates[styleFile] = text;
            }
            if (text == string.Empty) return string.Empty;
            string balance = uf_print_balance(li_id);
            text = text.Replace("[Balance]", balance);
            // Items count only if sold no earlier than 6000 seconds before the sale's selldate;
            // the same window appears in the other sale queries in this class.
            string sql = string.Format("select date_format(sales.selldate,'%Y-%m-%d %H:%i:%s') as selldate,date_format(sales.selldate,'%Y-%m-%d') as busdate ,sales.posid,sales.receid,sum(salesitems.sum_sell) as sum_sell from sales,salesitems_bak salesitems \r\n\t\t\t\twhere sales.id={0} and salesitems.id={0} and salesitems.id=sales.id\r\n\t\t\t\t\tand salesitems.selldate>=date_add(sales.selldate,interval -6000 second)\r\n\t\t\t\tgroup by date_format(sales.selldate,'%Y-%m-%d %H:%i:%s'),date_format(sales.selldate,'%Y-%m-%d'),sales.posid,sales.receid", li_id);
            List<g.xdic> rows = sqlca.GetSQLJSon(sql, Array.Empty<object>());
            if (rows == null || !(rows.Count > 0)) return string.Empty;
            foreach (KeyValuePair<string, object> field in (Dictionary<string, object>)rows[0])
            {
                switch (field.Key)
                {
                    case "sum_sell":
                        text = text.Replace("{" + field.Key + "}", double.Parse(field.Value.ToString()).ToString("0.00"));
                        break;
                    default:
                        text = text.Replace("{" + field.Key + "}", field.Value.ToString());
                        break;
                }
            }
            return text;
        }

        /// <summary>
        /// Prints one stored-value card slip per row whose paid amount is not zero, using the
        /// DebitPrintStyle template. The template's sample date 2000.01.01 and machine number
        /// POS001 are replaced first, then its layout placeholders. Each row then fills the @
        /// markers in a fresh copy of that prepared text.
        /// </summary>
        public void uf_printdebit(List<g.xdic> list, string as_payment = "储值卡")
        {
            string styleFile = SYS.DebitPrintStyle;
            string value = string.Empty;
            string text = _templates.GetString(styleFile);
            if (text == string.Empty || text == null)
            {
                text = base_function.readFile(styleFile);
                _templates[styleFile] = text;
            }
            text = text.Replace("2000.01.01", DateTime.Now.ToString("yyyy-MM-dd"));
            text = text.Replace("POS001", SYS.posid);
            // Only 超市名称 sets value, using companyname or else ShopName. Any other placeholder
            // receives value as it stands, which starts as an empty string.
            List<n_style> styles = uf_get_PrnDetail(text);
            foreach (n_style style in styles)
            {
                if (style.Item == "超市名称")
                {
                    string shopName = SYS.posetup["companyname"];
                    if (shopName == string.Empty) shopName = SYS.posetup["ShopName"];
                    value = FormatToText(style, shopName);
                }
                text = text.Replace(style.Text, value);
            }
            string template = text;
            // Rows with a paid amount of exactly zero get no slip.
            List<g.xdic> paidRows = list.FindAll(row => row.GetDecimal("paid") != decimal.Zero);
            foreach (g.xdic rs in paidRows)
            {
                int returnGoods;
                // ReturnGoods multiplies the printed amount, so -1 prints the amount negated; rows
                // without the key count as 1.
                if (((Dictionary<string, object>)rs).ContainsKey("ReturnGoods"))
                {
                    returnGoods = rs.GetInt32("ReturnGoods");
                }
                else
                {
                    returnGoods = 1;
                }
                text = template;
                string cardFace = ForestJson.GetItem(rs, "card_face");
                string posid = ForestJson.GetItem(rs, "posid");
                string receid = ForestJson.GetItem(rs, "receid");
                string receipt = ForestJson.GetItem(rs, "receipt");
                decimal paid = rs.GetDecimal("paid");
                decimal curMoney = rs.GetDecimal("cur_money");
                // A non-empty payment name fills @付款方式 and turns the title 刷卡凭条 into that name
                // followed by 凭条.
                if (as_payment != string.Empty)
                {
                    text = text.Replace("@付款方式", as_payment);
                    text = text.Replace("刷卡凭条", as_payment + "凭条");
                }
                text = text.Replace("@卡号", cardFace);
                text = text.Replace("@消费日期", DateTime.Now.ToString("yyyy-MM-dd"));
                text = text.Replace("@消费金额", (paid * returnGoods).ToString("0.00"));
                text = text.Replace("@余额", curMoney.ToString("0.00"));
                text = text.Replace("@收银机号", posid);
                text = text.Replace("@收银员", receid);
                text = text.Replace("@收银流水", receipt);
                text = text.Replace("[赠送信息]", string.Empty);
                try
                {
                    // A slip shorter than 10 characters ends the whole method, so the rows after
                    // it are not printed either.
                    if (text.Length < 10) return;
                    // The receipt printer is used when BankPrinter is 凭证打印机 and its port does not
                    // start with NUL; otherwise the default printer is used.
                    if (SYS.BankPrinter == "凭证打印机" && !iw_parent.SYS.ReceiptPrinterPort.StartsWith("NUL"))
                    {
                        uf_print_text(SYS.ReceiptPrinterType, SYS.ReceiptPrinterName, SYS.ReceiptPrinterPort, text);
                    }
                    else
                    {
                        uf_print_text(text);
                    }
                }
                catch
                {
                    Fun.uf_errorwait("打开打印机失败！");
                }
            }
        }

        /// <summary>
        /// Builds the card-bonus text from 赠送信息.txt beside the bill template. sum_pay and
        /// card_money are summed over all rows, the card face comes from the first row, and the
        /// card_xffl bonus comes from the last row, because each row overwrites it. The result is
        /// empty when that bonus is zero or less. Values that are not numbers make decimal.Parse
        /// throw.
        /// </summary>
        public string uf_printdebit_send(List<g.xdic> js)
        {
            string cardFace = string.Empty;
            decimal cardMoney = 0.00m;
            decimal sumPay = 0.00m;
            decimal sendMoney = 0.00m;
            string field;
            string styleFile = new FileInfo(SYS.BillPrintStyle).Directory?.ToString() + "/赠送信息.txt";
            string text = _templates.GetString(styleFile);
            if (text == string.Empty || text == null)
            {
                text = base_function.readFile(styleFile);
                _templates[styleFile] = text;
            }
            for (int i = 0; i < js.Count; i++)
            {
                if (i == 0)
                {
                    cardFace = ForestJson.GetItem(js[i], "card_face");
                }
                field = ForestJson.GetItem(js[i], "sum_pay");
                sumPay += decimal.Parse(field);
                field = ForestJson.GetItem(js[i], "card_money");
                cardMoney += decimal.Parse(field);
                field = ForestJson.GetItem(js[i], "card_xffl");
                sendMoney = decimal.Parse(field);
            }
            if (sendMoney <= decimal.Zero) return string.Empty;
            text = text.Replace("@本次消费", sumPay.ToString("0.00"));
            text = text.Replace("@赠送金额", sendMoney.ToString("0.00"));
            text = text.Replace("@可用余额", cardMoney.ToString("0.00"));
            return text;
        }

        /// <summary>
        /// Prints a parking slip with a QR code for a sale id; an id that is neither long nor int
        /// stays 0. Nothing is printed when 停车场小票.txt is missing or has fewer than 2 characters.
        /// Errors are saved with g.xerr.save_exception rather than raised; these include a stale
        /// image that cannot be deleted and a sale that is not found.
        /// </summary>
        public void uf_printplate(object obj1, string as_depart = "ALL", string as_prntype = "", string as_printer = "收银打印机", bool ab_print = true)
        {
            long id = 0L;
            string styleFile = Path.Combine(Jalmevik.NoName.ApplicationPath, "PrnStyle", "停车场小票", "停车场小票.txt");
            if (!File.Exists(styleFile)) return;
            if (obj1 is long)
            {
                id = (long)obj1;
            }
            else if (obj1 is int)
            {
                id = (int)obj1;
            }
            try
            {
                string text = base_function.ReadAllFormatText(styleFile);
                if (text.Length < 2) return;
                string sql = string.Format("select sales.*,(select sum(sum_sell) from salesitems_bak where id={0} and type not in ('更正','删除','作废')) as sum_sell from sales_bak sales where id={0}", id);
                string tempPath = Jalmevik.NoName.ApplicationPath + "\\temp\\";
                if (!Directory.Exists(tempPath)) Directory.CreateDirectory(tempPath);
                string bmpFile = Jalmevik.NoName.ApplicationPath + "\\temp\\停车信息.bmp";
                // The previous bitmap is deleted first; if it still exists afterwards, the method
                // stops with an error instead of printing an old code.
                if (File.Exists(bmpFile)) File.Delete(bmpFile);
                if (File.Exists(bmpFile)) throw new Exception("临时文件生成失败!");
                List<g.xdic> rows = sqlca.GetSQLJSon(sql, Array.Empty<object>());
                if (rows == null || !(rows.Count > 0)) throw new Exception("数据读取失败!");
                g.xdic sale = rows.FirstOrDefault();
                sale["corpid"] = SYS.corpid;
                sale["organ"] = SYS.Organ;
                // kd joins posid, selldate as yyyyMMddHHmmss, the id and line_no with dashes, in
                // that order.
                sale["kd"] = sale.GetString("posid") + "-" + sale.GetDateTime("selldate").ToString("yyyyMMddHHmmss") + "-" + sale.GetString("id") + "-" + sale.GetString("line_no");
                // The signed text is corpid, organ, posid and receipt joined by underscores, with
                // kd appended directly after receipt and no separator.
                string data = sale.GetString("corpid") + "_" + sale.GetString("organ") + "_" + sale.GetString("posid") + "_" + sale.GetString("receipt") + sale.GetString("kd");
                sale["sign"] = g.xapi.md5(data);
                // The QR payload is the fixed address followed by | separated fields: corpid,
                // organ, the sale date as yyyyMMdd, posid, receipt, card face, sum_sell with two
                // decimals, kd and the sign.
                data = "http://vip.shop.example/vxYOUR_WX_ID/carid?data=" + SYS.corpid + "|" + SYS.Organ + "|" + sale.GetDateTime("selldate").ToString("yyyyMMdd") + "|" + sale.GetString("posid") + "|" + sale.GetString("receipt") + "|" + sale.GetString("card_face") + "|" + sale.GetDecimal("sum_sell").ToString("0.00") + "|" + sale.GetString("kd") + "|" + sale.GetString("sign");
                Jalmevik.CommonExtensions.to_QrCode(data, bmpFile, 360);
                // A bitmap path contains a dot, so uf_print_bmp sends the template text, then the
                // image, then three line breaks, unless the text has a {bmp} marker supplying its
                // own footer.
                byte[][] output = uf_print_bmp(text, bmpFile, "");
                PrintToPrinter(as_printer, output);
            }
            catch (Exception ex)
            {
                g.xerr.save_exception(ex);
            }
        }

        /// <summary>
        /// Returns the rebate section from 返利信息.txt, with {返利金额} set to the sum of account_card
        /// entries marked 消费返利 for the sale's receipt and booked at or after its selldate. A zero
        /// sum gives an empty string, which uf_printbill uses to drop the marker line.
        /// </summary>
        public string uf_print_autofx(long li_id)
        {
            string styleFile = Path.Combine(new FileInfo(SYS.BillPrintStyle).Directory?.ToString(), "返利信息.txt");
            string text = _templates.GetString(styleFile);
            if (text == string.Empty || text == null)
            {
                text = base_function.ReadAllFormatText(styleFile);
                _templates[styleFile] = text;
            }
            string sql = string.Format("select sum(account_card.money) \r\n\t\t\t\tfrom account_card,sales_bak sales where sales.id={0} and sales.receipt=account_card.receipt and account_card.busdate>=sales.selldate and account_card.resume='消费返利';", li_id.ToString());
            decimal rebate = sqlca.GetDecimal(sql);
            if (rebate != decimal.Zero)
            {
                text = text.Replace("{返利金额}", rebate.ToString("0.00"));
            }
            else
            {
                text = string.Empty;
            }
            return text;
        }

        /// <summary>
        /// Builds one block per tender row for the Balance section from Balance.txt. For a sale id
        /// the rows come from one three-part query ordered by line_no: a total row (line_no -1),
        /// one row per tender group, and a change row (line_no 9999) only when tenders and items
        /// differ. A caller may pass tender dictionaries as object[] instead. Card tenders get an
        /// extra balance line, and a refund adds a banner after all blocks.
        /// </summary>
        public string uf_print_balance(object obj1)
        {
            string styleFile = string.Concat(new FileInfo(SYS.BillPrintStyle).Directory?.ToString(), "/Balance.txt");
            string ls_card_face = string.Empty;
            int li_line_no = 0;
            string region;
            decimal cardMoney;
            decimal curMoney;
            decimal sumPrice;
            string label = string.Empty;
            object[] rows = null;
            string text = _templates.GetString(styleFile);
            if (text == string.Empty || text == null)
            {
                text = base_function.ReadAllFormatText(styleFile);
                _templates[styleFile] = text;
            }
            // Styles are parsed from the path, which finds the text just cached above.
            List<n_style> styles = uf_get_PrnDetail(styleFile);
            string value = string.Empty;
            string result = string.Empty;
            string template = text;
            string payment;
            int returnGoods = 0;
            string sql;
            if (obj1 is long || obj1 is int)
            {
                // Every part multiplies amounts by sales.returngoods, so refunds come out
                // negative. Voucher-like tenders (不找补, 折扣券, 现扣, 代金券, 抵用券) with a non-positive
                // amount count as zero. The change row is tenders minus items and is kept only
                // when it is not zero.
                sql = string.Format("select\r\n\t'2000-01-01' as selldate,\r\n    '  总计' as payment,\r\n\tsum(salesitems.sum_sell * sales.returngoods) as sum_sell,\r\n\tmax(sales.returngoods) as returngoods,\r\n\t0 as card_money,\r\n\t'' as card_id,\r\n\t'' as card_face,\r\n\t'' as region,\r\n\t0 as cur_money,\r\n\t0 as sum_price,\r\n\t-1 as line_no\r\nfrom salesitems_bak salesitems,sales_bak sales\r\nwhere salesitems.id={0} and sales.id={0} and salesitems.id=sales.id\r\n\tand salesitems.selldate>=date_add(sales.selldate,interval -6000 second)\r\n\tand salesitems.type not in ('作废','删除')\r\nunion all\r\nselect\r\n\tmin(salestender.selldate) as selldate,\r\n\tsalestender.payment,\r\n\tsum((case when salestender.payment in ('不找补','折扣券','现扣','代金券','抵用券') and salestender.sum_sell <= 0 then 0 else salestender.sum_sell end) * sales.returngoods) as sum_sell,\r\n\tsales.returngoods,\r\n\tifnull(salestender.card_money,0),\r\n\tifnull(salestender.cardid,'') as card_id,\r\n\tifnull(salestender.card_face,'') as card_face,\r\n\t(case when salestender.payment in ('提货卡','储值卡') and salestender.cardtype in ('00','01') then '00' \r\n\t\t  when salestender.payment in ('提货卡','储值卡','收银存零') and salestender.cardtype in ('00','01','02') then salestender.cardtype\r\n\t\t  when salestender.payment in ('提货卡','储值卡') and salestender.cardtype not in ('00','01') then salestender.cardtype \r\n\t\t  else salestender.cardtype end) as region,\r\n\tmax(salestender.card_money) - sum((case when salestender.payment in ('不找补','折扣券','现扣','代金券','抵用券') and salestender.sum_sell <= 0 then 0 else salestender.sum_sell end) * sales.returngoods)  as cur_money,\r\n\tsum(salestender.sum_price) as sum_price,\r\n\tmin(salestender.line_no) as line_no\r\nfrom sales_bak sales,salestender_bak salestender left join vip_cards on salestender.payment in ('提货卡','储值卡') and salestender.cardid=vip_cards.card_id\r\nwhere salestender.id={0}\r\n\tand sales.id={0} and salestender.id=sales.id\r\n\tand salestender.selldate>=date_add(sales.selldate,interval -6000 second)\r\ngroup by \r\n\tsalestender.payment,\r\n\tsales.returngoods,\r\n\tifnull(salestender.card_money,0),\r\n\tifnull(salestender.cardid,''),\r\n\tifnull(salestender.card_face,''),\r\n\t(case when salestender.payment in ('提货卡','储值卡') and salestender.cardtype in ('00','01') then '00' \r\n\t\t  when salestender.payment in ('提货卡','储值卡','收银存零') and salestender.cardtype in ('00','01','02') then salestender.cardtype\r\n\t\t  when salestender.payment in ('提货卡','储值卡') and salestender.cardtype not in ('00','01') then salestender.cardtype \r\n\t\t  else salestender.cardtype end),\r\n\tsalestender.line_no\r\nunion all\r\nselect\r\n\tnow() as selldate,\r\n\t' 找钱' as payment,\r\n\tsum(salestender.sum_sell * sales.returngoods) - (select sum(salesitems.sum_sell * sales.returngoods) from salesitems_bak salesitems where salesitems.id=sales.id and salesitems.type not in ('作废','删除') and salesitems.selldate>=date_add(sales.selldate,interval -6000 second)) as sum_tender,\r\n\tmax(sales.returngoods),\r\n\t0,\r\n\t'' as card_id,\r\n\t'' as card_face,\r\n\t'' as region,\r\n\t0 as cur_money,\r\n\t0 as sum_price,\r\n\t9999 as line_no\r\nfrom salestender_bak salestender,sales_bak sales\r\nwhere salestender.id={0}\r\n\tand sales.id={0}\r\n\tand salestender.id=sales.id\r\n\tand salestender.selldate>=date_add(sales.selldate,interval -6000 second)\r\ngroup by sales.id\r\nhaving sum_tender<>0\r\norder by line_no\r\n", obj1);
                rows = sqlca.GetSQLJSon(sql, Array.Empty<object>()).ToArray();
            }
            else if (obj1 is object[])
            {
                rows = obj1 as object[];
            }
            for (int i = 0; i < rows.Length; i++)
            {
                g.xdic rs = (g.xdic)rows[i];
                text = template;
                region = "";
                payment = rs.GetString("payment");
                sumPrice = rs.GetDecimal("sum_price");
                // For 提货卡, 储值卡 and 收银存零 tenders, the card balance after the sale is worked out and
                // appended below the tender line.
                if (payment == "提货卡" || payment == "储值卡" || payment == "收银存零")
                {
                    li_line_no = rs.GetInt32("line_no");
                    ls_card_face = rs.GetString("card_face");
                    region = rs.GetString("region");
                    cardMoney = rs.GetDecimal("card_money");
                    curMoney = rs.GetDecimal("cur_money");
                    // For regions 00, 01 and 02, the balance is card_money minus the amounts of
                    // all rows with the same card face, line_no not after this row's, a non-empty
                    // region found in the text 00,01,02, and a selldate no more than 2 seconds
                    // before this row's. Example: card_money 100 with two such rows of 30 and 20
                    // gives 50.
                    if (region == "00" || region == "01" || region == "02")
                    {
                        curMoney = cardMoney - rows.Sum((object row) =>
                        {
                            g.xdic item = row as g.xdic;
                            if (item.GetString("card_face") != ls_card_face
                                || item.GetInt32("line_no") > li_line_no
                                || item.GetString("region") == string.Empty
                                || item.GetDateTime("selldate") < rs.GetDateTime("selldate").AddSeconds(-2d)
                                || "00,01,02".IndexOf(item.GetString("region")) < 0)
                            {
                                return decimal.Zero;
                            }
                            return item.GetDecimal("sum_sell");
                        });
                    }
                    // A negative result falls back to this row's card_money.
                    if (curMoney < decimal.Zero) curMoney = rs.GetDecimal("card_money");
                    switch (region)
                    {
                        case "05":
                            label = "赠送";
                            break;
                        case "02":
                            label = "零钱包";
                            break;
                        default:
                            label = "当前";
                            break;
                    }
                    // Masking keeps the first two characters, stars a third of the length and
                    // keeps the rest, so ABCDEFGHIJKL becomes AB****GHIJKL. Card faces of 5
                    // characters or fewer are printed unmasked.
                    if (SYS.posetup["print_cardmask"] == "YES" && ls_card_face.Length > 5)
                    {
                        int maskLength = ls_card_face.Length / 3;
                        ls_card_face = string.Concat(ls_card_face.Substring(0, 2), "*".PadLeft(maskLength, '*'), ls_card_face.Substring(2 + maskLength));
                    }
                    if (SYS.posetup["MoneyPrintMode"] != "不打印")
                    {
                        // The line reads 卡, the card face, the label and 余额：, followed by the
                        // balance in its default decimal form.
                        string balanceLine = string.Format("卡{1}{2}余额：{0}", curMoney, ls_card_face, label);
                        text = string.Concat(text, "\r\n", balanceLine);
                    }
                }
                // 团购 and 其它 tenders take their display name from code_list (classes GP and OP),
                // with the region as the code; 其它 also appends the last 8 characters of the card
                // face. The new name is stored back into the row.
                switch (payment)
                {
                    case "团购":
                        sql = string.Format("select name from code_list where class='GP' and code='{0}'", SqlText(rs.GetString("region")));
                        label = sqlca?.GetString(sql, Array.Empty<object>());
                        if (label != string.Empty)
                        {
                            rs["payment"] = label;
                        }
                        break;
                    case "其它":
                        sql = string.Format("select name from code_list where class='OP' and code='{0}'", SqlText(rs.GetString("region")));
                        label = sqlca?.GetString(sql, Array.Empty<object>());
                        if (label != string.Empty)
                        {
                            rs["payment"] = string.Concat(label, g.xapi.right(rs.GetString("card_face"), 8));
                        }
                        break;
                }
                foreach (n_style style in styles)
                {
                    // returngoods is read from the first row only and kept for the refund banner.
                    if (returnGoods == 0) returnGoods = rs.GetInt32("returngoods");
                    switch (style.Item)
                    {
                        case "付款方式":
                            value = rs.GetString("payment");
                            // Region 05 card tenders print as 提货卡赠送 and region 02 as 会员零钱包. 积分
                            // tenders show the card face tail and the points amount in brackets.
                            if ((value == "提货卡" || value == "储值卡") && region == "05")
                            {
                                value = "提货卡赠送";
                            }
                            else if ((value == "提货卡" || value == "储值卡") && region == "02")
                            {
                                value = "会员零钱包";
                            }
                            else if (value == "积分")
                            {
                                value = string.Concat("积分", g.xapi.right(rs.GetString("card_face"), 8), "(", sumPrice.ToString("0.00"), ")");
                            }
                            break;
                        case "金额":
                            value = rs.GetDecimal("sum_sell").ToString("0.00");
                            break;
                    }
                    // Only R right-aligns here; every other alignment pads on the right. Items
                    // other than 付款方式 and 金额 keep the previous placeholder's value.
                    int width = GetStringWidthLength(value);
                    if (!(width < style.Length))
                    {
                        value = GetSubstring(value, style.Length);
                    }
                    else if (style.Alignment == "R")
                    {
                        value = new string(' ', style.Length - width) + value;
                    }
                    else
                    {
                        value += new string(' ', style.Length - width);
                    }
                    text = text.Replace(style.Text, value);
                }
                result = string.Concat(result, text, "\r\n");
            }
            // A returngoods of -1 marks a refund and adds this banner after all blocks, with no
            // line break after it.
            if (returnGoods == -1) result += "****此小票为退货小票****";
            return result;
        }

        /// <summary>
        /// Turns text and an image into a list of byte chunks for one print job. as_type selects
        /// the image: a byte[][] is used as it is, a string containing a dot is a bitmap path, and
        /// any other value names a marker [name] that splits the text, with name.bmp in the
        /// application folder as the image. The image follows the first non-empty text part, and
        /// the footer, if any, follows every part. Text is encoded with Encoding.Default.
        /// </summary>
        public byte[][] uf_print_bmp(string text, object as_type, string as_footer = "")
        {
            string[] parts;
            List<byte[]> lines = new List<byte[]>();
            bool pictureAdded = false;
            byte[][] picture;
            string footer = string.Empty;
            // Text after a {bmp} marker becomes the footer and is removed from the body; because
            // of the > 0 test, a marker at position 0 is ignored.
            int bmpPos = text.IndexOf("{bmp}");
            if (bmpPos > 0)
            {
                footer = text.Substring(bmpPos + 5);
                text = text.Substring(0, bmpPos);
            }
            if (as_type is byte[][])
            {
                parts = new string[] { text };
                picture = as_type as byte[][];
                // Without a {bmp} footer, an image passed directly or by path is followed by three
                // line breaks.
                if (footer == string.Empty) footer = "\r\n\r\n\r\n";
            }
            else if (as_type is string && (as_type as string).IndexOf(".") > 0)
            {
                parts = new string[] { text };
                picture = image(as_type as string, 128);
                if (footer == string.Empty) footer = "\r\n\r\n\r\n";
            }
            else
            {
                string typeName = as_type?.ToString();
                // The marker itself is dropped. A[二维码]B gives A, then the image, then B, with the
                // footer, if any, after each text part.
                parts = text.Split(new string[] { "[" + typeName + "]" }, StringSplitOptions.None);
                string imageFile = Jalmevik.NoName.ApplicationPath + "\\" + typeName + ".bmp";
                picture = image(imageFile, 128);
                // In marker mode a non-empty as_footer replaces any {bmp} footer.
                if (as_footer != string.Empty) footer = as_footer;
            }
            foreach (string part in parts)
            {
                if (part == string.Empty) continue;
                lines.Add(Encoding.Default.GetBytes(part));
                if (picture != null && !pictureAdded)
                {
                    lines.AddRange(picture);
                    pictureAdded = true;
                }
                if (footer != string.Empty)
                {
                    lines.Add(Encoding.Default.GetBytes(footer));
                }
            }
            return lines.ToArray();
        }

        public void PrintBmp(string ls_port, string imagefilename)
        {
            if (ls_port == "NUL" || ls_port == "NULL" || ls_port == string.Empty) return;
            image(imagefilename, 128);
        }

        public static byte[][] image(string imagefilename, byte threshold = 128)
        {
            List<byte[]> lines = new List<byte[]>();
            if (!File.Exists(imagefilename)) return null;
            return lines.ToArray();
        }

        /// <summary>
        /// Builds the three bytes ESC, 51 (ASCII '3') and margin; resetlinespacing returns the
        /// two-byte ESC, 50 (ASCII '2') counterpart.
        /// </summary>
        public static byte[] linemargin(byte margin)
        {
            byte[] command = new byte[3];
            command[0] = ESC;
            command[1] = 51;
            command[2] = margin;
            return command;
        }

        public static byte[] resetlinespacing()
        {
            byte[] command = new byte[2];
            command[0] = ESC;
            command[1] = 50;
            return command;
        }

        /// <summary>
        /// Prints one slip per coupon in the list of each entry of js["Result"], using the given
        /// style file or the default 促销送微卡券凭条.txt. Each slip fills {field} placeholders
        /// case-insensitively, first from the coupon and then from js, which also gets ShopName
        /// added. A slip may hold several pages separated by &lt;/CUT&gt;, each printed as a
        /// separate job.
        /// </summary>
        public void uf_print_cardfq(g.xdic js, string StyleFile = "")
        {
            string styleFile = StyleFile;
            if (StyleFile != string.Empty)
            {
                // An explicit style path must exist; the default path is not checked before
                // readFile is called.
                if (!File.Exists(styleFile)) throw new Exception("打印格式文件不存在!");
            }
            else
            {
                styleFile = Path.Combine(Jalmevik.NoName.ApplicationPath, "PrnStyle", "促销送微卡券凭条", "促销送微卡券凭条.txt");
            }
            string text = _templates.GetString(styleFile);
            // Unlike the other builders, a cached empty template is not read again; the file is
            // read only when the cache has no entry at all.
            if ((text == null || text == string.Empty) && !((Dictionary<string, object>)_templates).ContainsKey(styleFile))
            {
                text = base_function.readFile(styleFile);
                _templates[styleFile] = text;
            }
            string shopName = SYS.posetup["companyname"];
            if (shopName == string.Empty) shopName = SYS.posetup["ShopName"];
            js["ShopName"] = shopName;
            string template = text;
            IEnumerable results = js["Result"] as IEnumerable;
            foreach (g.xdic result in results)
            {
                IEnumerable coupons = result["list"] as IEnumerable;
                // Result entries without a list are skipped.
                if (coupons == null) continue;
                foreach (g.xdic coupon in coupons)
                {
                    text = template;
                    foreach (KeyValuePair<string, object> field in (Dictionary<string, object>)coupon)
                    {
                        switch (field.Key.ToLower())
                        {
                            case "startdate":
                            case "enddate":
                                // Start and end dates keep only their first 10 characters; a
                                // shorter value makes Substring throw.
                                text = Regex.Replace(text, "{" + field.Key + "}", (field.Value ?? "").ToString().Substring(0, 10), RegexOptions.IgnoreCase);
                                break;
                            default:
                                // Regex.Replace with IgnoreCase lets {CardNum} and {cardnum} both
                                // match a card_num-style key written in any case.
                                text = Regex.Replace(text, "{" + field.Key + "}", (field.Value ?? "").ToString(), RegexOptions.IgnoreCase);
                                break;
                        }
                    }
                    // js fields are applied after the coupon's, so a name present in both takes
                    // the coupon's value.
                    foreach (KeyValuePair<string, object> field in (Dictionary<string, object>)js)
                    {
                        text = Regex.Replace(text, "{" + field.Key + "}", (field.Value ?? "").ToString(), RegexOptions.IgnoreCase);
                    }
                    // A slip shorter than 10 characters is skipped, but later coupons are still
                    // printed.
                    if (text.Length < 10) continue;
                    try
                    {
                        string[] pages = text.Split(new string[] { "</CUT>" }, StringSplitOptions.None);
                        foreach (string page in pages)
                        {
                            if (page.Trim() == string.Empty) continue;
                            // When the coupon has a card number, a CODE128 barcode image is
                            // regenerated for it and printed with this page.
                            string cardNum = coupon.GetString("card_num");
                            if (cardNum != string.Empty)
                            {
                                string barcodeFile = Jalmevik.NoName.ApplicationPath + "\\barcode\\";
                                if (!Directory.Exists(barcodeFile)) Directory.CreateDirectory(barcodeFile);
                                barcodeFile = barcodeFile + cardNum + ".bmp";
                                // A barcode file from an earlier print with the same card number
                                // is deleted first, and the file is regenerated for every page of
                                // the slip.
                                if (File.Exists(barcodeFile)) File.Delete(barcodeFile);
                                n_bmpobject bmp = new n_bmpobject();
                                bmp.IncludeLabel = true;
                                bmp.MakeBarcodeBmpFile(barcodeFile, cardNum, "CODE128", 400, 120);
                                byte[][] data = uf_print_bmp(page, barcodeFile, "");
                                // The receipt printer is used when BankPrinter is 凭证打印机 and its
                                // port does not start with NUL; otherwise the default printer is
                                // used.
                                if (SYS.BankPrinter == "凭证打印机" && !SYS.ReceiptPrinterPort.StartsWith("NUL"))
                                {
                                    uf_print_text(SYS.BankPrinter, SYS.ReceiptPrinterName, SYS.ReceiptPrinterPort, data);
                                }
                                else
                                {
                                    uf_print_text(data);
                                }
                            }
                            else
                            {
                                if (SYS.BankPrinter == "凭证打印机" && !SYS.ReceiptPrinterPort.StartsWith("NUL"))
                                {
                                    uf_print_text(SYS.ReceiptPrinterType, SYS.ReceiptPrinterName, SYS.ReceiptPrinterPort, page);
                                }
                                else
                                {
                                    uf_print_text(page);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // A failure stops the remaining pages of this coupon only; the loop goes
                        // on with the next coupon.
                        iw_parent?.Fun.uf_errorwait("打开打印机失败！");
                    }
                }
            }
        }

        /// <summary>
        /// Sends a cut command alone to the default printer. The first listed model gets GS, 'V'
        /// and the character '1'; PM gets GS, 'V' and the byte 1; OTHER or no model gets nothing;
        /// any other model gets ESC 'm'. This table differs from GetPrinterCutInfo, which Print
        /// uses when CutPaper is set.
        /// </summary>
        public void uf_print_cut()
        {
            string command;
            switch (SYS.PrinterDeviceType.ToUpper())
            {
                case "XP-58C":
                    command = "\u001DV1";
                    break;
                case "PM":
                    command = "\u001DV\u0001";
                    break;
                case "OTHER":
                case "":
                    command = string.Empty;
                    break;
                default:
                    command = "\u001Bm";
                    break;
            }
            if (command != string.Empty)
            {
                uf_print_text(command);
            }
        }

        /// <summary>
        /// Builds the item lines of a receipt. The template is Detail.txt beside the bill template,
        /// or as_printfs itself when it is longer than 20 characters, in which case each row also
        /// ends with CRLF. Rows come from a query by sale id or from a caller's collection; items
        /// that are not dictionaries are skipped. Each placeholder is filled per row and sized by
        /// FormatToText. li_line_no 0 takes all lines, and a positive value takes only that line.
        /// </summary>
        public string uf_print_detail(object obj1, int li_line_no = 0, string as_printfs = "总体打印", string as_prntype = "")
        {
            string text;
            string styleFile = new FileInfo(SYS.BillPrintStyle).Directory?.ToString() + "/Detail.txt";
            string lineBreak = string.Empty;
            string result = string.Empty;
            string value = string.Empty;
            IEnumerable rows = null;
            decimal amount;
            decimal price;
            decimal commPrice;
            string decimalBits;
            int bits = 2;
            if (as_printfs.Length > 20)
            {
                text = as_printfs;
                lineBreak = "\r\n";
            }
            else
            {
                text = _templates.GetString(styleFile);
                if (text == string.Empty || text == null)
                {
                    text = base_function.ReadAllFormatText(styleFile);
                    _templates[styleFile] = text;
                }
            }
            List<n_style> styles = uf_get_PrnDetail(text);
            if (obj1 is long || obj1 is int)
            {
                long id = obj1 is long ? (long)obj1 : (int)obj1;
                // {0} is the id, {1} the line filter, {2} the print type and {3} the id padded to
                // 8 digits, used as the receipt number in the 满省 lookup. With 盘点 or 盘点表, line_nox
                // keeps each line separate. Items are grouped by code and price and multiplied by
                // returngoods, and codes whose amounts net to zero are left out.
                string sql = string.Format("select\r\n\t\t(case when length(salesitems.barcode)>=18 then salesitems.barcode else salesitems.barcode end) as barcode,\r\n\t\tconcat((case when ifnull(salesitems.pay_info,'')='' then '' else concat('[',salesitems.pay_info,']') end),\r\n\t\t\t\t(case when ifnull(salesitems.qflag,'')='' then '' else concat('[',salesitems.qflag,']') end),\r\n\t\t\t\tcommodity.name,\r\n\t\t\t\tifnull((select concat('(', code_list.name ,')') from code_list where code_list.class='RT' and code_list.code=sales.region and sales.roomid in ('费用收入','费用支出') limit 1),'')) as name,\r\n\t\tsum(salesitems.amount * sales.returngoods) as amount,\r\n\t\t(case when salesitems.sell_price>0 and abs(salesitems.sum_sell/salesitems.amount - salesitems.sell_price)<0.06 then salesitems.sell_price\r\n\t\t\t  when abs(salesitems.sum_sell / salesitems.amount - salesitems.price)<0.02 then salesitems.price\r\n\t\t\t  when salesitems.sum_price / salesitems.amount>salesitems.price AND salesitems.sum_price / salesitems.amount<=salesitems.price+0.02 then salesitems.price\r\n\t\t\t  when ifnull(salesitems.sum_price,0)<=0 or salesitems.sum_price > salesitems.sum_sell + 0.1 then salesitems.sum_sell / salesitems.amount \r\n\t\t\t  else salesitems.sum_price / salesitems.amount end) as price,\r\n\t\tsum((case when sales.roomid in('会员充值','会员办卡') or (ifnull(salesitems.sum_price,0)>0 and abs(salesitems.sum_price - salesitems.sum_sell) < 0.05) then salesitems.sum_price else salesitems.sum_sell end) * sales.returngoods) as sum_sell,\r\n\t\tmin(salesitems.line_no) as line_no,\r\n\t\t(case when exists(select 1 from sh_tld where sh_tld.code=commodity.code) and ifnull(salesitems.specflag,salesitems.type) not in('更正','作废','删除') then salesitems.selldate else null end) as selldate,\r\n\t\tsalesitems.selltype,\r\n\t\tsalesitems.price as comm_price,\r\n\t\t-- salesitems.pay_info as pay_info,\r\n\t\t(select concat('满省:',cast(sum(sell_waste_disc.discount) as char)) from sell_waste_disc where sell_waste_disc.receipt='{3}' and sell_waste_disc.selldate>=sales.selldate and sell_waste_disc.line_no=salesitems.line_no) as pay_info, \r\n\t\tsalesitems.code,\r\n\t\tcommodity.memprice,\r\n\t\tsum(salesitems.amount * salesitems.price) as sum_price,\r\n\t\tsum(salesitems.amount * salesitems.price - salesitems.sum_sell) as discount,\r\n\t\t(case when '{2}' = '盘点' or '{2}' = '盘点表' then salesitems.line_no else 0 end) as line_nox,\r\n\t\tcommodity.spec,\r\n\t\tcommodity.unit\r\n\tfrom sales_bak sales,salesitems_bak salesitems,commodity\r\n\twhere salesitems.id={0}  and commodity.code=salesitems.code\r\n\t\tand sales.id={0} and salesitems.id=sales.id\r\n\t\tand ((salesitems.line_no>={1} and {1} = 0) or ({1} > 0 and salesitems.line_no = {1}))\r\n\t\tand salesitems.code in (select code from salesitems_bak s2 where s2.id={0} group by s2.code having sum(s2.amount)<>0)\r\n\t\tand salesitems.type not in ('作废','删除')\r\n\t\tand salesitems.selldate>=date_add(sales.selldate,interval -6000 second)\r\n\tgroup by \r\n\t\tsalesitems.code,\r\n\t\t(case when exists(select 1 from sh_tld where sh_tld.code=commodity.code) and ifnull(salesitems.specflag,salesitems.type) not in('更正','作废','删除') then salesitems.selldate else null end),\r\n\t\t(case when length(salesitems.barcode)>=18 then substring(salesitems.barcode,1,13) else salesitems.barcode end),\r\n\t\tcommodity.name,\r\n\t\t(case when abs(salesitems.sum_sell / salesitems.amount - salesitems.price)<0.02 then salesitems.price\r\n\t\t\t  when ifnull(salesitems.sum_price,0)<=0 then salesitems.sum_sell / salesitems.amount else salesitems.sum_price / salesitems.amount end),\r\n\t\t(case when exists(select 1 from sh_tld where sh_tld.code=commodity.code) then ifnull(salesitems.specflag,salesitems.type) else null end),\r\n\t\tsalesitems.seller,\r\n\t\tsalesitems.selltype,\r\n\t\tsalesitems.price,\r\n\t\t-- salesitems.pay_info,\r\n\t\tsalesitems.qflag,\r\n\t\tcommodity.memprice,\r\n\t\t(case when '{2}' = '盘点' or '{2}' = '盘点表' then salesitems.line_no else 0 end),\r\n\t\tcommodity.spec,\r\n\t\tcommodity.unit,\r\n\t\tsales.roomid,\r\n\t\tsales.region\r\n\thaving sum(salesitems.amount)<>0\r\n\torder by min(salesitems.line_no)", new object[] { id.ToString(), li_line_no, SqlText(as_prntype), id.ToString().PadLeft(8, '0') });
                // 在线打印 reads the live sales and salesitems tables instead of the _bak tables.
                if (as_printfs == "在线打印") sql = sql.Replace("sales_bak", "sales").Replace("salesitems_bak", "salesitems");
                rows = sqlca.GetSQLJSon(sql, Array.Empty<object>()).ToArray();
            }
            else if (obj1 is IEnumerable)
            {
                rows = obj1 as IEnumerable;
            }
            string template = text;
            foreach (object item in rows)
            {
                g.xdic row = item as g.xdic;
                if (row == null) continue;
                string code = row.GetString("code");
                int sellType = row.GetInt32("selltype");
                // selltype 2 to 45, except 31 to 33, counts as special price. 8 gets the [折] mark
                // but still counts as special for the barcode variants below, and 1 is the member
                // mark [会]. Examples: 5 gives [特], 32 gives no mark.
                bool special = sellType >= 2 && sellType <= 45 && (sellType < 31 || sellType > 33);
                string mark;
                text = template;
                if (sellType == 1)
                {
                    mark = "[会]";
                }
                else if (sellType == 8)
                {
                    mark = "[折]";
                }
                else if (special)
                {
                    mark = "[特]";
                }
                else
                {
                    mark = "";
                }
                // value is not reset between styles, so an item name not listed below gets the
                // previous placeholder's value.
                foreach (n_style style in styles)
                {
                    switch (style.Item)
                    {
                        case "商品编号":
                            value = code;
                            break;
                        case "条码":
                            value = row.GetString("barcode");
                            break;
                        case "[特]商品名称":
                        case "[会特]商品名称":
                            value = mark + row.GetString("name");
                            break;
                        case "[特价]商品名称":
                            value = (mark == "[特]" ? "[特价]" : mark) + row.GetString("name");
                            break;
                        case "商品名称":
                            value = row.GetString("name");
                            break;
                        case "[条码]商品名称":
                        case "[条码][特]商品名称":
                            value = "[" + row.GetString("barcode") + "]" + (special && style.Item == "[条码][特]商品名称" ? "[特]" : "") + row.GetString("name");
                            break;
                        case "条码|商品名称":
                        case "条码|[特]商品名称":
                            value = row.GetString("barcode") + "|" + (special && style.Item == "条码|[特]商品名称" ? "[特]" : "") + row.GetString("name");
                            break;
                        case "[条码][会特]商品名称":
                            value = "[" + row.GetString("barcode") + "]" + (sellType == 1 ? "[会]" : "") + (special ? "[特]" : "") + row.GetString("name");
                            break;
                        case "数量":
                            amount = row.GetDecimal("amount");
                            // A precision from the template (length:prec) fixes the decimals.
                            // Otherwise 2 prints 2.0, 0.25 prints 0.25 and 0.125 prints 0.125.
                            if (style.Prec > 0)
                            {
                                amount = Math.Round(amount, style.Prec);
                                string pattern = "0." + "".PadRight(style.Prec, '0');
                                value = amount.ToString(pattern);
                            }
                            else if (amount == Math.Round(amount, 1))
                            {
                                value = Math.Round(amount, 3).ToString("0.0");
                            }
                            else if (amount == Math.Round(amount, 2))
                            {
                                value = Math.Round(amount, 3).ToString("0.00");
                            }
                            else
                            {
                                value = Math.Round(amount, 3).ToString("0.000");
                            }
                            break;
                        case "原售价":
                        case "零售价":
                        case "原价":
                            commPrice = Math.Round(row.GetDecimal("comm_price"), 2);
                            value = commPrice.ToString("0.00");
                            break;
                        case "特价原价":
                            commPrice = row.GetDecimal("comm_price");
                            price = row.GetDecimal("price");
                            // Prints 原价: with the list price only when it is above the selling
                            // price; otherwise the field is blank.
                            value = commPrice <= price ? "" : "原价:" + commPrice.ToString("0.00");
                            break;
                        case "优惠价":
                        case "实售价":
                        case "单价":
                            price = Math.Round(row.GetDecimal("price"), 2);
                            value = price.ToString("0.00");
                            break;
                        case "金额":
                            decimal sumSell = row.GetDecimal("sum_sell");
                            // Amounts above 1000 get one decimal, so 1234.56 prints as 1234.6.
                            value = sumSell > 1000m ? sumSell.ToString("0.0") : sumSell.ToString("0.00");
                            break;
                        case "折扣前金额":
                            amount = row.GetDecimal("amount");
                            commPrice = row.GetDecimal("comm_price");
                            value = (amount * commPrice).ToString("0.00");
                            break;
                        case "数量*单价":
                        case "数量2*单价":
                            amount = row.GetDecimal("amount");
                            price = row.GetDecimal("price");
                            // comm_decimal_bit sets 0 to 2 price decimals. An out-of-range number
                            // uses 2, and a value that is not a number keeps the current bits,
                            // which starts at 2.
                            decimalBits = SYS.posetup["comm_decimal_bit"];
                            if (g.xapi.IsNumber(decimalBits))
                            {
                                bits = int.Parse(decimalBits);
                                if (bits < 0 || bits > 2) bits = 2;
                            }
                            if (SYS.posetup["comm_bit_cutfs"] == "向下取整")
                            {
                                // 向下取整 truncates instead of rounding: 3.456 with 1 decimal becomes
                                // 3.4, printed as 3.40 because the price format always shows two
                                // decimals.
                                price = Math.Truncate(price * (decimal)Math.Pow(10d, bits)) / (decimal)Math.Pow(10d, bits);
                            }
                            else
                            {
                                price = Math.Round(price, bits);
                            }
                            if (amount == Math.Round(amount, 1))
                            {
                                value = Math.Round(amount, 3).ToString("0.0") + "*" + price.ToString("0.00");
                            }
                            else if (style.Item == "数量2*单价" || amount == Math.Round(amount, 2))
                            {
                                value = Math.Round(amount, 3).ToString("0.00") + "*" + price.ToString("0.00");
                            }
                            else
                            {
                                value = Math.Round(amount, 3).ToString("0.000") + "*" + price.ToString("0.00");
                            }
                            break;
                        case "条码+商品名称":
                            value = "[" + row.GetString("barcode") + "]" + row.GetString("name");
                            break;
                        case "会员价":
                            value = row.GetDecimal("memprice").ToString("0.00");
                            break;
                        case "原金额":
                            value = row.GetDecimal("sum_price").ToString("0.00");
                            break;
                        case "优惠额":
                            value = row.GetDecimal("discount").ToString("0.00");
                            break;
                        case "line_no":
                            // Prints line_nox, which is the real line number only for 盘点 and 盘点表
                            // prints and 0 otherwise.
                            value = row.GetDecimal("line_nox").ToString("0.00");
                            break;
                        case "规格":
                            value = row.GetString("spec");
                            break;
                        case "单位":
                            value = row.GetString("unit");
                            break;
                    }
                    value = FormatToText(style, value);
                    text = text.Replace(style.Text, value);
                }
                result += text;
                if (lineBreak != string.Empty) result += lineBreak;
            }
            return result;
        }

        /// <summary>
        /// Fills Footer.txt beside the bill template with the cashier, receipt number, sale time,
        /// payment time, daily serial number and salesperson. For a sale id these come from
        /// sales_bak, with paytime being the latest tender time; a dictionary must carry the same
        /// keys. Any other input, or an id with no sale row, returns an empty string.
        /// </summary>
        public string uf_print_footer(object obj1)
        {
            string styleFile = new FileInfo(SYS.BillPrintStyle).Directory?.ToString() + "/Footer.txt";
            string text = _templates.GetString(styleFile);
            if (text == string.Empty || text == null)
            {
                text = base_function.ReadAllFormatText(styleFile);
                _templates[styleFile] = text;
            }
            string receid = SYS.receid;
            DateTime sellDate = DateTime.Now;
            DateTime payTime = DateTime.Now;
            string receipt = string.Empty;
            int lineNo = 0;
            string seller = string.Empty;
            string sellerName = string.Empty;
            g.xdic sale = null;
            if (obj1 is long || obj1 is int)
            {
                long id = obj1 is long ? (long)obj1 : (int)obj1;
                string sql = string.Format("select receid,\r\n\t\t\t\t\tselldate,\r\n\t\t\t\t\treceipt,\r\n\t\t\t\t\tline_no,\r\n\t\t\t\t\tseller,\r\n\t\t\t\t\t(select name from seller where seller.code=sales.seller) as sellername,\r\n\t\t\t\t\t(select max(selldate) from salestender_bak salestender where salestender.id=sales.id) as paytime\r\n\t\t\t\tfrom sales_bak sales where id={0}", id.ToString());
                List<g.xdic> rows = sqlca.GetSQLJSon(sql, Array.Empty<object>());
                sale = rows != null ? rows.FirstOrDefault() : null;
            }
            else if (obj1 is g.xdic)
            {
                sale = obj1 as g.xdic;
            }
            if (sale == null) return string.Empty;
            receid = sale.GetString("receid");
            sellDate = sale.GetDateTime("selldate");
            receipt = sale.GetString("receipt");
            lineNo = sale.GetInt32("line_no");
            seller = sale.GetString("seller");
            sellerName = sale.GetString("sellername");
            payTime = sale.GetDateTime("paytime");
            // A salesperson prints as [code]name; an empty code prints nothing.
            if (seller != string.Empty) seller = "[" + seller + "]" + sellerName;
            text = text.Replace("{收银员号}", receid);
            // For this one corpid, the receipt-number slot shows line_no padded to 8 digits
            // instead of the receipt field.
            if (SYS.corpid == "501419")
            {
                text = text.Replace("{收银小票号}", lineNo.ToString().PadLeft(8, '0'));
            }
            else
            {
                text = text.Replace("{收银小票号}", receipt);
            }
            text = text.Replace("{收银时间}", sellDate.ToString("yyyy-MM-dd HH:mm:ss"));
            text = text.Replace("{付款时间}", payTime.ToString("yyyy-MM-dd HH:mm:ss"));
            text = text.Replace("{当日流水号}", lineNo.ToString().PadLeft(8, '0'));
            text = text.Replace("{营业员}", seller);
            return text;
        }

        /// <summary>
        /// Fills Header.txt beside the bill template. The sample date 2000.01.01, machine number
        /// POS001 and 收银时间 are replaced with the sale's values, then 超市名称 placeholders get
        /// ShopName. A sale id takes a selldate from salesitems_bak (today if none or null)
        /// together with this machine's posid; a dictionary supplies posid and selldate; any other
        /// input returns an empty string.
        /// </summary>
        public string uf_print_header(object obj1)
        {
            string styleFile = new FileInfo(SYS.BillPrintStyle).Directory?.ToString() + "/Header.txt";
            string value = string.Empty;
            DateTime sellDate = DateTime.Today;
            string posid = SYS.posid;
            string text = _templates.GetString(styleFile);
            if (text == string.Empty || text == null)
            {
                text = base_function.ReadAllFormatText(styleFile);
                _templates[styleFile] = text;
            }
            if (obj1 is long || obj1 is int)
            {
                long id = obj1 is long ? (long)obj1 : (int)obj1;
                string sql = "select selldate from salesitems_bak where id=" + id.ToString();
                using (IDataReader reader = sqlca.GetReader(sql))
                {
                    // Only the first row read is used, and the query has no ORDER BY, so the time
                    // comes from whichever item row the database returns first.
                    if (reader.Read())
                    {
                        sellDate = reader.IsDBNull(0) ? DateTime.Today : reader.GetDateTime(0);
                    }
                }
            }
            else if (obj1 is g.xdic)
            {
                g.xdic sale = obj1 as g.xdic;
                posid = sale.GetString("posid");
                sellDate = sale.GetDateTime("selldate");
            }
            else
            {
                return string.Empty;
            }
            text = text.Replace("2000.01.01", sellDate.ToString("yyyy.MM.dd"));
            // Machine numbers longer than 12 characters are cut to 12.
            if (posid.Length > 12) posid = posid.Substring(0, 12);
            text = text.Replace("机号:POS001", "机号:" + posid);
            // The braced form is replaced before the bare word so no braces remain around the
            // time. Both replacements run before uf_get_PrnDetail, which cannot parse a
            // placeholder without commas.
            text = text.Replace("{收银时间}", sellDate.ToString("HH:mm:ss"));
            text = text.Replace("收银时间", sellDate.ToString("HH:mm:ss"));
            List<n_style> styles = uf_get_PrnDetail(text);
            foreach (n_style style in styles)
            {
                if (style.Item == "超市名称")
                {
                    // Only ShopName is used here, while uf_printdebit prefers companyname.
                    string shopName = SYS.posetup["ShopName"];
                    value = FormatToText(style, shopName);
                }
                text = text.Replace(style.Text, value);
            }
            return text;
        }

        /// <summary>
        /// Builds the member points section from 积分信息.txt for a sale. It fills the card face,
        /// customer name, points earned, total points less those spent as 积分 tender in this sale,
        /// and optionally a masked card face. A wholesale client adds a 客户编号 line, and with no
        /// member card only that line is returned. The result is empty when the sale has neither a
        /// card (other than type 02) nor a client.
        /// </summary>
        public string uf_print_integral(long li_id)
        {
            string styleFile = Path.Combine(new FileInfo(SYS.BillPrintStyle).Directory?.ToString(), "积分信息.txt");
            string text = _templates.GetString(styleFile);
            if (text == string.Empty || text == null)
            {
                text = base_function.ReadAllFormatText(styleFile);
                _templates[styleFile] = text;
            }
            string customerId = string.Empty;
            string integralState = string.Empty;
            string cardFace = string.Empty;
            string name = string.Empty;
            decimal integral = 0.00m;
            decimal integralAll = 0.00m;
            decimal integralPay;
            string sql = string.Format("select client from sales_bak where id={0}", li_id);
            string client = sqlca.GetString(sql, Array.Empty<object>());
            // Points come from the sale when recorded there, otherwise from the card. The total is
            // the sale's earlier total plus this sale's points. integral_pay sums 积分 tenders paid
            // with this sale's card inside the 6000-second window.
            sql = string.Format("select \r\n\t\t\t\t\tvip_cards.card_id,\r\n\t\t\t\t\tvip_cards.card_face,\r\n\t\t\t\t\tifnull(sales.integral,vip_cards.integral) as integral,\r\n\t\t\t\t\tifnull(sales.integral_all + sales.integral,vip_cards.integral_all) as integral_all,\r\n\t\t\t\t\tvip_cards.customer_id,\r\n\t\t\t\t\tvip_cards.integral_state,\r\n\t\t\t\t\tifnull((select sum(sum_price) from salestender_bak salestender where salestender.id={0} and salestender.selldate>=date_add(sales.selldate,interval -6000 second) and salestender.payment='积分' and salestender.cardid=sales.cardid),0) as integral_pay,\r\n\t\t\t\t\tifnull(sales.client,'') as client\r\n\t\t\t\tfrom vip_cards,sales_bak sales \r\n\t\t\t\twhere sales.id={0} and sales.cardid=vip_cards.card_id and vip_cards.card_type<>'02'\r\n\t\t\t\t\tand sales.cardid<>'' and sales.cardid is not null;", li_id.ToString());
            using (IDataReader reader = sqlca.GetReader(sql))
            {
                if (reader.Read())
                {
                    cardFace = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                    integral = reader.IsDBNull(2) ? 0.00m : reader.GetDecimal(2);
                    integralAll = reader.IsDBNull(3) ? 0.00m : reader.GetDecimal(3);
                    customerId = reader.IsDBNull(4) ? string.Empty : reader.GetString(4);
                    integralState = reader.IsDBNull(5) ? string.Empty : reader.GetString(5);
                    integralPay = reader.IsDBNull(6) ? decimal.Zero : reader.GetDecimal(6);
                    client = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);
                    // Points spent in this sale are taken off the total, so a total of 500 with
                    // 120 paid in points shows 380.
                    integralAll -= integralPay;
                }
                else if (client == string.Empty)
                {
                    return string.Empty;
                }
            }
            if (client != string.Empty)
            {
                // branch_id is the largest client code that this client's code extends by at least
                // one more character, through the LIKE pattern code followed by _%.
                sql = string.Format("select (select max(b1.code) from batch_client b1 where batch_client.code like concat(b1.code,'_%') limit 1) as branch_id,name from batch_client where code='{0}'", SqlText(client));
                List<g.xdic> clients = sqlca.GetSQLJSon(sql, Array.Empty<object>());
                if (clients != null && clients.Count > 0)
                {
                    client = clients[0].GetString("branch_id");
                    name = clients[0].GetString("name");
                    if (cardFace == string.Empty)
                    {
                        return "客户编号:[" + client + "]" + name;
                    }
                    text = "客户编号:[" + client + "]" + name + "\r\n" + text;
                }
            }
            sql = string.Format("select name from vip_customers where id='{0}'", SqlText(customerId));
            name = sqlca.GetString(sql, Array.Empty<object>());
            text = text.Replace("{卡号}", cardFace);
            text = text.Replace("{顾客姓名}", name);
            // The mask keeps the first two characters, adds four stars, then keeps the last third:
            // ABCDEFGHIJKL gives AB****IJKL. Card faces under 6 characters leave {卡号掩码} in the
            // text as it is.
            if (cardFace.Length >= 6 && !(text.IndexOf("{卡号掩码}") < 0))
            {
                string maskedFace = cardFace.Substring(0, 2) + "****" + g.xapi.right(cardFace, cardFace.Length / 3);
                text = text.Replace("{卡号掩码}", maskedFace);
            }
            // With integral_state N, the points placeholders are left unreplaced.
            if (integralState != "N")
            {
                text = text.Replace("{本次积分}", integral.ToString("0.00"));
                text = text.Replace("{总积分}", integralAll.ToString("0.00"));
            }
            return text;
        }

        /// <summary>
        /// Prints coupon slips the same way as uf_print_cardfq, but obj holds the coupon rows
        /// directly: one dictionary, a list or an object[]. Each row gets ShopName added in place,
        /// and null fields clear their placeholders.
        /// </summary>
        public void uf_print_json(object obj, string StyleFile)
        {
            string styleFile = StyleFile;
            object[] rows = new object[0];
            if (StyleFile != string.Empty)
            {
                if (!File.Exists(styleFile)) throw new Exception("打印格式文件不存在!");
            }
            else
            {
                styleFile = Path.Combine(Jalmevik.NoName.ApplicationPath, "PrnStyle", "促销送微卡券凭条", "促销送微卡券凭条.txt");
            }
            string text = _templates.GetString(styleFile);
            if ((text == null || text == string.Empty) && !((Dictionary<string, object>)_templates).ContainsKey(styleFile))
            {
                text = base_function.readFile(styleFile);
                _templates[styleFile] = text;
            }
            if (obj is g.xdic)
            {
                rows = new object[] { obj };
            }
            else if (obj is List<g.xdic>)
            {
                rows = (obj as List<g.xdic>).ToArray();
            }
            else if (obj is object[])
            {
                rows = obj as object[];
            }
            string shopName = SYS.posetup["companyname"];
            if (shopName == string.Empty) shopName = SYS.posetup["ShopName"];
            string template = text;
            foreach (g.xdic row in rows)
            {
                row["ShopName"] = shopName;
                text = template;
                foreach (KeyValuePair<string, object> field in (Dictionary<string, object>)row)
                {
                    if (field.Value == null)
                    {
                        text = Regex.Replace(text, "{" + field.Key + "}", "", RegexOptions.IgnoreCase);
                    }
                    else
                    {
                        switch (field.Key.ToLower())
                        {
                            case "startdate":
                            case "enddate":
                                text = Regex.Replace(text, "{" + field.Key + "}", field.Value.ToString().Substring(0, 10), RegexOptions.IgnoreCase);
                                break;
                            default:
                                text = Regex.Replace(text, "{" + field.Key + "}", field.Value.ToString(), RegexOptions.IgnoreCase);
                                break;
                        }
                    }
                }
                // A slip under 10 characters ends the method, so later rows are not printed.
                if (text.Length < 10) return;
                try
                {
                    string[] pages = text.Split(new string[] { "</CUT>" }, StringSplitOptions.None);
                    foreach (string page in pages)
                    {
                        if (page.Trim() == string.Empty) continue;
                        string cardNum = row.GetString("card_num");
                        if (cardNum != string.Empty)
                        {
                            string barcodeFile = Jalmevik.NoName.ApplicationPath + "\\barcode\\";
                            if (!Directory.Exists(barcodeFile)) Directory.CreateDirectory(barcodeFile);
                            barcodeFile = barcodeFile + cardNum + ".bmp";
                            if (File.Exists(barcodeFile)) File.Delete(barcodeFile);
                            n_bmpobject bmp = new n_bmpobject();
                            bmp.IncludeLabel = true;
                            bmp.MakeBarcodeBmpFile(barcodeFile, cardNum, "CODE128", 400, 120);
                            byte[][] data = uf_print_bmp(page, barcodeFile, "");
                            if (SYS.BankPrinter == "凭证打印机" && !SYS.ReceiptPrinterPort.StartsWith("NUL"))
                            {
                                uf_print_text(SYS.BankPrinter, SYS.ReceiptPrinterName, SYS.ReceiptPrinterPort, data);
                            }
                            else
                            {
                                uf_print_text(data);
                            }
                        }
                        else
                        {
                            if (SYS.BankPrinter == "凭证打印机" && !SYS.ReceiptPrinterPort.StartsWith("NUL"))
                            {
                                uf_print_text(SYS.ReceiptPrinterType, SYS.ReceiptPrinterName, SYS.ReceiptPrinterPort, page);
                            }
                            else
                            {
                                uf_print_text(page);
                            }
                        }
                    }
                }
                catch
                {
                    iw_parent.Fun.uf_errorwait("打开打印机失败！");
                }
            }
        }

        /// <summary>
        /// Builds the coupon section from 送券信息.txt beside the bill template: one block per coupon
        /// with send_money above zero, filled with its ttype code, name and amount, and each block
        /// followed by CRLF.
        /// </summary>
        public string uf_print_salefq(List<g.xdic> sl)
        {
            string result = string.Empty;
            string styleFile = new FileInfo(SYS.BillPrintStyle).Directory?.ToString() + "/送券信息.txt";
            string text = _templates.GetString(styleFile);
            if (text == string.Empty || text == null)
            {
                text = base_function.readFile(styleFile);
                _templates[styleFile] = text;
            }
            string template = text;
            foreach (g.xdic coupon in sl)
            {
                text = template;
                decimal sendMoney = coupon.GetDecimal("send_money");
                if (sendMoney <= decimal.Zero) continue;
                text = text.Replace("{券代码}", ForestJson.GetItem(coupon, "ttype"));
                text = text.Replace("{券名称}", ForestJson.GetItem(coupon, "name"));
                text = text.Replace("{券金额}", sendMoney.ToString("0.00"));
                result = result + text + "\r\n";
            }
            return result;
        }

        /// <summary>
        /// 交班凭条; rs 为未上传的单据数(nums)和金额(sum_sell), 可为空
        /// </summary>
        public void uf_print_outmsg(g.xdic rs)
        {
            // The title is indented by eight spaces and uses OpeationType, or 交班 when that is
            // empty.
            string text = "        " + (SYS.OpeationType == string.Empty ? "交班" : SYS.OpeationType) + "\r\n"
                + "机号:" + SYS.posid + "  收银员:" + SYS.receid + "\r\n"
                + "时间:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n";
            // The unsent line appears only when nums is above zero; a null rs prints the slip
            // without it.
            if (rs != null && rs.GetDecimal("nums") > 0)
                text += "未上传:" + rs.GetString("nums") + "笔  金额:" + rs.GetDecimal("sum_sell").ToString("0.00") + "\r\n";
            // Printed on the default printer with a paper cut.
            uf_print_text(text, true);
        }

        /// <summary>
        /// Default printer settings, no cut.
        /// </summary>
        public virtual void uf_print_text(object obj1)
        {
            uf_print_text(SYS.PrinterType, SYS.PrinterName, SYS.PrinterPort, obj1, false);
        }

        /// <summary>
        /// Default printer settings; CutPaper decides the cut.
        /// </summary>
        public virtual void uf_print_text(object obj1, bool CutPaper)
        {
            uf_print_text(SYS.PrinterType, SYS.PrinterName, SYS.PrinterPort, obj1, CutPaper);
        }

        /// <summary>
        /// Given printer settings, no cut.
        /// </summary>
        public virtual void uf_print_text(string PrinterType, string PrinterName, string PrinterPort, object obj1)
        {
            uf_print_text(PrinterType, PrinterName, PrinterPort, obj1, false);
        }

        /// <summary>
        /// Main print entry. It deletes a leftover Maxpos_Print.txt in the application folder
        /// (errors ignored), fills PrinterCutInfo on first use and passes the data and port to
        /// Print. PrinterCutInfo is computed only once, so a later change of SYS.PrinterDeviceType
        /// does not affect this instance.
        /// </summary>
        public virtual void uf_print_text(string PrinterType, string PrinterName, string PrinterPort, object obj1, bool CutPaper)
        {
            string printFile = Jalmevik.NoName.ApplicationPath + "\\Maxpos_Print.txt";
            try
            {
                if (File.Exists(printFile)) File.Delete(printFile);
            }
            catch
            {
            }
            if (PrinterCutInfo == null) PrinterCutInfo = GetPrinterCutInfo(SYS.PrinterDeviceType);
            Print(obj1, PrinterPort, CutPaper);
        }

        public virtual void Print(object obj1, string ls_port, bool CutPaper = false)
        {
            // Output for the ports NUL, NULL or an empty port is dropped without error.
            if (ls_port == "NUL" || ls_port == "NULL" || ls_port == string.Empty) return;
            // Image chunk arrays from uf_print_bmp are joined back into one text for the printer.
            if (obj1 is byte[][]) obj1 = string.Concat((obj1 as byte[][]).Select(b => Encoding.Default.GetString(b)));
            // Printing runs on a background task, so the call returns before the data reaches the
            // printer and errors are not seen by the caller. Each task starts when the one before
            // it has ended, so chunks and slips reach the printer whole and in the order sent.
            lock (__PrinterJob) __PrintTask = __PrintTask.ContinueWith(_ =>
            {
                // ContinueWith without options runs whatever the earlier task's outcome, so a
                // failed job does not block the jobs queued after it.
                if (CutPaper && !string.IsNullOrEmpty(PrinterCutInfo))
                {
                    // A cut appends ESC 'd' with the byte 5, then the cut command; when no cut
                    // command is known, the text is printed uncut.
                    Print((obj1 as string) + "\u001Bd\u0005" + PrinterCutInfo);
                }
                else
                {
                    // Other non-string data becomes null here.
                    Print(obj1 as string);
                }
            }, TaskScheduler.Default);
        }

        public virtual void sPrint(object obj1, string ls_port, bool CutPaper = false)
        {
        }

        public void WinPrint(string p_PrintName, object obj1, bool CutPaper = false)
        {
        }

        /// <summary>
        /// Copies the Encoding.Default bytes of the string into unmanaged memory, passes the
        /// pointer and length to SendBytesToPrinter and frees the memory again. It returns true
        /// whatever that call returns.
        /// </summary>
        public static bool SendStringToPrinter(string szPrinterName, string szString)
        {
            byte[] bytes = Encoding.Default.GetBytes(szString);
            IntPtr buffer = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            SendBytesToPrinter(szPrinterName, buffer, bytes.Length);
            Marshal.FreeCoTaskMem(buffer);
            return true;
        }

        public static bool SendBytesToPrinter(string szPrinterName, nint pBytes, int dwCount)
        {
            return false;
        }

        /// <summary>
        /// Writes through the printer created in Open. Called from the print task, so a null
        /// _printer fails there rather than at the caller.
        /// </summary>
        public virtual void Print(string text)
        {
            _printer.Print(text);
        }

        /// <summary>
        /// Fills Total.txt beside the bill template with the sale's totals: item count, quantity,
        /// amount, discounts, special and regular sales, unit count, amount before discount and 满省
        /// savings. For a sale id, agio (100 when null) and rebate are read from sales_bak and the
        /// rest from an aggregate over the items. A dictionary must hold the same keys plus agio
        /// and discount. A 刷卡优惠 line is then filled in or removed.
        /// </summary>
        public string uf_print_total(object obj1)
        {
            string styleFile = new FileInfo(SYS.BillPrintStyle).Directory?.ToString() + "/Total.txt";
            string text = _templates.GetString(styleFile);
            if (text == string.Empty || text == null)
            {
                text = base_function.ReadAllFormatText(styleFile);
                _templates[styleFile] = text;
            }
            List<n_style> styles = uf_get_PrnDetail(styleFile);
            string sql;
            string value = string.Empty;
            string result = string.Empty;
            string template = text;
            decimal number;
            decimal agio = 0.00m;
            decimal rebate = 0.00m;
            long id = 0L;
            g.xdic total = null;
            if (obj1 is long || obj1 is int)
            {
                id = obj1 is long ? (long)obj1 : (int)obj1;
                sql = string.Format("select discount,rebate from sales_bak sales where id={0}", obj1);
                IDataReader reader = sqlca.GetTableReader(sql, Array.Empty<object>());
                if (reader.Read())
                {
                    agio = reader.IsDBNull(0) ? new decimal(100) : reader.GetDecimal(0);
                    rebate = reader.IsDBNull(1) ? decimal.Zero : reader.GetDecimal(1);
                }
                reader.Close();
                // {1} is the id padded to 8 digits and used as the receipt number for the 满省
                // table. selltype 2 to 9 counts as special price (sum_tj), and the rest as regular
                // (sum_zj). A 13-digit barcode not starting with 69, for a code listed in sh_tld,
                // counts as one unit in nums.
                sql = string.Format("select\r\n\t\t\t\tcount(distinct code) as items,\r\n\t\t\t\tsum(salesitems.amount * sales.returngoods) as amount,\r\n\t\t\t\tsum(salesitems.sum_sell * sales.returngoods) as sum_sell,\r\n\t\t\t\tsum(case when ifnull(salesitems.price,0)<=0 then 0 else salesitems.amount * salesitems.price - salesitems.sum_sell end) as sum_discount,\r\n\t\t\t\tsum(case when ifnull(salesitems.selltype,0) in (2,3,4,5,6,7,8,9) then salesitems.sum_sell else 0 end) as sum_tj,\r\n\t\t\t\tsum(case when ifnull(salesitems.selltype,0) not in (2,3,4,5,6,7,8,9) then salesitems.sum_sell else 0 end) as sum_zj,\r\n\t\t\t\tsum(case when length(salesitems.barcode)=13 and salesitems.barcode not like '69%' and exists(select 1 from sh_tld where sh_tld.code=salesitems.code) then 1 else salesitems.amount end) as nums,\r\n\t\t\t\tsum(salesitems.amount * salesitems.price) as sum_price,\r\n\t\t\t\t(select sum(discount) from sell_waste_disc_bak s1 where s1.receipt='{1}' and s1.selldate>=date_format(sales.selldate,'%Y-%m-%d')) as sum_ms,\r\n\t\t\t\tsum(case when ifnull(salesitems.selltype,0) in (9) then salesitems.sum_sell else 0 end) as sum_hyklzk,\t-- 会员卡类折扣促销金额\r\n\t\t\t\tsum(case when ifnull(salesitems.selltype,0) in (2,3,4,5,6,7,8,9) then salesitems.sum_sell else 0 end) - sum(case when ifnull(salesitems.selltype,0) in (9) then salesitems.sum_sell else 0 end) as sum_bhhyklzk -- 不含卡类折扣促销\r\n\tfrom salesitems_bak salesitems,sales_bak sales\r\n\twhere salesitems.id={0} and sales.id={0} and sales.id=salesitems.id\r\n\t\t\tand salesitems.selldate>=date_add(sales.selldate,interval -6000 second)\r\n\t\t\tand salesitems.type not in ('作废','删除')\r\n\t\t\tand salesitems.code in (select s1.code from salesitems_bak s1 where s1.id={0} and s1.selldate>=date_add(sales.selldate,interval -6000 second) group by s1.code having sum(s1.amount)<>0)", obj1, obj1.ToString().PadLeft(8, '0'));
                List<g.xdic> rows = sqlca.GetSQLJSon(sql, Array.Empty<object>());
                total = rows.FirstOrDefault();
                total["agio"] = agio;
                total["discount"] = rebate;
            }
            else if (obj1 is g.xdic)
            {
                total = obj1 as g.xdic;
                agio = total.GetDecimal("agio");
                rebate = total.GetDecimal("discount");
            }
            if (total == null) return string.Empty;
            text = template;
            foreach (n_style style in styles)
            {
                switch (style.Item)
                {
                    case "品种":
                        number = total.GetInt32("items");
                        value = number.ToString("0");
                        break;
                    case "数量":
                        number = total.GetDecimal("amount");
                        value = number.ToString("0.0");
                        break;
                    case "金额":
                        value = total.GetDecimal("sum_sell").ToString("0.00");
                        break;
                    case "整单折扣":
                        value = agio.ToString("0.0");
                        break;
                    case "整单折让":
                        value = rebate.ToString("0.00");
                        break;
                    case "优惠金额":
                        number = total.GetDecimal("sum_discount");
                        // A negative discount prints as 0.00.
                        if (number < decimal.Zero) number = default(decimal);
                        value = number.ToString("0.00");
                        break;
                    case "特价商品":
                        value = total.GetDecimal("sum_tj").ToString("0.00");
                        break;
                    case "正价商品":
                        value = total.GetDecimal("sum_zj").ToString("0.00");
                        break;
                    case "单品支数":
                        value = total.GetDecimal("nums").ToString("0.0");
                        break;
                    case "折扣前金额":
                        value = total.GetDecimal("sum_price").ToString("0.00");
                        break;
                    case "满省金额":
                        number = total.GetDecimal("sum_ms");
                        // 满省 prints as 满省: followed by the amount only when the amount is not
                        // zero; otherwise the field is blank.
                        value = number != decimal.Zero ? string.Format("满省:{0}", number.ToString("0.00")) : "";
                        break;
                }
                int width = GetStringWidthLength(value);
                // Only R right-aligns; other alignments pad on the right, and values as wide as
                // the field or wider are cut.
                if (!(width < style.Length))
                {
                    value = GetSubstring(value, style.Length);
                }
                else if (style.Alignment == "R")
                {
                    value = new string(' ', style.Length - width) + value;
                }
                else
                {
                    value += new string(' ', style.Length - width);
                }
                text = text.Replace(style.Text, value);
            }
            result += text;
            // The card discount is the list-price excess over the selling amount on selltype 7
            // items. When positive, the 刷卡优惠 label gets the amount. Otherwise the label is removed
            // together with the line break before it, in either its CRLF or LF form.
            sql = string.Format("select sum(amount*price - sum_sell) from salesitems_bak where id={0} and selltype=7 and amount*price > sum_sell", id);
            decimal cardDiscount = sqlca.GetDecimal(sql);
            if (cardDiscount > decimal.Zero)
            {
                result = result.Replace("刷卡优惠", string.Format("刷卡优惠:{0}", cardDiscount.ToString("0.00")));
            }
            else
            {
                result = result.Replace("\r\n刷卡优惠", "").Replace("\n刷卡优惠", "");
            }
            return result;
        }
    }
}
