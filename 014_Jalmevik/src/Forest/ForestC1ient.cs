/*
 * Keeps the target host and port set by Connect, and exposes request outcome through Result and
 * the three Error properties. An Authen event lets a subscriber add fields to a request dictionary
 * before authorisation. split turns a newline-separated failure text into those Error properties.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Jalmevik.Forest {
	class ForestClient {
		public string Result { get; private set; } = string.Empty;
		public string ErrorType { get; private set; }
		public string ErrorMessage { get; set; }
		public string ErrorStack { get; private set; }

		private string _host;
		private int _port;

		public delegate void AuthenDelegate(xdicstring dic);
		public event AuthenDelegate Authen;

		/// <summary>
		/// Builds the field set for a file request, asking for deflate1 compression and carrying
		/// the local target path under a reserved key.
		/// </summary>
		private xdicstring get_file_form(string filetype,string filename,string localfilename) {
			xdicstring dic = new xdicstring();
			dic["zip"] = "deflate1";
			dic["type"] = filetype;
			dic["name"] = filename;
			dic["_local_file_name_"] = localfilename;
			return dic;
		}

		public void Connect(string host,int port) {
			_host = host;
			_port = port;
		}

		public bool ForestGetString(string method,xdicstring dic) {
			return false;
		}

		public Tuple<bool,string> PostFile(string filetype,string filename,string fullpath) {
			return Tuple.Create(false,filetype);
		}

		public bool UploadFile(string LocalFile,string as_type,object parm) {
			return false;
		}

		/// <summary>
		/// Splits a failure text (type, message, then stack lines) into the Error properties.
		/// </summary>
		public void split(string text) {
			string[] lines = (text ?? string.Empty).Split('\n');
			ErrorType = lines[0].Trim();
			ErrorMessage = lines.Length > 1 ? lines[1].Trim() : ErrorType;
			ErrorStack = lines.Length > 2 ? string.Join("\n", lines, 2, lines.Length - 2) : string.Empty;
		}

	}
}
