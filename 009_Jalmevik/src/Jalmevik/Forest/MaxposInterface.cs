/*
 * Declares the contract a host view offers to shared code: read-write profile, device and
 * key-function objects, display updates taking untyped objects, and awaitable dialog and error
 * prompts. Implementers must store the device and profile objects, since callers may both read and
 * replace them. Dialogs come in string-named and typed forms, and every one returns its result
 * asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalmevik.Forest
{
    public interface MaxposInterface
    {
        Maxpos.sys_profile SYS { get; set; }
        Maxpos.DeviceInterface.n_device_cashdrawer n_cashdrawer { get; set; }
        Maxpos.DeviceInterface.n_device_printer n_printer { get; set; }
        Maxpos.DeviceInterface.n_device_scale n_scale { get; set; }
        Maxpos.DeviceInterface.n_device_linedisplay n_linedisplay { get; set; }
        Maxpos.key_function Fun { get; set; }

        void ResetSurface(object dws = null, string dropcolumn = "");

        void SetStatusBarInfo(object obj1);

        void DisplayItemInfo(object obj1, string as_value = "", int ai_row = 0);
        void DisplayTotalInfo(object obj1, string as_value = "");
        void DisplayBillInfo(object obj1, string as_value = "");
        void DisplayVipInfo(object obj1, string as_value = "");
        void DiaplayCurrentInfo(object obj1, string as_value = "");
        void DisplayPaymentInfo(object obj1, string as_value = "");

        /// <summary>
        /// Callers supply named callbacks in the dictionary; the result comes back as object, so
        /// callers must cast it themselves.
        /// </summary>
        Task<object> ShowDialog(string window,object data, Dictionary<string, Func<object,object>> sFunc = null);
        Task<object> ShowDialog(string window, object data, bool vKeymap, g.xdic sobj = null, string ChooseMode = "");

        void ModifyVipInfo(g.xdic obj);

        /// <summary>
        /// Both error overloads return a Task, so callers can await the prompt before continuing.
        /// </summary>
        Task uf_errorwait(Exception ex, bool aHide = false);
        Task uf_errorwait(string as_msg, bool aHide = false);

        Task<g.xdic> ShowDialog(Jalmevik.Ava.IIIDialog dialog, int width = 0, int height = 0, decimal ad_zoom = 0);
        /// <summary>
        /// The new() constraint lets an implementation construct the dialog from its type alone.
        /// </summary>
        Task<g.xdic> ShowDialog<T>(int width = 0, int height = 0, decimal ad_zoom = 0) where T : Jalmevik.Ava.IIIDialog, new();
        void SetMain(Jalmevik.Ava.IIIView dialog);
        g.xdic GetCurrentItem();
    }
}
