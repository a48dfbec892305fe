/*
 * Wraps the native SensorDll.dll scale library. Open passes the port name and brate to __Open and
 * reports the result through IsConnected; Close calls __Close and clears both flags. GetWeight
 * works in one of two modes chosen by the sendorinfo field: while it is null, it polls __GetWeight
 * for a five-field comma-separated reply and parses the weight field; otherwise it returns the
 * NetWeight and status that DisplaySensorInfo last stored from the native callback. The IsWorking
 * flag makes concurrent polling callers take turns.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Jalmevik.Forest.Maxpos.DeviceInterface;

public class n_device_scale_vtop : n_device_scale_comm
{

    /// <summary>
    /// Each member carries an explicit numeric value, so reordering the list leaves the codes
    /// unchanged.
    /// </summary>
    public enum Unit
    {
        //
        // 摘要:
        //     g
        G = 0,
        //
        // 摘要:
        //     k
        Kg = 1,
        //
        // 摘要:
        //     T
        T = 2,
        //
        // 摘要:
        //     分-香港
        FenHK = 3,
        //
        // 摘要:
        //     钱-香港
        QianHK = 4,
        //
        // 摘要:
        //     两-香港
        LiangHK = 5,
        //
        // 摘要:
        //     斤-香港
        JinHK = 6,
        //
        // 摘要:
        //     担-香港
        DanHK = 7,
        //
        // 摘要:
        //     分-台湾
        FenTaiWan = 8,
        //
        // 摘要:
        //     钱-台湾
        QianTaiWan = 9,
        //
        // 摘要:
        //     两-台湾
        LiangTaiWan = 10,
        //
        // 摘要:
        //     斤-台湾
        JinTaiWan = 11,
        //
        // 摘要:
        //     担-台湾
        DanTaiWan = 12,
        //
        // 摘要:
        //     盎司
        GuSi = 13,
        //
        // 摘要:
        //     磅
        Pound = 14,
        //
        // 摘要:
        //     千磅
        Kilopound = 15
    }

    /// <summary>
    /// IS1Info matches the signature of is1info1 and SensorInfo that of DisplaySensorInfo, so
    /// either method can be wrapped in its delegate.
    /// </summary>
    public delegate void IS1Info(string status, string sign, string Weight, string fUnit, int flag);
    public delegate void SensorInfo(double NetWeight, double Tare, double Grossweight, int Mode, int DecimalDigit, int UnitChar, int OldAd, int FilterAd, int ZeroAd, int WeightAd, int flag);
    public Action<string> _callBack;
    /// <summary>
    /// Holding the callback delegate in a field keeps it reachable as long as this instance, which
    /// a delegate handed to native code needs; its null state also selects the polling mode in
    /// GetWeight.
    /// </summary>
    SensorInfo sendorinfo;

    public static string TipMessage { get; private set; }

    [DllImport("SensorDll.dll", EntryPoint = "__Open", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    public static extern bool __Open(string CommName, int BaudRate);
    [DllImport("SensorDll.dll", EntryPoint = "__Close")]
    public static extern bool __Close();
    [DllImport("SensorDll.dll", EntryPoint = "__GetWeight")]
    public static extern string __GetWeight();
    [DllImport("SensorDll.dll", EntryPoint = "__GetWeightEx")]
    public static extern bool __GetWeightEx(ref StringBuilder ret);
    [DllImport("SensorDll.dll", EntryPoint = "__Weight")]
    public static extern bool __Weight(string Id);
    [DllImport("SensorDll.dll", EntryPoint = "__SetUnitValue")]
    public static extern bool __SetUnitValue(ushort value, string Id);
    [DllImport("SensorDll.dll", EntryPoint = "__Zero")]
    public static extern bool __Zero(string Id);
    [DllImport("SensorDll.dll", EntryPoint = "__Tare")]
    public static extern bool __Tare(string Id);
    [DllImport("SensorDll.dll", EntryPoint = "__SetCallBackFunc")]
    public static extern void __SetCallBackFunc(string funcId, Delegate funcInfo);
    [DllImport("SensorDll.dll", EntryPoint = "__ChangeProtocol")]
    public static extern bool __ChangeProtocol(ushort value);
    [DllImport("SensorDll.dll", EntryPoint = "__EnumUsbDeviceStr")]
    public static extern bool __EnumUsbDeviceStr(ref StringBuilder devs);
    [DllImport("SensorDll.dll", EntryPoint = "__SetCommMode")]
    public static extern bool __SetCommMode(ushort iMode);
    [DllImport("SensorDll.dll", EntryPoint = "__SetUsbDeviceStr")]
    public static extern bool __SetUsbDeviceStr(string sDev);
    [DllImport("SensorDll.dll", EntryPoint = "__udeWeight")]
    public static extern string __udeWeight();//获取重量

    public override bool Open(string port)
    {
        bool b = __Open(port, brate);
        IsOpen = true;
        IsConnected = b;
        return b;
    }

    public override bool Close(bool cTimer = true)
    {
        // The result of __Close is not checked; Close always reports true.
        __Close();
        IsConnected = false;
        IsOpen = false;
        return true;
    }

    public override bool Config(bool ab_read)
    {
        // The callback is registered only inside this branch; when it does not run, sendorinfo
        // stays null and GetWeight keeps polling.
        if (this == null)
        {
            sendorinfo = new SensorInfo(DisplaySensorInfo);
            __SetCallBackFunc("SENSORINFO", sendorinfo);
        }
        bool flag = base.Config(ab_read);
        return flag;
    }

    public override decimal GetWeight()
    {
        string weightinfo = string.Empty;
        string[] sarr = null;
        if (sendorinfo is null)
        {
            try
            {
                weightinfo = __GetWeight();
                sarr = weightinfo.Split(',');
                status = "";

                // Waits in 50 ms steps while another caller holds IsWorking, then claims it; the
                // reply has already been fetched before the wait.
                while (true)
                {
                    if (IsWorking)
                    {
                        Thread.Sleep(50); continue;
                    }
                    else
                    {
                        break;
                    }
                }

                IsWorking = true;
                WeigthInfo = weightinfo;
                // Anything but five fields gives -1; the finally block still clears IsWorking.
                if (sarr.Length != 5) return decimal.MinusOne;
                // A first field of "S" maps to "正常"; any other code is kept verbatim as the
                // status.
                status = sarr[0] == "S" ? "正常" : sarr[0];
                weightinfo = sarr[2];
                // One leading zero is dropped, so "00.125" becomes "0.125" before the number test.
                if (weightinfo.StartsWith("00.")) weightinfo = weightinfo.Substring(1);
                if (base_function.IsNumber(weightinfo))
                {
                    NetWeight = decimal.Parse(weightinfo);
                    ReadTime = DateTime.Now;
                    return NetWeight;
                }
                return decimal.MinusOne;
            }
            catch
            {
            }
            finally
            {
                // Runs after every return inside the try as well, so each poll takes at least 50
                // ms longer and always releases IsWorking.
                Thread.Sleep(50);
                IsWorking = false;
            }
        }

        // Reached in callback mode or after an exception in polling; the stored weight counts only
        // while the status is "正常", else -1.
        if (status == "正常")
        {
            if (NetWeight == 0) OldWeight = 0;
            return NetWeight;
        }
        return decimal.MinusOne;
    }

    private void is1info1(string status, string sign, string weight, string unit, int flag)
    {
        // Joins the five fields with commas, the same shape that GetWeight splits from
        // __GetWeight.
        this.WeigthInfo = status + "," + sign + "," + weight + "," + unit + "," + flag;
    }

    public void DisplaySensorInfo(double __NetWeight, double Tare, double Grossweight, int Mode, int DecimalDigit, int UnitChar, int OldAd, int FilterAd, int ZeroAd, int WeightAd, int flag)
    {
        int iFlag = 0;
        string fUnit = string.Empty;
        try
        {
            // Bit 0 alone picks stable or unstable; each later bit that is set overwrites status
            // in turn, so the highest set bit from 2 to 64 wins. Example: flag 5 sets bits 0 and
            // 2, giving "正常" and then "没有归零".
            if ((flag & 1) != 1)
            {
                status = "重量不稳";
            }
            else
            {
                status = "正常";
            }
            if ((flag & 2) == 2)
            {
                iFlag = 255;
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
            if ((flag & 0x10) == 16)
            {
                status = "当前OP盒被软解锁";
            }
            if ((flag & 0x20) == 32)
            {
                status = "当前OP盒硬件解锁";
            }
            if ((flag & 0x40) == 64)
            {
                status = "结果的最低位永远为零";
            }
            // Modes 0, 1 and 2 all copy the net weight; any other mode leaves NetWeight unchanged.
            switch (Mode)
            {
                case 0:
                    NetWeight = (decimal)__NetWeight;
                    break;
                case 1:
                case 2:
                    NetWeight = (decimal)__NetWeight;
                    break;
            }
        }
        catch
        {
        }
    }
}
