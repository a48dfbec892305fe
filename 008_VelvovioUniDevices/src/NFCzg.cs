/*
 * Static NFC control over Plugin.NFC's CrossNFC. start and stop turn tag listening on and off, and
 * readnfc reports through the Error event. Listening changes only when NFC is supported, present,
 * available and enabled; otherwise both calls do nothing.
 */
using System;
using Plugin.NFC;
using g;

namespace Velvovio.Uni.Devices
{
    /// <summary>
    /// 8字节 nfc控制类
    /// </summary>
    public class NFCzg
	{
		public static Func<byte[], string> Decode;
		/// <summary>
		/// 密钥 6字节
		/// </summary>
		public static byte[] Key { get; set; }
        
		public static event Action<string> ReadComplete;
		public static event Action<Exception> Error;

		public static void start()
		{
            if (CrossNFC.IsSupported && CrossNFC.Current != null && CrossNFC.Current.IsAvailable && CrossNFC.Current.IsEnabled)
            {
	            CrossNFC.Current.StartListening();
            }
        }
        public static void stop()
		{
            if (CrossNFC.IsSupported && CrossNFC.Current != null && CrossNFC.Current.IsAvailable && CrossNFC.Current.IsEnabled)
            {
	            CrossNFC.Current.StopListening();
            }
        }

        public static void readnfc(object p)
		{
            // Raises Error with a NotImplementedException; the argument p is ignored.
            Error?.Invoke(new NotImplementedException());
		}
    }
}
