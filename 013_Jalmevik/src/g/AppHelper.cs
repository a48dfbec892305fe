using System;

namespace g
{
	public static class AppHelper
	{
		/// <summary>
		/// Reads a switch from the environment variable <paramref name="name"/>: "1", "true" or
		/// "yes" is true, any other value false, and an unset variable gives <paramref name="def"/>.
		/// </summary>
		public static bool envbool( string name, bool def )
		{
			var value = Environment.GetEnvironmentVariable( name );
			if( value == null ) return def;
			value = value.Trim().ToLower();
			return value == "1" || value == "true" || value == "yes";
		}

		public static bool valid( string text )
		{
			return !string.IsNullOrEmpty( text );
		}

		/// <summary>
		/// 32 random hex characters.
		/// </summary>
		public static string nonce()
		{
			return Guid.NewGuid().ToString( "N" );
		}
	}
}
