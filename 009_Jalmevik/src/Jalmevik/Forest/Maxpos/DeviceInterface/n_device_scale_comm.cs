/*
 * Reads weight frames from a scale over a serial port and keeps the latest weight, status text and
 * read time on the object. Open() checks the configured port name and hands it to Open(port).
 * Open(port) creates and opens the SerialPort and then calls startthread. When
 * GetConfig("AutoRead") is true, startthread runs readthread on a pool thread, and readthread
 * parses frames until the port closes, then closes the device. GetWeight only returns the cached
 * NetWeight, so without a running reader it keeps whatever value was last stored. Subclasses
 * override GetConfig, readthread, GetWeight or Open to fit other scales.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_comm : n_device_scale
    {
        /// <summary>
        /// Maps the status character, the first payload character of a frame, to its status text.
        /// The key is the character's code, so lsinfo[0] is used directly as the lookup key. A code
        /// that is not listed gets a fallback text in the parsers below.
        /// </summary>
        public static readonly Dictionary<int, string> __status_text = new Dictionary<int, string>()
        {
            { (int)'S', "正常" },
            { (int)'F', "重量溢出" },
            { (int)'U', "重量不稳" },
        };

        /// <summary>
        /// The port name must be non-null and non-empty, must not be "NUL" or "NULL", and must
        /// start with COM in any case. The text after those three letters must pass IsNumber. For
        /// example "com3" gives "3" and is opened, while "COM" fails the length check.
        /// </summary>
        public override bool Open()
        {

            string lsport = string.Empty;

            if (DevicePort == null || DevicePort == "NUL" || DevicePort == "NULL" || DevicePort == string.Empty || !DevicePort.ToUpper().StartsWith("COM")) { return false; }

            if (DevicePort.Length < 4) return false;

            lsport = DevicePort.Substring(3);

            if (!lsport.IsNumber()) return false;

            return this.Open(DevicePort);
        }


        public override bool Open(string port) {
            var lb_ret = false;

            try
            {
                // Closes a port that is already open before a new SerialPort replaces it, so
                // reopening does not leave the old handle open.
                if (_COMx != null && _COMx.IsOpen) { this.Close(true); }

                // Sets a fixed line format of no parity, 8 data bits and one stop bit, with only
                // the baud rate taken from the instance.
                _COMx = new System.IO.Ports.SerialPort(port, this.baud, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
              
                this.IsConnected = true;

                if (_COMx != null)
                { 
                    _COMx?.Open();
                    if (_COMx == null) return false;
                    IsOpen = _COMx.IsOpen;

                    // Runs after the port is open, because readthread returns at once when _COMx
                    // is null or not open.
                    startthread();
                    lb_ret = (_COMx != null && _COMx.IsOpen);
                }
            }
            catch (Exception ex)
            {
                // On any failure the message goes into RunningInfo and the exception is logged.
                // lb_ret stays false.
                try
                {
                    RunningInfo["error_message"] = ex.Message;
                }
                catch { }
                g.xerr.save_exception(ex);
            }
            return lb_ret;
        }


        /// <summary>
        /// 断开COM
        /// </summary>
        /// <returns></returns>
        public override bool Close(bool cTimer = true) {
            var lb_ret = false;

            // Base cleanup runs first. The method returns true whatever base.Close or the port
            // close report.
            lb_ret = base.Close(true);

            if (_COMx != null)
            {
                try
                {
                    try
                    {
                        if (_COMx.IsOpen) _COMx?.Close();
                    }
                    catch { }
                }
                finally
                {
                    // The receive buffer is cleared so the next DataReceived call allocates a new
                    // one sized to the new port.
                    readBuffer = null;
                    try
                    {
                        _COMx.DataReceived -= new SerialDataReceivedEventHandler(this._COMx_DataReceived);
                    }
                    catch { }
                   
                }
                _COMx = null;
            }
            this.IsOpen = false;
            return true;
        }


        /// <summary>
        /// 通信接收电子秤的数据回调函式
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public virtual void _COMx_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            Thread.Sleep(80);  //数据包发送未结束时不接收
            if (_COMx.IsOpen)
            {
                if (readBuffer == null) readBuffer = new byte[_COMx.ReadBufferSize + 1];
                try
                {
                    int len = _COMx.Read(readBuffer, 0, _COMx.ReadBufferSize);
                    if (len == 0)
                    {
                        Console.WriteLine("count=0");
                        return;
                    }
                    // A valid frame has 0x01 and 0x02 in bytes 0 and 1 and 0x03 and 0x04 in bytes
                    // 13 and 14. The 8 ASCII bytes from offset 2 are the payload. Any other data
                    // is dropped silently.
                    if (!(readBuffer[0] == 0x01)) return;
                    if (!(readBuffer[1] == 0x02)) return;
                    if (!(readBuffer[13] == 0x03)) return;
                    if (!(readBuffer[14] == 0x04)) return;
                    string lsinfo = System.Text.ASCIIEncoding.ASCII.GetString(readBuffer, 2, 8);
                    this.ReadTime = System.DateTime.Now;
                    // ReadTime is refreshed before the duplicate check, so an unchanged payload
                    // still counts as a fresh reading but does not raise OnWeightChanged.
                    if (lsinfo == __last_info) return;
                    __last_info = lsinfo;
                    status = __status_text.ContainsKey(lsinfo[0]) ? __status_text[lsinfo[0]] : "未知";
                    // Payload index 0 is the status code, index 1 is skipped, and the last six
                    // characters are the weight. For example "U 00.500" gives the 'U' text and
                    // 0.500.
                    decimal ldec = decimal.Parse(lsinfo.Substring(2));
                    this.NetWeight = ldec;
                    Console.WriteLine(status + NetWeight);
                    this.OnWeightChanged(ldec);
                }
                catch (TimeoutException) { }
            }
            else
            {
                TimeSpan TS = new TimeSpan(0, 0, 0, 0, 50);
                Thread.Sleep(TS);
            }
        }

        /// <summary>
        /// 电子称重量获取
        /// </summary>
        public override decimal GetWeight()
        {
            // Returns the value cached by the reader or callback. No port I/O happens here.
            return NetWeight;
        }

        /// <summary>
        /// 读取电子称数据的线程启动
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void startthread()
        {
            // 启动一个线程来读取数据
            if (!this.GetConfig("AutoRead")) return;
            // The reader runs only when GetConfig("AutoRead") is true. The work runs on a
            // thread-pool thread, so Open returns without waiting for any data.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                try
                {
                    this.readthread();
                    // readthread returns normally only when the port is gone or a read returns
                    // zero bytes. The device is then closed.
                    this.Close(true);
                }
                catch (Exception ex)
                {
                    try
                    {
                        status = ex.Message;

                        g.xerr.save_exception(ex);
                        g.xerr.save_exception(new Exception("电子称读取线程已退出!"));
                        // Messages that mention an unready device or a closed port replace the raw
                        // exception message in status with a fixed not-ready text.
                        if (ex.Message.IndexOf("设备未就绪") >= 0 || ex.Message.IndexOf("The port is closed") >= 0)
                        {
                            status = "设备未就绪";
                        }
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// 读取电子秤数据的线程方法
        /// </summary>
        protected virtual void readthread()
        {
            // The 16-byte buffer holds exactly one frame. count is the number of bytes filled so
            // far.
            byte[] buffer = new byte[16];
            int count = 0;
            while (true)
            {
                if (_COMx == null || !_COMx.IsOpen) return;
                count = 0;
                // The loop syncs byte by byte: a wrong first or second marker byte restarts the
                // search at the next byte, so the reader can pick up mid-stream.
                var len = _COMx.Read(buffer, count, 1);
                if (len == 0) return;
                if (!(buffer[0] == 0x01)) continue;

                count += 1;
                len = _COMx.Read(buffer, count, 1);
                if (len == 0) return;
                if (!(buffer[1] == 0x02)) continue;

                count += 1;
                // Read may return fewer bytes than asked for, so it keeps reading until all 16
                // frame bytes are in.
                while (count < 16)
                {
                    count += _COMx.Read(buffer, count, 16 - count);
                }

                if (!(buffer[13] == 0x03)) continue;
                if (!(buffer[14] == 0x04)) continue;

                // Each accepted frame is written to the console as hex before it is parsed.
                Console.WriteLine(System.BitConverter.ToString(buffer));
                var lsinfo = System.Text.ASCIIEncoding.ASCII.GetString(buffer, 2, 8);
                this.ReadTime = System.DateTime.Now;
                // Identical payloads are skipped after ReadTime is updated, so OnWeightChanged
                // fires only when the payload changes.
                if (lsinfo == __last_info)
                {
                    continue;
                }
                __last_info = lsinfo;
                status = __status_text.ContainsKey(lsinfo[0]) ? __status_text[lsinfo[0]] : "未知";
                var wt = lsinfo.Substring(2);
                // A weight text that is not numeric still updates status but leaves NetWeight
                // unchanged.
                if (wt.IsNumber())
                {
                    decimal ldec = decimal.Parse(lsinfo.Substring(2));
                    this.NetWeight = ldec;
                    this.OnWeightChanged(ldec);
                }
            }
        }
    }


}
