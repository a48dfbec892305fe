/*
 * Drives a scale through the native PS1DLL library instead of SerialPort. Open passes the port
 * name and brate to openport and registers OnShowWeight as a callback, which stores each weight
 * and its time. GetWeight returns that cached weight, and Close releases the native side through
 * destoryComm after the base close.
 */
using System.Runtime.InteropServices;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_dj : n_device_scale_comm
    {
        /// <summary>
        /// Keeping the delegate in a field ties its lifetime to this object, so the garbage
        /// collector does not reclaim it while native code still holds the callback.
        /// </summary>
        TOnShowWeight fOnShowWeight = null;

        [DllImport("PS1DLL.dll")]
        public static extern void CreateComm();
        [DllImport("PS1DLL.dll")]
        public static extern void destoryComm();
        [DllImport("PS1DLL.dll")]
        public static extern void closeport();
        [DllImport("PS1DLL.dll")]
        public static extern bool openport(string iCom, int iBaud);
        /// <summary>
        /// Imported under a different managed name so it does not clash with the GetWeight
        /// override.
        /// </summary>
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
            bool lb_return = openport(port, this.brate);
            this.IsConnected = lb_return;

            // The callback is registered even when openport fails.
            fOnShowWeight = new TOnShowWeight(this.OnShowWeight);
            IniOnShowWeight(fOnShowWeight);

            return lb_return;
        }

        public override bool Close(bool cTimer = true)
        {
            bool lb_return = base.Close(true);
            destoryComm();
            return lb_return;
        }

        /// <summary>
        /// Only the weight and the time are stored; the stability, key value, unit and flag
        /// arguments are ignored and status is left unchanged.
        /// </summary>
        private void OnShowWeight(int stable, int keyvalue, double weight, string sunit, string sflag)
        {
            this.ReadTime = System.DateTime.Now;
            this.NetWeight = (decimal)weight;
        }

        public override decimal GetWeight()
        {
            return NetWeight;
        }
    }
}
