/*
 * Speech service whose static Speak passes the text to the OnSpeak override of Default, which must
 * be set.
 */
namespace Velvovio.Uni.Devices
{
    public abstract class SysSpeech
    {
        public static SysSpeech Default { get; set; }
        protected abstract void OnSpeak(string text);

        public static void Speak(string text) => Default.OnSpeak(text);
    }
}
