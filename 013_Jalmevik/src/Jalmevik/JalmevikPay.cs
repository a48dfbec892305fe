/*
 * Sends signed JSON requests to a payment API over HTTP POST and returns the parsed reply. Each
 * public call builds a request dictionary, may add an "opts" marker, and passes it to postreq.
 * postreq adds corpcode, a nonce and a sign computed by Utils.HashSign with corpsecret, then
 * checks the reply's sign on successful replies other than bill downloads. Transport errors and
 * sign mismatches come back as a FAILURE return_code with a "ZG:" message instead of an exception.
 */
using System;
using g;

namespace Jalmevik
{
	public class JalmevikPay
	{
		public static readonly string formalpayapihost = "https://payapi2.example:3443";
		/// <summary>
		/// Mutable base URL read by postreq; usehost replaces it for all later calls.
		/// </summary>
		public static string payapihost = formalpayapihost;

		public static JsonDict TradePay( string corpcode, string corpsecret
				, string tradeno, string authcode, string subject, decimal totalamount
				, string deviceinfo = null, bool source = false )
		{
			var dicreq = new JsonDict
			{
				["trade_no"] = tradeno,
				["subject"] = subject,
				["total_amount"] = (int)(totalamount * 100),
				["auth_code"] = authcode,
			};
			if( AppHelper.valid( deviceinfo ) ) {
				dicreq[ "device_info" ] = deviceinfo;
			}
			return TradePay( corpcode, corpsecret, dicreq, source );
		}
		
		public static JsonDict TradePay( string corpcode, string corpsecret, JsonDict dicreq, bool source = false )
		{
			if( source ) {
				dicreq["opts"] = "_";
			}
			return postreq( "trade/pay", corpcode, corpsecret, dicreq );
		}
		
		public static JsonDict TradeQuery( string corpcode, string corpsecret, string tradeno, bool source = false )
		{
			var dicreq = new JsonDict
			{
				["trade_no"] = tradeno,
			};
			if( source ) {
				dicreq["opts"] = "_";
			}
			return postreq( "trade/query", corpcode, corpsecret, dicreq );
		}

		public static JsonDict TradeClose( string corpcode, string corpsecret, string tradeno, bool source = false )
		{
			var dicreq = new JsonDict
			{
				["trade_no"] = tradeno,
			};
			if( source ) {
				dicreq["opts"] = "_";
			}
			return postreq( "trade/close", corpcode, corpsecret, dicreq );
		}

		public static JsonDict DownloadBill( string corpcode, string corpsecret, DateTime date )
		{
			var dicreq = new JsonDict
			{
				["bill_date"] = date.ToString("yyyyMMdd"),
			};
			return postreq( "trade/bill", corpcode, corpsecret, dicreq );
		}
		
		public static JsonDict CheckBill( string corpcode, string corpsecret, DateTime date )
		{
			var dicreq = new JsonDict
			{
				["bill_date"] = date.ToString("yyyyMMdd"),
			};
			return postreq( "trade/check", corpcode, corpsecret, dicreq );
		}
		
		public static void usehost( string host )
		{
			payapihost = host;
		}
		
		private static JsonDict postreq( string path, string corpcode, string corpsecret, JsonDict dicreq )
		{
			dicreq["corpcode"] = corpcode;
			// A nonce supplied by the caller is kept; otherwise a new one is generated before
			// signing.
			if( !dicreq.ContainsKey("nonce") ) {
				dicreq["nonce"] = AppHelper.nonce();
			}
			// The sign is computed after corpcode and nonce are set, so it covers both.
			dicreq["sign"] = Utils.HashSign( dicreq, corpsecret, "sign", "key" );

			JsonDict dicrep;
			string sjson;
			try {
				sjson = HttpHelper.postText( payapihost+"/"+path, Json.stringify( dicreq ), "application/json" );
			} catch( Exception e ) {
				dicrep = new JsonDict {
					["return_code"] = "FAILURE",
					["return_msg"] = "ZG:" + e.Message,
				};
				return dicrep;
			}
			dicrep = Json.dictify( sjson );
			// Check sign on main transactions
			if( dicrep.str("return_code") == "SUCCESS" && path != "trade/bill" ) {
				var sign = Utils.HashSign( dicrep, corpsecret, "sign", "key" );
				if( sign != dicrep.str("sign") ) {
					dicrep["return_code"] = "FAILURE";
					dicrep["return_msg"] = "ZG:invalid sign";
				}
			}
			return dicrep;
		}
	}
}
