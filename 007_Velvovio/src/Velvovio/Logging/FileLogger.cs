/*
 * Writes log lines to a file under a logs folder. The file is opened on the first message that
 * passes Level and is flushed by a 60-second timer. Dispose stops the timer, closes the writer and
 * renames the file from .logging to .log.
 */
namespace Velvovio.Logging;

public class FileLogger : ILoggerProvider
{
    public LogLevel Level { get; set; } = LogLevel.Warning;
    private string _filename;
    private TextWriter _writer;
    private Timer _timer;
    const int _writer_flush_interval = 60; //seconds

    public void Log(LogLevel level, string text)
    {
        if (level < Level) return;
        // If an earlier open failed, the writer is still null, so every later call tries to open
        // it again.
        if (_writer == null) open();
        _writer?.WriteLine(text);
    }
    public void Dispose()
    {
        close();
        GC.SuppressFinalize(this);
    }
    void open()
    {
        if (!Directory.Exists("logs")) Directory.CreateDirectory("logs");
        // The name is the local time as yyyyMMdd_HHmmss plus eight lowercase hex digits taken from
        // the first four bytes of a new GUID, so two files opened in the same second still get
        // different names.
        _filename = $"logs\\{DateTime.Now:yyyyMMdd_HHmmss}_{BitConverter.ToString(Guid.NewGuid().ToByteArray(), 0, 4).Replace("-", "").ToLower()}.logging";
        try
        {
            _writer = TextWriter.Synchronized(new StreamWriter(_filename));
        }
        catch (Exception e)
        {
            Console.WriteLine("**** 143611102 " + e.Message);
        }

        if (_writer != null)
        {
            try
            {
                _timer = new Timer(state =>
                {
                    _writer.Flush();
                },//TimerCallback
                    null,//TimerCallback參數
                    _writer_flush_interval * 1000,//第一次執行時間間隔
                    _writer_flush_interval * 1000);//之後執行時間間隔 
            }
            catch (Exception e)
            {
                Console.WriteLine("**** 143711102 " + e.Message);
            }
        }
    }
    void close()
    {
        if (_timer != null) try { _timer?.Dispose(); } finally { _timer = null; }

        if (_writer != null)
        {
            try { _writer?.Close(); } finally { _writer = null; }

            try { File.Move(_filename, Path.ChangeExtension(_filename, ".log")); } catch { }
        }
    }
}
