/*
 * Stands in for the parts of Windows Forms that the effects call, since it has no Linux build. The
 * message box writes its caption and text to the console and reads y or n from standard input.
 */
using System;

namespace System.Windows.Forms;

public interface IWin32Window
{
    IntPtr Handle { get; }
}

public class NativeWindow : IWin32Window
{
    public IntPtr Handle { get; private set; }

    public void AssignHandle(IntPtr handle) => Handle = handle;

    public void ReleaseHandle() => Handle = IntPtr.Zero;
}

public enum MessageBoxButtons { OK, YesNo }

public enum MessageBoxIcon { Exclamation, Question }

public enum MessageBoxDefaultButton { Button1 }

public enum DialogResult { OK, Yes, No }

public static class MessageBox
{
    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        => Show(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);

    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
    {
        Console.WriteLine(caption);
        Console.WriteLine(text);
        if (buttons == MessageBoxButtons.OK)
            return DialogResult.OK;
        Console.Write("[y/n] ");
        return Console.ReadLine()?.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase) == true ? DialogResult.Yes : DialogResult.No;
    }
}
