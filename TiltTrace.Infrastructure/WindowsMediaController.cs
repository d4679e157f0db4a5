/*
 * Sends a media command to every top-level window by broadcasting WM_APPCOMMAND through user32's
 * SendMessage, and returns whether the call returned nonzero.
 */
using System.Runtime.InteropServices;

namespace TiltTrace.Infrastructure;

public static class WindowsMediaController
{
    /// <summary>
    /// WM_APPCOMMAND message id and the HWND_BROADCAST handle value.
    /// </summary>
    private const uint WmAppCommand=0x0319; private static readonly IntPtr HwndBroadcast=new(0xffff);
    private const int PlayPause=14,Next=11,Previous=12,Stop=13;
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern nint SendMessage(IntPtr hWnd,uint Msg,IntPtr wParam,IntPtr lParam);
    public static bool TrySend(WindowsMediaCommand command)
    {
        var code=command switch{WindowsMediaCommand.PlayPause=>PlayPause,WindowsMediaCommand.Next=>Next,WindowsMediaCommand.Previous=>Previous,WindowsMediaCommand.Stop=>Stop,_=>throw new ArgumentOutOfRangeException(nameof(command))};
        // The command code belongs in the high word of lParam; for example PlayPause 14 becomes
        // 0xE0000.
        return SendMessage(HwndBroadcast,WmAppCommand,IntPtr.Zero,(IntPtr)(code<<16))!=IntPtr.Zero;
    }
}
