/*
 * Drives a recognition scale through a native SDK by P/Invoke instead of a serial port. Open calls
 * term_init and, on success, queues a pool-thread loop. Every 100 ms the loop reads weight JSON,
 * sets NetWeight and status, and raises WeightChanged. When the raw payload changes, it fetches
 * recognition results, keeps rows scoring at least 0.5 in AiReader and raises
 * CommodityListChanged. Close ends the loop by advancing a generation counter, then calls
 * close_term_init. GetDevice creates this type with ab_read false, so the base timer stays off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Jalmevik.Forest.Maxpos.DeviceInterface
{
    public class n_device_scale_blsai : n_device_scale
    {

        /// <summary>
        /// Every import is stdcall with ANSI strings. Output text is written into StringBuilders
        /// sized by the caller (1024 characters here), and the callers in this class treat a 0
        /// return as success.
        /// </summary>
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int get_device_info(System.Text.StringBuilder deviceInfo, System.Text.StringBuilder error); // 规范要求使用指针

        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int active_device(string shopId, StringBuilder responseData, StringBuilder error);

        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int reset_device(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int reboot(StringBuilder responseData, StringBuilder error);

        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int set_calib(string calibInfo, StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int get_calib(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int get_learnmode(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int set_learnmode(string learnMode, StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int get_item_list(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int register_item(string itemInfo, StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int delete_registered_image(string itemId, string imageId, StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int delete_registered_item(string itemId, StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int commit_registered_item(string itemId, StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int get_registered_item_list(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int manual_sync(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int get_sync_status(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int backup(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int restore(string filePath, StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int get_result(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int result_feedback(string feedBackData, StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int check_update(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int download_progress(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int download_firmware(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int cancel_download(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int update_firmware(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int get_image(StringBuilder responseData, StringBuilder error);
        
        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int term_init(StringBuilder errMsg);


        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int close_term_init(StringBuilder buffer);


        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int zero_set_command(StringBuilder responseData, StringBuilder error);


        [DllImport("sdm-ai-sdk.dll", CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int get_term_weight_ad_call_back_data(StringBuilder responseData, StringBuilder error);



        /// <summary>
        /// Each polling loop captures this value when queued and runs only while it is unchanged.
        /// Close increments it, so a loop started by an earlier Open exits after its current pass,
        /// and a later Open starts a fresh loop under the new value.
        /// </summary>
        private int _pollGen;

        /// <summary>
        /// The loop is queued only when term_init returns 0.
        /// </summary>
        public override bool Open(string port)
        {
            StringBuilder errMsg = new StringBuilder(1024);
            StringBuilder buffer = new StringBuilder(1024);
            int result = term_init(errMsg);
            if (result == 0)
            {
                // The SDK is polled on a pool thread that loops until Close is called.
                int gen = Volatile.Read(ref _pollGen);
                ThreadPool.QueueUserWorkItem(state => {
                    string as_colname = "symbolsSuttleWeight,symbolsTare,unit,decimalPlace,meterageResult,voltage";
                    as_colname = "symbolsSuttleWeight,symbolsTare,unit,decimalPlace,bootMakeZeroState,stableState,weightOverflowState,weightLessThanMinWeightRangeState,weightMakeZeroState,weightLessThan_20dState,voltage";
                    string[] la_cols = as_colname.Split(',');
                    // lodt holds the last serialized result list and back_old the last raw weight
                    // payload. Both are local to one loop, so each Open starts with empty values.
                    string lodt = string.Empty;
                    string back_old = string.Empty;
                    while (gen == Volatile.Read(ref _pollGen))
                    {
                        // Sleeping first paces the loop at about 100 ms plus SDK call time. It
                        // also lets a Close issued right after Open stop the loop before any SDK
                        // read.
                        Thread.Sleep(100);
                        // Fresh buffers each pass keep text from the previous call out of this
                        // one.
                        StringBuilder responseData = new StringBuilder(1024);
                        StringBuilder errmsg = new StringBuilder(1024);
                        try
                        {
                            int res = get_term_weight_ad_call_back_data(responseData, errmsg);
                            // Replies shorter than 10 characters are treated as carrying no data.
                            if (res == 0 && responseData.Length >= 10)
                            {
                                // The reply must be a JSON object; a failed cast or missing key
                                // throws and is logged by the outer catch. The raw weight is
                                // divided by 1000, e.g. 1250 becomes 1.25.
                                g.xdic rs = g.xjson.to_object(responseData.ToString()) as g.xdic;

                                NetWeight = rs.GetDecimal("symbolsSuttleWeight") / 1000.0M;
                                g.xdic mr = rs["meterageResult"] as g.xdic;
                                // The first failing flag decides status, so the order matters. For
                                // example, stableState "0" with weightOverflowState "1" reports
                                // "重量不稳" and the overload is not shown. bootMakeZeroState,
                                // stableState and weightMakeZeroState must be "1"; the other three
                                // flags must be "0".
                                if (mr.GetString("bootMakeZeroState") != "1")
                                {
                                    status = "未归零";
                                }
                                else if (mr.GetString("stableState") != "1")
                                {
                                    status = "重量不稳";
                                }
                                else if (mr.GetString("weightOverflowState") != "0")
                                {
                                    status = "超载";
                                }
                                else if (mr.GetString("weightLessThanMinWeightRangeState") != "0")
                                {
                                    status = "重量太轻";
                                }
                                else if (mr.GetString("weightMakeZeroState") != "1")
                                {
                                    status = "未归零";
                                }
                                else if (mr.GetString("weightLessThan_20dState") != "0")
                                {
                                    status = "重量小于-20d";
                                }
                                else
                                {
                                    status = "正常";
                                }
                                // Fires on every pass that has data, even when the weight is
                                // unchanged, unlike the base timer which fires only on a change.
                                OnWeightChanged(NetWeight);
                                // Recognition is requested only when the raw weight text differs
                                // from the last pass, so a steady reading does not call get_result
                                // again.
                                if (back_old != responseData.ToString())
                                {
                                    back_old = responseData.ToString();

                                    responseData = new StringBuilder(1024);
                                    // The d1, d2, d4, d5, d60 and d61 trace lines timestamp each
                                    // stage of a recognition pass.
                                    System.Diagnostics.Trace.WriteLine("d1:"+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                                    result = get_result(responseData, errMsg); // 轮询获取识别结果
                                   
                                    System.Diagnostics.Trace.WriteLine(result.ToString() + "d2:"+ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +responseData.ToString() + "   err:" + errMsg.ToString());
                                    if (result == 0 && responseData != null && responseData.Length > 0)
                                    {
                                        // Removes line breaks, spaces and tabs before parsing,
                                        // including spaces inside string values such as item
                                        // names.
                                        string freed = responseData.ToString().Replace("\r\n", "").Replace("\n", "").Replace(" ", "").Replace("\t", "");
                                        System.Diagnostics.Trace.WriteLine("d4:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + g.xjson.to_string(AiReader ?? new List<object>()));
                                        System.Diagnostics.Trace.WriteLine("d5:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + freed);
                                        if (freed != lodt || true)
                                        {
                                            try
                                            {
                                                System.Diagnostics.Trace.WriteLine("d60:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                                                // Expects a JSON array of objects. A null or
                                                // non-array result makes the foreach throw, which
                                                // the inner catch handles.
                                                var resultdics = g.xjson.to_object(freed) as object[];
                                                foreach (g.xdic row in resultdics)
                                                {
                                                    // Copies id into code so rows carry the key that
                                                    // Result_Feedback reads back.
                                                    row["code"] = row["id"];
                                                    // Rounded to four places, e.g. 0.87654 becomes
                                                    // 0.8765, so small score jitter below that precision
                                                    // does not count as a change.
                                                    row["score"] = Math.Round(row.GetDecimal("score"),4);
                                                }
                                                //显示识别情况
                                                if (lodt != g.xjson.to_string(resultdics))
                                                {
                                                    lodt = g.xjson.to_string(resultdics);
                                                    // The 0.5 threshold is inclusive: 0.5 is kept,
                                                    // 0.4999 is dropped. AiReader is replaced with a new
                                                    // list rather than changed in place.
                                                    AiReader = resultdics.Where(row => (row as g.xdic).GetDecimal("score") >= 0.5M).ToList();
                                                    System.Diagnostics.Trace.WriteLine("d61:"+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                                                    OnCommodityListChanged(AiReader);
                                                }
                                                
                                            }
                                            catch
                                            {
                                                // On a parse failure AiReader is emptied without
                                                // raising CommodityListChanged, and lodt keeps its
                                                // old value.
                                                AiReader = new List<object>();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in a pass is logged and the loop continues with the next
                            // pass.
                            g.xerr.save_exception(ex);
                            System.Diagnostics.Trace.WriteLine("Exception:" + ex.Message + "\r\n" + ex.StackTrace);
                        }
                    }
                });
            }
            return result == 0;
        }

        /// <summary>
        /// Sends feedback only when NetWeight is above zero and both code and name are non-empty.
        /// The row's code goes back out as id, undoing the id-to-code copy made in the polling
        /// loop. The SDK's return value and reply are only traced.
        /// </summary>
        public override void Result_Feedback(g.xdic rs)
        {
            string freedrs = string.Empty;
            StringBuilder responseData = new StringBuilder(1024);
            StringBuilder errmsg = new StringBuilder(1024);
            System.Diagnostics.Trace.WriteLine("freed:" + g.xjson.to_string(rs));
            System.Diagnostics.Trace.WriteLine("status:" + this.status);
            if (this.NetWeight > 0.0M && rs.GetString("code")!=string.Empty && rs.GetString("name") != string.Empty)
            {
                System.Diagnostics.Trace.WriteLine("freed1:" + g.xjson.to_string(rs));
                g.xdic _rs = new g.xdic("id", rs.GetString("code"), "name", rs.GetString("name"));
                freedrs = g.xjson.to_string(_rs);
                System.Diagnostics.Trace.WriteLine("freed11:" + freedrs);
                int result1 = result_feedback(freedrs, responseData, errmsg);
                System.Diagnostics.Trace.WriteLine("freed2:" + result1.ToString());
                System.Diagnostics.Trace.WriteLine("freed3:" + responseData.ToString());
                System.Diagnostics.Trace.WriteLine("freed4:" + errmsg.ToString());
                System.Diagnostics.Trace.WriteLine("freed5:xxxx");
            }
        }

        /// <summary>
        /// Advances the generation before close_term_init so the polling loop stops calling the
        /// SDK. It never touches the base timer, whatever cTimer is. Returns true when
        /// close_term_init returns 0.
        /// </summary>
        public override bool Close(bool cTimer = true)
        {
            StringBuilder errMsg = new StringBuilder(1024);
            Interlocked.Increment(ref _pollGen);
            int result = close_term_init(errMsg);
            return result == 0;
        }

    }
}
