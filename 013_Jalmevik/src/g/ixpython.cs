/*
 * Declares members that run code text or a file with output written to a Stream or TextWriter, and
 * a member that adds named variables.
 */
using System.IO;
using g;

namespace g
{
	public interface ixpython
	{
		void RunCode( string code, Stream stream );
		void RunCode( string code, TextWriter writer );
		void execfile( string path, Stream stream );
		void execfile( string path, TextWriter writer );
		void addvar( string name, object obj );
	}
}
