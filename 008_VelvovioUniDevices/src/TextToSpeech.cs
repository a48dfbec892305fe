/*
 * Wraps System.Speech's SpeechSynthesizer for Windows and exposes it as a shared Default instance.
 * Exceptions from the synthesizer are caught here instead of reaching callers.
 */
using System.Speech.Synthesis;
using System.Threading.Tasks;

namespace Velvovio.Uni.Devices
{
    /// <summary>
    /// windows 自带语音语音软件
    /// </summary>
    public class TextToSpeech
    {
        SpeechSynthesizer _speeker = null;
        public TextToSpeech()
        {
            // If creating the synthesizer fails, _speeker stays null and SpeakAsync does nothing.
            try
            {
                _speeker = new SpeechSynthesizer();
                _speeker.SetOutputToDefaultAudioDevice();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 语音播报
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public Task SpeakAsync(string text)
        {
            try
            {
                // Queues the text and returns at once, so the returned task completes before the
                // speech ends.
                _speeker?.SpeakAsync(text);
            }
            catch { }
            return Task.CompletedTask;
        }

        public static TextToSpeech Default { get; } = new TextToSpeech();
    }
}
