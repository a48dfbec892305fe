// Stand-in for the iFlytek offline TTS library (msc, a native Windows DLL not available here):
// only the members n_speech_xf calls. Login succeeds and a session never begins, so nothing is
// synthesised or played.
using System;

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
            // No local voice resources: no session.
            errorCode = (int)ErrorCode.MSP_ERROR_NOT_INIT;
            return IntPtr.Zero;
        }

        public static int QTTSTextPut(string sessionID, string textString, uint textLen, string parameters)
        {
            return (int)ErrorCode.MSP_ERROR_NOT_INIT;
        }

        public static IntPtr QTTSAudioGet(string sessionID, ref uint audioLen, ref SynthStatus synthStatus, ref int errorCode)
        {
            audioLen = 0;
            synthStatus = SynthStatus.MSP_TTS_FLAG_DATA_END;
            errorCode = (int)ErrorCode.MSP_ERROR_NOT_INIT;
            return IntPtr.Zero;
        }

        public static int QTTSSessionEnd(string sessionID, string hints)
        {
            return (int)ErrorCode.MSP_SUCCESS;
        }
    }
}
