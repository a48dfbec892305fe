using System;
using System.IO;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Jalmevik.Forest {
	class ForestC1ient {
		public string Result { get; private set; }
		public string ErrorType { get; private set; }
		public string ErrorMessage { get; set; }
		public string ErrorStack { get; private set; }

		/// <summary>
		/// Connect only records the address; no socket is opened here, so later calls are the first
		/// to reach the server.
		/// </summary>
		private string _host;
		private int _port;

		public event Action<Core.xdicstring> Authen;

		/// <summary>
		/// Builds the request fields for fetching a file; the "_local_file_name_" entry carries the
		/// local target path alongside the server-side type and name.
		/// </summary>
		private Core.xdicstring get_file_form(string filetype,string filename,string localfilename) {
			Core.xdicstring dic = new Core.xdicstring();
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

		public bool ForestGetString(string method,Core.xdicstring dic) {
			return false;
		}

		public Tuple<bool,string> PostFile(string filetype,string filename,string fullpath) {
			return Tuple.Create(false,filetype);
		}

		public bool UploadFile(string LocalFile,string as_type,object parm) {
			return false;
		}

	}
}
