using System;

namespace g
{
	/// <summary>
	/// Short log calls with an optional tag, written through LOG.
	/// </summary>
	public static class Log
	{
		public static void d( string message, string tag = null ) => LOG.d( text( message, tag ) );
		public static void i( string message, string tag = null ) => LOG.i( text( message, tag ) );
		public static void w( string message, string tag = null ) => LOG.w( text( message, tag ) );
		public static void e( string message, string tag = null ) => LOG.e( text( message, tag ) );

		// "[tag] message", or the message alone when there is no tag
		private static string text( string message, string tag )
		{
			return tag == null ? message : "[" + tag + "] " + message;
		}
	}
}
