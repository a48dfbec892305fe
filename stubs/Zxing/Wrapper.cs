// Stand-in for the Android camera barcode scanner binding (ZXing launcher), not available on a
// desktop: only the members the pages call. Start() opens no camera, so ScanCompleted is never
// raised; barcodes come from the keyboard-wedge scanner instead.
using System;

namespace Com.Zxing.Launcher
{
    public class Wrapper
    {
        public static Wrapper Default { get; } = new Wrapper();

        public event Action<string> ScanCompleted;

        public void Start()
        {
        }
    }
}
