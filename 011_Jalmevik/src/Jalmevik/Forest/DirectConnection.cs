/*
 * A connection that opens nothing: Open and Close are empty, sAuthen only stores the config and
 * token it is handed, and Clone carries them over with the base settings.
 */
using Velvovio;
using SSPOS;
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

		/// <summary>
		/// Expects the config at objs[0] and the token list at objs[1]; the "as" casts leave a
		/// field null if that element has another type.
		/// </summary>
		public override void sAuthen(List<object> objs)
		{
			sys_config = objs[0] as g.xdicstring;
			List<object> list = objs[1] as List<object>;
			sys_token = list;
		}

		public override object Clone()
		{
			// The clone shares the same sys_token list and sys_config object, and a null Port
			// becomes "0".
			return new DirectConnection
			{
				corpid = base.corpid,
				organ = base.organ,
				ConnectionType = base.ConnectionType,
				sys_token = sys_token,
				sys_config = sys_config,
				DBMS = base.DBMS,
				Server = base.Server,
				Port = (base.Port ?? "0"),
				Database = base.Database,
				AppSecrect = base.AppSecrect,
				__access_token = __access_token
			};
		}
	}
}
