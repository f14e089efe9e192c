using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using PelnoFen.Core.Common;
using PelnoFen.Core.Domain;
using PelnoFen.Core.Playback;
using PelnoFen.Core.Settings;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.System;
using VK = Windows.System.VirtualKey;
using VM = Windows.System.VirtualKeyModifiers;
using Windows.UI;
using WinRT.Interop;

namespace PelnoFen.App.Ui.Player;

internal static class BlankCursor
{
    private static InputCursor? _cursor;
    private static bool _failed;
    private static readonly Guid InteropIid = new("ac6f5065-90c4-46ce-beb7-05e138e54117");

    public static InputCursor? Get()
    {
        if (_cursor != null || _failed) return _cursor;
        try
        {
#if WINDOWS
            var mask = Enumerable.Repeat((byte)0xFF, 32 * 32 / 8).ToArray();
            var hCursor = CreateCursor(GetModuleHandle(null), 0, 0, 32, 32, mask, new byte[mask.Length]);
            if (hCursor == 0) throw new InvalidOperationException("CreateCursor nije uspio");
            using var factory = ActivationFactory.Get("Microsoft.UI.Input.InputCursor", InteropIid);
            Marshal.ThrowExceptionForHR(Marshal.GetDelegateForFunctionPointer<CreateFromHCursorFn>(
                Marshal.ReadIntPtr(Marshal.ReadIntPtr(factory.ThisPtr), 6 * IntPtr.Size))(factory.ThisPtr, hCursor, out var result));
            try { _cursor = InputCursor.FromAbi(result); }
            finally { Marshal.Release(result); }
#else
            // The interop factory exists only in the Windows App SDK build.
            throw new PlatformNotSupportedException();
#endif
        }
        catch (Exception ex)
        {
            _failed = true;
            AppLog.W("Player", "Prazan kursor nije napravljen", ex);
        }
        return _cursor;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint CreateCursor(nint instance, int hotX, int hotY, int width, int height, byte[] andPlane, byte[] xorPlane);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? moduleName);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateFromHCursorFn(nint self, nint cursor, out nint result);
}
