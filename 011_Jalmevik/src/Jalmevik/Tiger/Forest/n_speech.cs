/*
 * Provides text-to-speech through a base class whose virtual methods do nothing and two engines
 * that override them. The base constructor calls the virtual Init, so a subclass Init runs before
 * the subclass constructor body, and the finalizer calls Close. One engine installs a default
 * speech object and passes text to SysSpeech.Speak. The other logs into a native TTS library,
 * collects PCM audio into a memory stream, prepends a WAV header, then plays, saves or caches the
 * result. Both run speech on thread-pool tasks and serialise it with a static lock.
 */
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Velvovio.Uni.Devices;
using Jalmevik.Tiger.Forest;
using TTS;

namespace Jalmevik.Tiger.Forest
{
    public class n_speech
    {
        /// <summary>
        /// Set to true once a login returns 0; _speak checks it to decide whether to log in again
        /// before synthesising.
        /// </summary>
        public bool __init = false;
        public n_speech()
        {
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
        {
        }
        public virtual void Close()
        {
        }
    }
    public class n_speech_Synthesizer : n_speech
    {
        /// <summary>
        /// Replaces the shared default speech object, so each instance that is created resets it.
        /// </summary>
        public override void Init()
        {
            Velvovio.Uni.Devices.SysSpeech.Default = new Touch.DefaultSpeech();
        }
        /// <summary>
        /// Returns at once because speech runs on a thread-pool task; the static lock makes
        /// concurrent requests speak one after another, and exceptions are swallowed.
        /// </summary>
        public override void Speak(string as_text, string FileName = "")
        {
            Task.Run(() => {
                try
                {
                    lock (_solid_voices)
                    {
                        Velvovio.Uni.Devices.SysSpeech.Speak(as_text);
                    };
                }
                catch
                {

                }
            });
        }

