/*
 * Sends text to the platform text-to-speech engine without waiting for it.
 */
using Velvovio.Uni.Devices;
using g;

namespace Touch
{
    class DefaultSpeech:SysSpeech
    {
        protected override void OnSpeak(string text)
        {
            TextToSpeech.Default.SpeakAsync(text);
        }
    }
}
