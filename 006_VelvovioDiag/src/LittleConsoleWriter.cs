/*
 * Reports UTF-8 as its encoding and copies every non-null string passed to WriteLine(string) into
 * Trace, so registered trace listeners also receive those console lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
namespace Velvovio.Diag;
#nullable enable
/// <summary>
/// 让 Console 输出用 UTF-8 编码并传给侦听器的 TextWriter
/// </summary>
public class LittleConsoleWriter : TextWriter
{
    public override Encoding Encoding
    {
        get { return Encoding.UTF8; }
    }

    public override void WriteLine(string? value)
    {
        base.WriteLine(value);
        if (value is null) return;
        Trace.WriteLine(value);
    }
}