        /// <summary>
        /// Takes the same locked thread-pool path as the string overload.
        /// </summary>
        public override void Speak(string as_text, bool solidvoice)
        {
            Task.Run(() =>
            {
                try
                {
                    lock(_solid_voices){
                        Velvovio.Uni.Devices.SysSpeech.Speak(as_text);
                    };
                }
                catch
                {

                }
            });

        }
        /// <summary>
        /// Static, so the lock serialises speech across every instance of this engine.
        /// </summary>
        private static readonly object _solid_voices = new object();

    }
    public class n_speech_xf : n_speech
    {
        static string AppID = "YOUR_XF_APPID";
        /// <summary>
        /// Logs in once at construction; a non-zero result or an exception leaves __init false, and
        /// _speak then retries the login before it synthesises.
        /// </summary>
        public override void Init()
        {
            int ret = 0;
            string loginparams;
            loginparams = "appid = " + AppID;
            try
            {
                ret = TTS.TTSDll.MSPLogin(string.Empty, string.Empty, loginparams);
                if (ret != 0)
                {
                    return;
                }
                __init = true;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Logout errors are ignored; the base finalizer also calls this.
        /// </summary>
        public override void Close()
        {
            int ret = 0;
            try
            {
                ret = TTS.TTSDll.MSPLogout();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Holds WAV streams cached by text for solidvoice requests, and also serves as the lock
        /// that serialises every synthesis, so native sessions never overlap.
        /// </summary>
        static readonly Dictionary<string, MemoryStream> _solid_voices = new Dictionary<string, MemoryStream>();
        /// <summary>
        /// Synthesis runs on a thread-pool task; a non-empty FileName writes the WAV file instead
        /// of playing it.
        /// </summary>
        public override void Speak(string str, string FileName = "")
        {
            Task.Run(() => {
                lock (_solid_voices)
                {
                    _speak(str, false, FileName);
                }
            });

        }
        public override void Speak(string str, bool solidvoice)
        {
            Task.Run(() => {
                lock (_solid_voices)
                {
                    _speak(str, solidvoice);
                }
            });
        }
        private void _speak(string str, bool solidvoice)
        {
            _speak(str, solidvoice, "");
        }
        private void _speak(string str, bool solidvoice, string FileName)
        {
            // On a cache hit the stored stream is rewound and played without contacting the TTS
            // library; entries are added only when solidvoice is true.
            if (solidvoice && _solid_voices.ContainsKey(str))
            {
                MemoryStream cached = _solid_voices[str];
                cached.Position = 0;
                using (SoundPlayer cachedplayer = new SoundPlayer(cached))
                {
                    cachedplayer.Play();
                }
                return;
            }
            int ret = 0;
            string loginparams = "appid = " + AppID;
            string text = str;

            uint synth_audio_len = 0;
            SynthStatus synth_status = SynthStatus.MSP_TTS_FLAG_STILL_HAVE_DATA;
            // ret stays 0 when already logged in, so the check below fails only on a failed login.
            if (!__init)
                ret = TTS.TTSDll.MSPLogin(string.Empty, string.Empty, loginparams);
            if (ret != 0)
            {
                return;
            }
            __init = true;
            string res_path = System.IO.Path.Combine(NoName.ApplicationPath, "msc\\res\\tts");
            string sessionBeginParams = $"engine_type=local,voice_name=xiaoyan,tts_res_path=fo|{res_path}\\common.jet;fo|{res_path}\\xiaoyan.jet,text_encoding=GB2312,volume=100";
            // These are the parameters actually passed to the session; the 16000 sample rate must
            // match getWave_Header, and GB2312 must match the encoding used for the byte count
            // below.
            sessionBeginParams = "engine_type = local, voice_name = xiaoyan, text_encoding = GB2312, tts_res_path = fo|res\\tts\\xiaoyan.jet;fo|res\\tts\\common.jet, sample_rate = 16000, speed = 65, volume = 100, pitch = 50, rdn = 2";

            //开始合成
            IntPtr sessionID = TTSDll.QTTSSessionBegin(sessionBeginParams, ref ret);
            if (ret != (int)(ErrorCode.MSP_SUCCESS))
            {
                return;
            }
            Encoding encoding = Encoding.GetEncoding("gb2312");
            //写入要合成的文本
            ret = TTSDll.QTTSTextPut(Ptr2Str(sessionID), text, (uint)encoding.GetByteCount(text), string.Empty);
            if (ret != (int)(ErrorCode.MSP_SUCCESS))
            {
                return;
            }
            // Reserves 44 zero bytes, the marshalled size of Wave_Header, so the header can be
            // written in front once the audio length is known.
            MemoryStream ms = new MemoryStream();
            byte[] buf = new byte[44];
            ms.Write(buf, 0, 44);

            //获取返回结构（包含音频数据和是否返回完毕）
            while (true)
            {
                // Each poll returns the next chunk, and a zero-length chunk adds nothing; the loop
                // sleeps 50 ms between polls until the end flag appears or ret is non-zero.
                IntPtr intPtr1 = TTSDll.QTTSAudioGet(Ptr2Str(sessionID), ref synth_audio_len, ref synth_status, ref ret);
                byte[] bufn = new byte[synth_audio_len];
                if (synth_audio_len != 0)
                {
                    Marshal.Copy(intPtr1, bufn, 0, (int)synth_audio_len);
                }
                ms.Write(bufn, 0, bufn.Length);

                System.Threading.Thread.Sleep(50);
                if (synth_status == SynthStatus.MSP_TTS_FLAG_DATA_END || ret != 0)
                    break;
            }

            // The reserved header is excluded from the length: 3000 bytes of audio make ms.Length
            // 3044, so data_len is 3000.
            Wave_Header wh = getWave_Header((int)ms.Length - 44);
            byte[] data = StructToBytes(wh);

            ms.Position = 0;
            ms.Write(data, 0, data.Length);
            ms.Position = 0;
            SoundPlayer player = new SoundPlayer(ms);
            // A cached stream is stored and left open for replays; any other stream is closed
            // after it is saved or played.
            if (solidvoice)
            {
                _solid_voices[text] = ms;
            }
            if (!string.IsNullOrEmpty(FileName))
            {
                System.IO.File.WriteAllBytes(FileName, ms.ToArray());
            }
            else
            {
                player.Play();
            }
            if (!solidvoice)
            {
                ms.Close();
            }

            //停止合成
            TTSDll.QTTSSessionEnd(Ptr2Str(sessionID), "");
        }

        /// <summary>
        /// Marshals the struct into unmanaged memory and copies it back out as bytes in field
        /// order; the buffer is freed even if marshalling throws.
        /// </summary>
        private static byte[] StructToBytes(object structure)
        {
            int size = Marshal.SizeOf(structure);
            IntPtr intPtr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structure, intPtr, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(intPtr, bytes, 0, size);
                return bytes;
            }
            finally
            {
                Marshal.FreeHGlobal(intPtr);
            }
        }

        /// <summary>
        /// Describes mono 16-bit PCM at 16000 samples per second: a block align of 2 bytes gives
        /// 32000 bytes per second. File_Size is data_len + 36, the 44-byte header minus the 8 bytes
        /// before that field, so 3000 gives 3036.
        /// </summary>
        static Wave_Header getWave_Header(int data_len)
        {
            return new Wave_Header()
            {
                RIFF_ID = 1179011410,
                File_Size = data_len + 36,
                RIFF_Type = 1163280727,
                FMT_ID = 544501094,
                FMT_Size = 16,
                FMT_Tag = 1,
                FMT_Channel = 1,
                FMT_SamplesPerSec = 16000,
                AvgBytesPerSec = 32000,
                BlockAlign = 2,
                BitsPerSample = 16,
                DATA_ID = 1635017060,
                DATA_Size = data_len
            };
        }
        /// <summary>
        /// Nine 4-byte and four 2-byte fields pack to 44 bytes with no padding, which is why _speak
        /// reserves exactly 44.
        /// </summary>
        private struct Wave_Header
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

        /// <summary>
        /// Synchronous, unlike Speak: it blocks the caller until the file is written, and it
        /// neither reads nor fills the cache.
        /// </summary>
        public override void TextToWav(string as_text, string filename)
        {
            lock (_solid_voices)
            {
                _speak(as_text, false, filename);
            }
        }

        /// <summary>
        /// Reads bytes until the first zero and decodes them with the system default encoding; the
        /// native session id is passed back as this string on every call.
        /// </summary>
        public static string Ptr2Str(IntPtr p)
        {
            List<byte> s = new List<byte>();
            while (Marshal.ReadByte(p) != 0)
            {
                s.Add(Marshal.ReadByte(p));
                p += 1;
            }
            return System.Text.Encoding.Default.GetString(s.ToArray());
        }
    }
}
