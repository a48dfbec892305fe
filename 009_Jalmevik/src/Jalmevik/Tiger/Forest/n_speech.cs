/*
 * Text-to-speech wrappers. A base class has do-nothing methods, one subclass uses the
 * System.Speech synthesizer, and another drives a native TTS library through TTSDll. The
 * constructor calls the virtual Init and the finalizer calls Close. The native subclass fills an
 * in-memory WAV stream: 44 reserved bytes, then polled PCM chunks, then a header written over the
 * reserved bytes. It then plays the stream or saves it to a file, and can cache it by text. All
 * native synthesis runs under a lock on that static cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TTS;

namespace Jalmevik.Tiger.Forest
{
    public class n_speech
    {
        public bool __init = false;
        public n_speech()
        {
            // Init is virtual and runs before the derived constructor body. Derived field
            // initializers run before the base constructor, so the speeker set in Init is not
            // reset to null afterwards.
            Init();
        }
        ~n_speech()
        {
            Close();
        }
        public virtual void Init()
        {
        }
        public virtual void Speak(string as_text, string FileName = "")
        {

        }
        public virtual void Speak(string as_text, bool solidvoice)
        {

        }
        public virtual void TextToWav(string as_text, string filename)
        { }
        public virtual void Close()
        {

        }
    }

    public class n_speech_Synthesizer : n_speech
    {
        private System.Speech.Synthesis.SpeechSynthesizer speeker = null;
        /// <summary>
        /// If the synthesizer cannot be created, the error is logged and speeker stays null.
        /// </summary>
        public override void Init()
        {
            try
            {
                speeker = new System.Speech.Synthesis.SpeechSynthesizer();
                speeker.SetOutputToDefaultAudioDevice();
            }
            catch (System.Exception e)
            {
                g.xerr.save_exception(e);
            }
        }

        public override void Speak(string as_text, string FileName = "")
        {
            // Queues SpeakAsync on the thread pool and returns at once; FileName and solidvoice
            // are not used by this subclass.
            Task.Run(() => {
                speeker.SpeakAsync(as_text);
            });
        }
        public override void Speak(string as_text, bool solidvoice)
        {
            Task.Run(() => {
                speeker.SpeakAsync(as_text);
            });
        }
    }

    public class n_speech_xf : n_speech
    {
        private static string AppID = "YOUR_XF_APPID";
        /// <summary>
        /// Cache of finished WAV streams keyed by exact text, shared by all instances. It is also
        /// the lock object that serializes every native synthesis call.
        /// </summary>
        private static readonly Dictionary<string, MemoryStream> _solid_voices = new Dictionary<string, MemoryStream>();

        /// <summary>
        /// Sequential fields of 4 and 2 bytes add up to 44 bytes with no padding, the size reserved
        /// at the start of the stream.
        /// </summary>
        private struct WAVE_Header
        {
            public int RIFF_ID;
            public int File_Size;
            public int RIFF_Type;
            public int FMT_ID;
            public int FMT_Size;
            public short FMT_Tag;
            public ushort FMT_Channel;
            public int FMT_SamplesPerSec;
            public int AvgBytesPerSec;
            public ushort BlockAlign;
            public ushort BitsPerSample;
            public int DATA_ID;
            public int DATA_Size;
        }

        public override void Init()
        {
            int ret = 0;

            var s = "appid = " + AppID;
            ret = TTSDll.MSPLogin(string.Empty, string.Empty, s); //第一个参数为用户名，第二个参数为密码，传NULL即可，第三个参数是登录参数
            // __init becomes true only when login returns 0; otherwise _speak tries to log in
            // again before each synthesis.
            if (ret != 0)
            {
            }
            else __init = true;
        }
        public override void Close()
        {
            int ret = 0;
            try
            {
                ret = TTSDll.MSPLogout();       //退出登录 
            }
            catch { }
        }
        public override void Speak(string str, string FileName = "")
        {
            Speak(str, false);
        }
        public override void Speak(string str, bool solidvoice)
        {

            // Returns immediately. Synthesis runs on a pool thread under the cache lock, so
            // concurrent requests are synthesized one at a time.
            Task.Run(() => {
                lock (_solid_voices)
                {
                    _speak(str, solidvoice);
                }
            });
        }
        private void _speak(string str, bool solidvoice, string filename = "")
        {
            // A cached stream is rewound and replayed with no native calls. This only applies when
            // the caller asks for the cached path.
            if (solidvoice && _solid_voices.ContainsKey(str))
            {
                var solidms = _solid_voices[str];
                solidms.Position = 0;
                using (SoundPlayer sp = new SoundPlayer(solidms))
                {
                    sp.Play();
                }
                return;
            }
            int ret = 0;
            string session_begin_params = "appid = " + AppID;
            string text = str;          //合成的语音文本内容(支持UTF8编码),若文件开头含有BOM头，请去除
            uint audio_len = 0;
            SynthStatus synth_status = SynthStatus.MSP_TTS_FLAG_STILL_HAVE_DATA;

            // When already logged in, ret stays 0 and the check below passes.
            if(!__init) ret = TTSDll.MSPLogin(string.Empty, string.Empty, session_begin_params);//第一个参数为用户名，第二个参数为密码，传NULL即可，第三个参数是登录参数	
            if (ret != 0)
            {
                return;
            }
            else __init = true;
            var tmppath = System.IO.Path.Combine(NoName.ApplicationPath, @"msc\res\tts");
            string DestStirng = $"engine_type=local,voice_name=xiaoyan,tts_res_path=fo|{tmppath}\\common.jet;fo|{tmppath}\\xiaoyan.jet,text_encoding=GB2312,volume=100";      //合成参数
            DestStirng = "engine_type = local, voice_name = xiaoyan, text_encoding = GB2312, tts_res_path = fo|res\\tts\\xiaoyan.jet;fo|res\\tts\\common.jet, sample_rate = 16000, speed = 65, volume = 100, pitch = 50, rdn = 2";
            // The session uses these parameters: local engine, GB2312 text and a 16000 Hz sample
            // rate, matching the header built later.
            IntPtr session_id = TTSDll.QTTSSessionBegin(DestStirng, ref ret);

            if (ret != 0)
            {
                return;
            }

            Encoding gb = System.Text.Encoding.GetEncoding("gb2312");
            // The byte count is measured in GB2312 to match text_encoding; for example, two
            // Chinese characters count as 4 bytes.
            ret = TTSDll.QTTSTextPut(Ptr2Str(session_id), text, (uint)gb.GetByteCount(text), string.Empty);
            if (ret != 0)
            {
                return;
            }
            MemoryStream ms = new MemoryStream();
            // Reserves 44 zero bytes that the WAV header overwrites once the data length is known.
            ms.Write(new byte[44], 0, 44);
            while (true)
            {
                // Polls chunks every 50 ms until the library reports data end or a non-zero code.
                // An empty chunk adds nothing.
                var IntPtr = TTSDll.QTTSAudioGet(Ptr2Str(session_id), ref audio_len, ref synth_status, ref ret);
                byte[] datas = new byte[audio_len];
                if (audio_len != 0)
                {
                    Marshal.Copy(IntPtr, datas, 0, (int)audio_len);
                }
                ms.Write(datas, 0, datas.Length);
                Thread.Sleep(50);

                if (SynthStatus.MSP_TTS_FLAG_DATA_END == synth_status || 0 != ret)
                {
                    break;
                }
            }

            // The data length excludes the reserved header. For example, 2 s of audio at 32000
            // bytes/s gives 64000 data bytes and a File_Size of 64036.
            WAVE_Header wh = getWave_Header((int)ms.Length - 44);
            byte[] bwh = StructToBytes(wh);

            ms.Position = 0;
            ms.Write(bwh, 0, bwh.Length);
            ms.Position = 0;
            SoundPlayer sndPlayer = new SoundPlayer(ms);
            // A cached stream stays open so a later cached request for the same text replays it.
            // Streams that are not cached are closed.
            if (solidvoice)
            {
                _solid_voices[str] = ms;
            }
            // With a file name the WAV is written to that file and not played.
            if (!string.IsNullOrEmpty(filename))
            {
                File.WriteAllBytes(filename, ms.ToArray());
            }
            else
            {
                sndPlayer.Play();
            }
            if (!solidvoice)
            {
                ms.Close();
            }
            ret = TTSDll.QTTSSessionEnd(Ptr2Str(session_id), "");
        }
        public override void TextToWav(string as_text, string filename)
        {
            // Takes the same lock as Speak and runs synchronously on the caller's thread; the
            // result is never cached.
            lock (_solid_voices)
            {
                _speak(as_text, false, filename);
            }
        }

        //实现结构体转换为byte数组 
        private static byte[] StructToBytes(object structure)
        {
            // Copies the struct through an unmanaged buffer of its marshalled size; the buffer is
            // freed in finally even if copying throws.
            int size = Marshal.SizeOf(structure);
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structure, buffer, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        private static WAVE_Header getWave_Header(int data_len)
        {
            // Describes mono 16-bit PCM at 16000 samples/s. BlockAlign is 1 channel × 2 bytes = 2,
            // and AvgBytesPerSec is 16000 × 2 = 32000. File_Size is data + 36 because the RIFF
            // size leaves out the first 8 of the 44 header bytes.
            WAVE_Header wave_Header = new WAVE_Header();
            wave_Header.RIFF_ID = 0x46464952;
            wave_Header.File_Size = data_len + 36;
            wave_Header.RIFF_Type = 0x45564157;
            wave_Header.FMT_ID = 0x20746D66;
            wave_Header.FMT_Size = 16;
            wave_Header.FMT_Tag = 0x0001;
            wave_Header.FMT_Channel = 0x0001;
            wave_Header.FMT_SamplesPerSec = 16000;
            wave_Header.AvgBytesPerSec = 32000;
            wave_Header.BlockAlign = 2;
            wave_Header.BitsPerSample = 16;
            wave_Header.DATA_ID = 0x61746164;
            wave_Header.DATA_Size = data_len;
            return wave_Header;
        }

        public static string Ptr2Str(IntPtr p)
        {
            // Reads bytes up to the first zero byte and decodes them with Encoding.Default. A
            // pointer to a zero byte gives an empty string.
            List<byte> lb = new List<byte>();
            while (Marshal.ReadByte(p) != 0)
            {
                lb.Add(Marshal.ReadByte(p));
                p += 1;
            }
            var arr = lb.ToArray();
            return System.Text.Encoding.Default.GetString(lb.ToArray());
        }
    }
}
