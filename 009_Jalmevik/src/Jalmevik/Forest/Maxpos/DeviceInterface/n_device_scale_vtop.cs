/*
 * Reads weight from a scale through functions imported from SensorDll. Open and Close wrap the
 * library's open and close calls and keep IsOpen and IsConnected in step. GetWeight polls
 * __GetWeight and waits for the shared IsWorking flag so two reads do not overlap. It then parses
 * the comma-separated reply into status, WeigthInfo, NetWeight and ReadTime. is1info1 and
 * DisplaySensorInfo have the shapes of the IS1Info and SensorInfo delegates, and they fill the
 * same fields from values passed as arguments.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using g;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    /// <summary>
    /// Driver that uses the SensorDll library; GetWeight parses the comma-separated string that the
    /// library returns.
    /// </summary>
    public class n_device_scale_vtop : n_device_scale_comm
    {
        public delegate void IS1Info(string status, string sign, string Weight, string fUnit, int flag);

        /// <summary>
        /// Matches DisplaySensorInfo's parameter list; flag carries the status bits that method
        /// decodes.
        /// </summary>
        public delegate void SensorInfo(double NetWeight, double Tare, double Grossweight,
            int Mode, int DecimalDigit, int UnitChar, int OldAd,
            int FilterAd, int ZeroAd, int WeightAd, int flag);


        /// <summary>
        /// Members take the values 0 to 15 in the order declared.
        /// </summary>
        public enum Unit
        {
            G,
            Kg,
            T,
            FenHK,
            QianHK,
            LiangHK,
            JinHK,
            DanHK,
            FenTaiWan,
            QianTaiWan,
            LiangTaiWan,
            JinTaiWan,
            DanTaiWan,
            GuSi,
            Pound,
            Kilopound
        }

        public Action<string> _callBack;
        /// <summary>
        /// It is never assigned here, so GetWeight always takes the polled path.
        /// </summary>
        SensorInfo sendorinfo = null;
        public static string TipMessage
        {
            get;
            private set;
        }


        /// <summary>
        /// Opens the named port at the given baud rate; Open passes its brate and stores the
        /// returned bool as IsConnected.
        /// </summary>
        [DllImport("SensorDll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern bool __Open(string CommName, int BaudRate);

        [DllImport("SensorDll.dll")]
        public static extern bool __Close();

        /// <summary>
        /// Returns the reading as one string, which GetWeight splits on commas.
        /// </summary>
        [DllImport("SensorDll.dll")]
        public static extern string __GetWeight();


        [DllImport("SensorDll.dll")]
        public static extern bool __GetWeightEx(ref StringBuilder ret);

        [DllImport("SensorDll.dll")]
        public static extern bool __Weight(string Id);

        [DllImport("SensorDll.dll")]
        public static extern bool __SetUnitValue(ushort value, string Id);

        [DllImport("SensorDll.dll")]
        public static extern bool __Zero(string Id);

        [DllImport("SensorDll.dll")]
        public static extern bool __Tare(string Id);

        [DllImport("SensorDll.dll")]
        public static extern void __SetCallBackFunc(string funcId, Delegate funcInfo);

        [DllImport("SensorDll.dll")]
        public static extern bool __ChangeProtocol(ushort value);



        [DllImport("SensorDll.dll")]
        public static extern bool __EnumUsbDeviceStr(ref StringBuilder devs);


        [DllImport("SensorDll.dll")]
        public static extern bool __SetCommMode(ushort iMode);


        [DllImport("SensorDll.dll")]
        public static extern bool __SetUsbDeviceStr(string sDev);


        [DllImport("SensorDll.dll")]
        public static extern string __udeWeight();






        #region

        /// <summary>
        /// Rebuilds the raw reading text in WeigthInfo from the five separate values, in the order
        /// GetWeight splits them.
        /// </summary>
        private void is1info1(string status, string sign, string weight, string unit, int flag)
        {
            this.WeigthInfo = status + "," + sign + "," + weight + "," + unit + "," + flag.ToString();
        }

        /// <summary>
        /// Decodes the flag bits into status and, for modes 0, 1 and 2, copies the net weight.
        /// </summary>
        public void DisplaySensorInfo(double __NetWeight, double Tare, double Grossweight,
            int Mode, int DecimalDigit, int UnitChar, int OldAd,
            int FilterAd, int ZeroAd, int WeightAd, int flag)
        {
            int fg = 0;
            string unit = string.Empty;
            try
            {



                // Later flags overwrite earlier ones, so the highest set bit among 1 to 6 decides
                // the status.
                if (!((flag & 1) == 1))
                {
                    status = "重量不稳";
                }
                else
                {
                    status = "正常";

                }
                // For example, flag 5 (bits 1 and 4) first sets 正常 and then ends as 没有归零, while
                // flag 0 gives 重量不稳.
                if ((flag & 2) == 2)
                {
                    fg = 0xff;
                    status = "重量溢出";
                }
                if ((flag & 4) == 4)
                {
                    status = "没有归零";
                }
                if ((flag & 8) == 8)
                {
                    status = "小于最小重量";
                }
                if ((flag & 16) == 0x10)
                {
                    status = "当前OP盒被软解锁";
                }
                if ((flag & 32) == 0x20)
                {
                    status = "当前OP盒硬件解锁";
                }
                if ((flag & 0x40) == 0x40)
                {
                    status = "结果的最低位永远为零";
                }

                // Any other Mode leaves NetWeight as it was. The decimal cast throws for NaN or
                // out-of-range values, and the empty catch then keeps the old NetWeight but the
                // status already set.
                switch (Mode)
                {
                    case 0:
                        this.NetWeight = (decimal)__NetWeight;
                        break;
                    case 1:
                    case 2:
                        this.NetWeight = (decimal)__NetWeight;
                        break;

                }

            }
            catch
            {

            }
        }
        #endregion

        #region
        public override bool Open(string port)
        {
            var b = __Open(port, this.brate);
            // IsOpen is set to true even when __Open fails; IsConnected carries the real result.
            IsOpen = true;
            IsConnected = b;
            return b;

        }

        /// <summary>
        /// Ignores what __Close returns, always reports true and clears both flags.
        /// </summary>
        public override bool Close(bool cTimer = true)
        {
          
            __Close();
            IsConnected = false;
            IsOpen = false;
            return true;
        }
        #endregion

        public override bool Config(bool ab_read)
        {
            var lb_ret= base.Config(ab_read);
            return lb_ret;
        }


        /// <summary>
        /// For example, the reply "S,+,00.500,kg,1" sets status to 正常 and WeigthInfo to the whole
        /// reply, and the method returns 0.500. If the first field is not S, that text becomes the
        /// status, but a numeric weight is still returned.
        /// </summary>
        public override decimal GetWeight()
        {
            string readStatus = string.Empty;
            string[] readbackBuf = null;
            if (sendorinfo == null)
            {
                try
                {
                    // The library is called before the IsWorking wait below, so the wait does not
                    // serialise the native call.
                    readStatus = __GetWeight();


                    readbackBuf = readStatus.Split(',');

                    status = ("");
                    // Polls every 50 ms until no other read holds IsWorking, then claims it. The
                    // finally block releases it on every exit, including the early returns.
                    while (true)
                    {
                        if (IsWorking == false)
                        {
                            break;
                        }
                        else
                        {
                            Thread.Sleep(50);
                        }

                    }
                    this.IsWorking = true;
                    this.WeigthInfo = readStatus;
                    // A valid reply has exactly five fields: status, sign, weight, unit and flag.
                    if (readbackBuf.Length != 5) return -1;
                    status = readbackBuf[0] == "S" ? "正常" : readbackBuf[0];
                    readStatus = readbackBuf[2];
                    // "00.500" becomes "0.500" before the numeric check.
                    if (readStatus.StartsWith("00.")) readStatus = readStatus.Substring(1);
                    if (readStatus.IsNumber())
                    {
                        NetWeight = decimal.Parse(readStatus);
                        ReadTime = System.DateTime.Now;
                        return NetWeight;
                    }
                    else
                        return -1;
                }
                catch
                {
                    // Any exception, such as a null reply failing Split, clears status, so the
                    // check after the try returns -1.
                    status = ("");
                }
                finally
                {
                    // The 50 ms pause before releasing IsWorking spaces out back-to-back reads.
                    Thread.Sleep(50);
                    IsWorking = false;
                }
            }
            // A non-normal status returns -1 rather than a stale weight.
            if (this.status == "正常")
            {
                if (NetWeight == 0) OldWeight = 0;
                return NetWeight;
            }
            else
            {
                return -1;
            }
        }
    }
}
