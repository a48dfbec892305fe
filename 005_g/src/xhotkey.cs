/// win32 系统级热键

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace g
{
    /// <summary>
    /// Registers system-wide hotkeys on a form's window handle. Callbacks run only when the form's
    /// messages are passed to dispatch. They are stored under random ids in one static dictionary
    /// shared by all instances.
    /// </summary>
    public sealed class xhotkey
    {
        public enum Modifier : uint
        {
            None = 0,
            Alt = 1,
            Ctrl = 2,
            Shift = 4,
            Win = 8,
            NoRepeat = 0x4000
        }

        public delegate void hotkey_delegate();

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, Keys vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public xhotkey(Form form)
        {
            _form = form;
            // Unbinding on close releases the registration in _hotkey_id while the form's handle
            // can still be used.
            _form.FormClosed += (s, e) =>
            {
                unbind();
            };
        }

        public bool bind(xhotkey.Modifier mod, Keys vk, hotkey_delegate onhotkey)
        {
            // 产生一个唯一的键，防止重复
            do
            {
                // Ids are drawn from 1 to int.MaxValue - 1, and drawing repeats until one is not
                // already used by any instance.
                _hotkey_id = new Random().Next(1, int.MaxValue);
            } while (_hotkey_ids.ContainsKey(_hotkey_id));
            _hotkey_ids.Add(_hotkey_id, onhotkey);

            // Modifiers combine as bit flags, for example Ctrl | Shift = 6. NoRepeat keeps Windows
            // from repeating the hotkey while it is held down.
            return RegisterHotKey(_form.Handle, _hotkey_id, (uint)mod, vk);
        }

        public bool unbind()
        {
            bool suc = UnregisterHotKey(_form.Handle, _hotkey_id);
            // The callback entry is removed only when Windows reports the id as unregistered.
            if (suc) _hotkey_ids.Remove(_hotkey_id);
            return suc;
        }

        /// <summary>
        /// The instance is not returned, so the FormClosed handler is the only thing that unbinds
        /// this hotkey.
        /// </summary>
        public static bool bind(Form form, xhotkey.Modifier mod, Keys vk, hotkey_delegate onhotkey)
        {
            var hotkey = new xhotkey(form);
            return hotkey.bind(mod, vk, onhotkey);
        }

        private Form _form = null;
        private int _hotkey_id = 0;

        private static Dictionary<int, hotkey_delegate> _hotkey_ids = new Dictionary<int, hotkey_delegate>();
        public static void dispatch(ref Message msg)
        {
            const int WM_HOTKEY = 0x0312;

            if (msg.Msg == WM_HOTKEY)
            {
                // For WM_HOTKEY, WParam holds the id given to RegisterHotKey, which is the key
                // into _hotkey_ids.
                int nHotKeyID = msg.WParam.ToInt32();
                if (_hotkey_ids.ContainsKey(nHotKeyID)) _hotkey_ids[nHotKeyID]();
            }
        }
    }
}
