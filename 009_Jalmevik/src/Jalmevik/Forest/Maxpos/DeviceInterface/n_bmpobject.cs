using System;
using System.IO;
using ZXing;
using ZXing.Common;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    /// <summary>
    /// Barcode image files for the printer (coupon card numbers). The label text under the bars
    /// is requested with IncludeLabel; the pixel renderer used here draws bars only.
    /// </summary>
    public class n_bmpobject
    {
        public bool IncludeLabel = false;

        /// <summary>
        /// Writes the code as a 32-bit BMP of width x height pixels. as_type is a ZXing format
        /// name such as "CODE128"; an unknown name falls back to CODE_128.
        /// </summary>
        public void MakeBarcodeBmpFile(string as_file, string as_code, string as_type, int width, int height)
        {
            BarcodeFormat format;
            if (!Enum.TryParse(as_type.Replace("CODE", "CODE_"), true, out format)) format = BarcodeFormat.CODE_128;
            var writer = new BarcodeWriterPixelData
            {
                Format = format,
                Options = new EncodingOptions { Width = width, Height = height, PureBarcode = !IncludeLabel, Margin = 10 }
            };
            var pixels = writer.Write(as_code);
            int size = pixels.Width * pixels.Height * 4;
            using (var bw = new BinaryWriter(File.Create(as_file)))
            {
                // BITMAPFILEHEADER + BITMAPINFOHEADER, then the BGRA rows, top row first (negative height).
                bw.Write((ushort)0x4D42); bw.Write(54 + size); bw.Write(0); bw.Write(54);
                bw.Write(40); bw.Write(pixels.Width); bw.Write(-pixels.Height); bw.Write((ushort)1); bw.Write((ushort)32);
                bw.Write(0); bw.Write(size); bw.Write(2835); bw.Write(2835); bw.Write(0); bw.Write(0);
                bw.Write(pixels.Pixels, 0, size);
            }
        }
    }
}
