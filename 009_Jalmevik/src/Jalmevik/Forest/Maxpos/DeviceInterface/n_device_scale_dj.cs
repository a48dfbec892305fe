/*
 * Drives a scale through the native PS1DLL library instead of a managed SerialPort. Open opens the
 * port through the library and registers OnShowWeight as the weight callback. The library then
 * pushes readings into NetWeight and ReadTime. GetWeight returns the cached value, and Close
 * releases the library's connection after the base cleanup.
 */
using System;
using System.Runtime.InteropServices;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_dj : n_device_scale_comm
    {

        /// <summary>
        /// Holding the delegate in a field keeps it reachable while native code can still call it.
        /// A delegate that was only local could be garbage-collected while the callback is still
        /// registered.
        /// </summary>
        private TOnShowWeight fOnShowWeight = null;

        [DllImport("PS1DLL.dll")]
        public static extern void CreateComm();

        [DllImport("PS1DLL.dll")]
        public static extern void destoryComm();

        [DllImport("PS1DLL.dll")]
        public static extern void closeport();


        [DllImport("PS1DLL.dll")]
        public static extern bool openport(string iCom, int iBaud);


        [DllImport("PS1DLL.dll", EntryPoint = "GetWeight", SetLastError = true)]
        public static extern string __GetWeight();

        [DllImport("PS1DLL.dll")]
        public static extern string GetAllValue();

        [DllImport("PS1DLL.dll")]
        public static extern bool Peelskin();

        [DllImport("PS1DLL.dll")]
        public static extern bool ClearZero();

        [DllImport("PS1DLL.dll")]
        public static extern bool SendPrice(double price);

        [DllImport("PS1DLL.dll")]
        public static extern string GetKeyAndWeight();

        [DllImport("PS1DLL.dll")]
        public static extern string GetTotalValue();

        [DllImport("PS1DLL.dll")]
        public static extern bool DownLoadPlu(string fileName);

        [DllImport("PS1DLL.dll")]
        public static extern bool UpLoadPlu(string fileName);

        [DllImport("PS1DLL.dll")]
        public static extern void IniOnShowWeight(TOnShowWeight value);

        public override bool Open(string port)
        {
            // IsConnected reflects the library's open result. The callback is registered even when
            // opening fails.
            var ib_ret = openport(port, brate);
            IsConnected = ib_ret;
            fOnShowWeight = new TOnShowWeight(this.OnShowWeight);
            IniOnShowWeight(fOnShowWeight);
            return ib_ret;
        }
        public override bool Close(bool cTimer = true)
        {
            var lb_ret = base.Close(true);
            // Runs after base.Close, which finds no managed SerialPort here because this Open
            // never creates one.
            destoryComm();
            return lb_ret;
        }

        /// <summary>
        /// Only the weight is used and it is stored unchanged. The stable flag, key value, unit and
        /// flag texts are ignored.
        /// </summary>
        private void OnShowWeight(int stable, int keyvalue, double weight, string sunit, string sflag)
        {
            ReadTime = System.DateTime.Now;
            NetWeight = (decimal)weight;
        }

        public override decimal GetWeight()
        {
            return NetWeight;
        }
    }
}
