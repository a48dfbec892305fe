// Stand-in for the iFlytek offline TTS library (msc, a native Windows DLL not available here):
// only the members n_speech_xf calls. Login and a session succeed; each text put to a session is
// written as a line to <program folder>/Speech.txt instead of being synthesised (no audio comes back).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;

namespace TTS
{
    public enum ErrorCode
    {
        MSP_SUCCESS = 0,
        MSP_ERROR_NOT_INIT = 10111,
    }

    public enum SynthStatus
    {
        MSP_TTS_FLAG_STILL_HAVE_DATA = 1,
        MSP_TTS_FLAG_DATA_END = 2,
    }

    public static class TTSDll
    {
        /// <summary>The file each spoken text is written to.</summary>
        public static string SpeechFile => Path.Combine(AppContext.BaseDirectory, "Speech.txt");

        static readonly ConcurrentDictionary<string, IntPtr> sessions = new();
        static readonly object file = new();

        public static int MSPLogin(string usr, string pwd, string parameters)
        {
            return (int)ErrorCode.MSP_SUCCESS;
        }

        public static int MSPLogout()
        {
            return (int)ErrorCode.MSP_SUCCESS;
        }

        public static IntPtr QTTSSessionBegin(string parameters, ref int errorCode)
        {
            // The session id is an ANSI string the caller reads from the pointer.
            var id = "tts" + Guid.NewGuid().ToString("N");
            sessions[id] = Marshal.StringToHGlobalAnsi(id);
            errorCode = (int)ErrorCode.MSP_SUCCESS;
            return sessions[id];
        }

        public static int QTTSTextPut(string sessionID, string textString, uint textLen, string parameters)
        {
            if (!sessions.ContainsKey(sessionID)) return (int)ErrorCode.MSP_ERROR_NOT_INIT;
            lock (file) File.AppendAllText(SpeechFile, textString + Environment.NewLine);
            return (int)ErrorCode.MSP_SUCCESS;
        }

        public static IntPtr QTTSAudioGet(string sessionID, ref uint audioLen, ref SynthStatus synthStatus, ref int errorCode)
        {
            audioLen = 0;
            synthStatus = SynthStatus.MSP_TTS_FLAG_DATA_END;
            errorCode = (int)(sessions.ContainsKey(sessionID) ? ErrorCode.MSP_SUCCESS : ErrorCode.MSP_ERROR_NOT_INIT);
            return IntPtr.Zero;
        }

        public static int QTTSSessionEnd(string sessionID, string hints)
        {
            if (sessions.TryRemove(sessionID, out var p)) Marshal.FreeHGlobal(p);
            return (int)ErrorCode.MSP_SUCCESS;
        }
    }
}
