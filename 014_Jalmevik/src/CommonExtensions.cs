/*
 * Extension helpers over JsonDictionary, SqlBaseConnection and strings. Two obsolete aliases
 * forward to GetString and GetInt32. A query helper turns every row of a DataTable into a
 * JsonDictionary. A string can be rendered as a QR-code BMP on disk.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Jalmevik;

public static class CommonExtensions 
{
    [Obsolete]
    public static string GetText(this JsonDictionary dic, string name) => dic.GetString(name);
    [Obsolete]
    public static int GetInt(this JsonDictionary dic, string name) => dic.GetInt32(name);

    public static System.Collections.Generic.List<JsonDictionary> GetSQLJsonxxx(this SqlBaseConnection data, string sql, params object[] args)
    {
        System.Collections.Generic.List<JsonDictionary> list = new System.Collections.Generic.List<JsonDictionary>();
        // The table is disposed once all rows are converted; an empty result gives an empty list,
        // not null.
        using (DataTable dt = data.get_table(sql,args)) 
        {
        	var cols = dt.Columns;
        	foreach(DataRow row in dt.Rows)
            {
        		list.Add(global::Data.Extensions.DataAdapterExtensions.ToDictionary(row, cols));
            }
        }
        return list;
    }
    
	public static void to_QrCode(this string code,string as_path,int width)
    {
        // Writes a BMP of about width x width pixels; each module takes a whole number of pixels.
        using (var generator = new QRCoder.QRCodeGenerator())
        using (var data = generator.CreateQrCode(code, QRCoder.QRCodeGenerator.ECCLevel.M))
        using (var qr = new QRCoder.BitmapByteQRCode(data))
        {
            // Pixels per module is width divided by the module count, rounded down, with a floor
            // of 1: width 200 over 25 modules gives 8, while width 20 gives 1 and a larger image.
            System.IO.File.WriteAllBytes(as_path, qr.GetGraphic(Math.Max(1, width / data.ModuleMatrix.Count)));
        }
    }
} 
