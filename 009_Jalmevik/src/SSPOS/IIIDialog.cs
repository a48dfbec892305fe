/*
 * Serves as a base dialog view that reports its result through the Closed event. On load it sets
 * the global dialog flag, binds itself as DataContext, focuses the txtInput box and links the
 * keymap keypad to it. Escape and the 取消 and 确定 keys all end in Close, which clears the flag when
 * ResetMode is true and raises Closed with null or bf.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using g;
using Velvovio;
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Jalmevik;
using Jalmevik.Forest;

namespace Jalmevik.Ava;

public partial class IIIDialog : IIIView
{
    public event Action<xdic> Closed;

    OperationKeyView kkk = null;

    TextBox __CurrentEntry = null;
    /// <summary>
    /// The setter forwards the entry to the keypad once it exists, so keypad presses reach the
    /// focused box.
    /// </summary>
    public TextBox CurrentEntry
    {
        get { return __CurrentEntry; }
        set
        {
            __CurrentEntry = value;
            if (kkk != null)
                kkk.CurrentEntry = value;
        }
    }

    public xobsdic bf { get; } = new();

    public IIIDialog()
    {
        AppSettings.DialogPage = this as DialogMode;
    }
    public ContentControl iw_parent = null;
    /// <summary>
    /// When false, Close leaves the global dialog flag set.
    /// </summary>
    public bool ResetMode = true;
    protected override void OnLoaded(RoutedEventArgs e)
    {
        AppSettings.IsDialogMode = true;

        // 确保在加载后重新跳转焦点
        base.OnLoaded(e);

        // 手动设置 DataContext
        DataContext = this;

        Task.Delay(200);
        // 查找输入框并设置焦点
        var input = this.FindControl<TextBox>("txtInput");
        if (input != null)
        {
            // Runs before kkk is found, so the setter skips the keypad here and the next block
            // links it.
            CurrentEntry = input;
            input.Focus();
        }
        kkk = this.FindControl<OperationKeyView>("keymap");
        if (kkk != null)
        {
            // DialogMode hooks the keypad to its own OperationKeyPress and bf.
            kkk.CurrentEntry = CurrentEntry;
        }
    }
 
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // 调用基类的 OnKeyDown 方法，确保事件继续正常处理
        base.OnKeyDown(e);

        // 判断是否按下了 Escape 键
        if (e.Key == Key.Escape)
        {
            // 关闭对话框
            Close(null);
        }
    }
    public virtual void Close(xdic xdic = null)
    {
        if (ResetMode)
            AppSettings.IsDialogMode = false;
        Closed?.Invoke(xdic);
    }

    /// <summary>
    /// Called before the navigation pops this dialog; setting state.Cancel keeps it open.
    /// </summary>
    public virtual void OnClosing(CancelState state)
    {
    }

    public virtual void OperationKeyPress(string s)
    {
        // Cancel closes with null and confirm closes with the bf dictionary as the result; other
        // keys are ignored.
        if (s == "取消")
            Close(default);
        else if (s == "确定")
            Close(bf);
    }

}
