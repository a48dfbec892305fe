/*
 * Reads weights from a serial-port scale and keeps the latest value in NetWeight, status and
 * ReadTime for callers and subclasses. Open checks the configured COM name and opens the port. It
 * then picks one of three read modes from GetReadType: the DataReceived and ErrorReceived
 * handlers, no reader at all, or a thread-pool loop in readthread. The handler and the loop decode
 * the same frame, with marker bytes at 0, 1, 13 and 14, a status character and a six-character
 * number, and skip repeats through __last_info. Close detaches the handlers and drops the port and
 * buffer; it also runs after serial errors, read timeouts and the end of the reader loop.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    /// <summary>
    /// 电子秤:原始数据读取组件
    /// 以后设备类的公用虚函数放这.
    /// </summary>
    public class n_device_scale_comm : n_device_scale
    {
        /// <summary>
        /// Status text keyed by the first data character of a frame. The char keys are stored as
        /// their character codes, and a lookup with strtemp[0] converts the same way, so 'S' finds
        /// "正常". Any other character yields "未知" in the decoders below.
        /// </summary>
        public static readonly Dictionary<int, string> __status_text = new Dictionary<int, string>()
        {
            { 'S', "正常" },
            { 'F', "重量溢出" },
            { 'U', "重量不稳" },
            { 'C', "连接已断开" },
        };
        public override bool Open()
        {
            // 设备串口
            string cs_temp = String.Empty;
            bool lb_return = false;

            // DevicePort must be non-null, not NUL or NULL, and start with COM in any case; the
            // null test runs first, so ToUpper is never reached with null.
            if (DevicePort == null || DevicePort == "NUL" || DevicePort == "NULL" || DevicePort == string.Empty || !DevicePort.ToUpper().StartsWith("COM")) { return false; }
            else if (DevicePort.Length < 4) { return false; }
            else
            {
                // Everything after the first three characters must be numeric: "COM3" passes with
                // "3", "COM" fails the length check and "COMA" fails here.
                cs_temp = DevicePort.Substring(3);
                if (!base_function.IsNumber(cs_temp)) { return false; }
                else
                {
                    // The open runs under __DeviceLocker, and its result is returned after the
                    // lock is released.
                    lock (__DeviceLocker)
                    {
                        lb_return = this.Open(this.DevicePort);
                    }
                    return lb_return;
                }
            }
        }
        /// <summary>
        /// Opens the given port name without the name checks above, replacing any port that is
        /// already open. It returns true only when the new port reports IsOpen; any exception is
        /// stored in RunningInfo and logged, and false is returned.
        /// </summary>
        public override bool Open(string port)
        {
            bool lb_return = false;
            try
            {
                // 如果打开则先关闭
                if (this._COMx != null && this._COMx.IsOpen)
                {
                    // Close(true) also detaches the handlers and clears readBuffer, so the new
                    // port starts with a fresh buffer.
                    this.Close(true);
                }

                // 打开端口
                this._COMx = new System.IO.Ports.SerialPort(port, this.baud,
                System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);

                // IsConnected is set before the port is opened, so it stays true when
                // SerialPort.Open throws.
                this.IsConnected = true;
                if (this._COMx != null)
                {
                    this._COMx?.Open();
                    if (this._COMx == null) return false;
                    this.IsOpen = _COMx.IsOpen;

                    // 指定事件方式读取 
                    if (this.GetReadType("读取方式") == "事件驱动")
                    {
                        // COM有数据的事件
                        this._COMx.DataReceived +=
                        new System.IO.Ports.SerialDataReceivedEventHandler(this.COMx_DataReceived);
                        // COM出现错误
                        this._COMx.ErrorReceived +=
                        new System.IO.Ports.SerialErrorReceivedEventHandler(this.COMx_ErrorReceived);

                    }
                    else if (this.GetReadType("读取方式") == "定时读取")
                    {
                    }
                    else
                    {
                        // Any read type other than "事件驱动" or "定时读取" starts the thread-pool reader;
                        // "定时读取" attaches nothing and leaves reading to a GetWeight override.
                        this.startthread();
                    }

                    // True only when the port is still open after the read mode is set up.
                    lb_return = this._COMx != null && this._COMx.IsOpen;
                }
            }
            catch (Exception ex)
            {
                // If storing the message fails, that failure is ignored so the exception is still
                // logged.
                try
                {
                    RunningInfo["error_message"] = ex.Message;
                }
                catch { }

                g.xerr.save_exception(ex);
            }
            return lb_return;
        }

        /// <summary>
        /// Returns true for every item, including "AutoRead", so startthread always goes on to
        /// queue the reader.
        /// </summary>
        protected override bool GetConfig(string as_item)
        {
            bool lb_return = false;
            switch (as_item)
            {
                case "AutoRead":
                    break;
            }

            lb_return = true;
            return lb_return;
        }

        /// <summary>
        /// 关闭端口
        /// </summary>
        /// <returns></returns>
        public override bool Close(bool cTimer = true)
        {
            bool lb_return = false;

            // base.Close() 无参数时会再调用一次 IRunningBase.Close(bool cTimer = true)
            // 导致死循环
            lb_return = base.Close(true);

            // Handlers are detached before the port closes, each in its own try so that one
            // failure does not skip the other; errors while closing are swallowed.
            if (this._COMx != null)
            {
                try
                {
                    //关闭端口
                    if (this._COMx != null)
                    {
                        try { this._COMx.DataReceived -= this.COMx_DataReceived; }
                        catch { }
                        try { this._COMx.ErrorReceived -= this.COMx_ErrorReceived; }
                        catch { }
                    }

                    if (this._COMx.IsOpen)
                        this._COMx?.Close();
                }
                catch { }
                finally
                {
                    // With readBuffer cleared, the next DataReceived allocates a buffer sized for
                    // the port that is open then.
                    this.readBuffer = null;
                }
                this._COMx = null;
            }

            IsOpen = false;

            // Reports true whatever base.Close returned.
            return true;
        }

        /// <summary>
        /// Event-driven decoder. It copies _COMx into a local so the read uses one port object even
        /// if Close nulls the field meanwhile. readBuffer is allocated lazily at ReadBufferSize + 1
        /// bytes and reused across events.
        /// </summary>
        protected virtual void COMx_DataReceived(object? sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            var port = this._COMx;
            if (port == null) return;
            byte[] buffer = readBuffer ?? (readBuffer = new byte[port.ReadBufferSize + 1]);

            // 系统sleep多长时间之后,表示缓冲区数据读取完毕，可根据实际情况修改
            System.Threading.Thread.Sleep(20);
            int lint;
            try
            {
                // If Close ran during the 20 ms wait, the field is null and the event is dropped.
                if (this._COMx == null) return;
                // 一次性读取缓冲区的所有数据（最大只能有一个字符串的大小）
                lint = port.Read(buffer, 0, port.ReadBufferSize);
                System.Diagnostics.Debug.WriteLine(System.BitConverter.ToString(buffer, 0, lint));
            }
            catch (System.InvalidOperationException)
            {
                // InvalidOperationException, which SerialPort.Read throws when the port is not
                // open, ends the event without changing any state.
                return;
            }
            catch (System.TimeoutException)
            {
                // A timeout marks the scale faulty and re-sends the last weight so listeners see
                // the new status. It then closes the port, which stops event delivery until Open
                // is called again.
                this.status = "电子称异常";
                OnWeightChanged(this.NetWeight);
                this.Close(true);
                return;
            }

            // When the read returns fewer than 15 bytes the frame-marker checks are skipped, which keeps stale
            // buffer contents from being parsed.
            if (lint < 15)
            {
                return;
            }

            // A valid frame has 0x01 and 0x02 at bytes 0 and 1, and 0x03 and 0x04 at bytes 13 and
            // 14. Only the first 15 bytes of a read are checked, so anything after one frame is
            // ignored.
            if (!(buffer[0] == 0x01))
                return;

            if (!(buffer[1] == 0x02))
                return;

            if (!(buffer[13] == 0x03))
                return;

            if (!(buffer[14] == 0x04))
                return;

            // 用于保存自动读取稳定后的重量
            string strtemp = string.Empty;
            try
            {
                //从缓存区中读取自己预定个数的字符
                strtemp = System.Text.Encoding.ASCII.GetString(buffer, 2, 8);

                // The data is the 8 ASCII characters at bytes 2 to 9. ReadTime advances for every
                // valid frame, even one that repeats the last data.
                ReadTime = System.DateTime.Now;

                // Identical data returns without raising OnWeightChanged, so listeners are told
                // only of changes.
                if (strtemp == __last_info) return;

                // new weight
                __last_info = strtemp;

                // The first data character picks the status text; the second character is skipped.
                this.status = __status_text.ContainsKey(strtemp[0]) ? __status_text[strtemp[0]] : "未知";

                // Characters 3 to 8 hold the weight. For data "S 12.345", status becomes "正常" and
                // Substring(2) is "12.345", which is parsed to 12.345 if base_function.IsNumber
                // accepts it; otherwise status changes and NetWeight stays as it was.
                if (base_function.IsNumber(strtemp.Substring(2)))
                {
                    decimal ldec_value = decimal.Parse(strtemp.Substring(2));

                    NetWeight = ldec_value;
                    System.Diagnostics.Debug.WriteLine(this.status + NetWeight.ToString());
                    OnWeightChanged(ldec_value);
                }
            }
            catch (Exception ex)
            {
                // Both the raw data and the exception are logged.
                g.xerr.save_exception(strtemp + "\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace);
                g.xerr.save_exception(ex);
            }
        }
        //COMx_ErrorReceived
        private void COMx_ErrorReceived(object? sender, System.IO.Ports.SerialErrorReceivedEventArgs e)
        {
            // Any serial error, whatever its EventType, is handled like a read timeout: status is
            // set, the last weight is re-sent and the port is closed.
            System.Diagnostics.Debug.WriteLine(e.EventType);
            Console.WriteLine("COMx_ErrorReceived:" + e.EventType.ToString());
            this.status = "电子称异常";
            OnWeightChanged(this.NetWeight);
            this.Close(true);
        }

        public override decimal GetWeight()
        {
            // Returns the cached weight without touching the port.
            return NetWeight;
        }

        [HandleProcessCorruptedStateExceptions]
        private void startthread()
        {
            // GetConfig returns true in this class, so the reader is queued; a subclass override
            // returning false stops it here.
            if (!GetConfig("AutoRead"))
                return;

            // readthread runs on a pool thread, and the port is closed when it returns normally.
            // An exception ends the reader without closing the port; the message goes into status
            // and is logged, followed by a second exception marking that the reader exited.
            System.Threading.ThreadPool.QueueUserWorkItem((state) =>
            {
                try
                {
                    readthread();
                    Close(true);
                }
                catch (Exception ex)
                {
                    try
                    {
                        this.status = ex.Message;
                        g.xerr.save_exception(ex);
                        g.xerr.save_exception(new Exception("电子称读取线程已退出!"));
                        // Messages containing "设备未就绪" or "The port is closed" are replaced by the
                        // fixed status "设备未就绪"; any other message stays as the status.
                        if (ex.Message.IndexOf("设备未就绪") >= 0 || ex.Message.IndexOf("The port is closed") >= 0)
                        {
                            this.status = "设备未就绪";
                        }
                    }
                    catch
                    {
                        ;
                    }
                }
            });
        }

        /// <summary>
        /// Blocking frame reader for the thread mode. It scans one byte at a time for 0x01 followed
        /// by 0x02, reads until 16 bytes are filled, checks bytes 13 and 14, and then decodes like
        /// COMx_DataReceived. It exits when the port is null or closed or a Read returns 0;
        /// exceptions from Read propagate to startthread.
        /// </summary>
        protected virtual void readthread()
        {
            //定义字符数组
            byte[] receive = new byte[16];
            while (true)
            {
                int offset = 0;
                if (this._COMx == null || !this._COMx.IsOpen)
                {
                    break;
                }
                int readLenth = this._COMx.Read(receive, offset, 1);
                if (readLenth == 0)
                {
                    break;
                }

                // A byte other than 0x01 is discarded and the search starts again; offset resets
                // to 0 on each pass.
                if (receive[0] != 0x01) { continue; }

                offset += 1;
                readLenth = this._COMx.Read(receive, offset, 1);
                if (readLenth == 0)
                {
                    break;
                }
                // A wrong second byte restarts the search with the next byte read.
                if (receive[1] != 0x02) { continue; }
                offset += 1;
                // Read may return fewer bytes than requested, so this loops until offset reaches
                // 16; for example, reads of 5 and then 9 bytes fill the 14 that remain.
                while (offset < 16)
                {
                    offset += this._COMx.Read(receive, offset, 16 - offset);
                }

                // Frames with wrong end markers are dropped whole, and scanning resumes after the
                // 16 bytes already consumed.
                if (receive[13] != 0x03) { continue; }
                if (receive[14] != 0x04) { continue; }

                System.Console.WriteLine(System.BitConverter.ToString(receive));

                //从缓存区中读取自己预定个数的字符
                var strtemp = System.Text.Encoding.ASCII.GetString(receive, 2, 8);

                ReadTime = System.DateTime.Now;

                // Repeated data is skipped, although ReadTime has already been updated.
                if (strtemp == __last_info) { continue; }

                // new weight
                __last_info = strtemp;

                this.status = __status_text.ContainsKey(strtemp[0]) ? __status_text[strtemp[0]] : "未知";

                string v2 = strtemp.Substring(2);

                // The weight is parsed as in the event handler: characters 3 to 8 of the data,
                // applied only when numeric.
                if (base_function.IsNumber(v2))
                {
                    decimal ldec_value = decimal.Parse(strtemp.Substring(2));

                    NetWeight = ldec_value;
                    OnWeightChanged(ldec_value);
                }
            }
            System.Console.WriteLine("abc");
        }
    }
}
