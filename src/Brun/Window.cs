/*
 * Runs one Win32 window and drains its message queue without blocking. The static WndProc has no
 * instance, so it reaches the window through s_current: WM_SIZE records the client size,
 * WM_KEYDOWN queues virtual-key codes, and WM_DESTROY zeroes the handle and posts a quit message.
 * PumpMessages must be called regularly so these messages get dispatched; it sees that quit
 * message and clears IsOpen. Keys queued during a pump are then read one at a time with TryGetKey.
 */
using System.Runtime.InteropServices;

namespace Brun;

/// <summary>
/// One window and its message pump. Only the calls the window needs are P/Invoked.
/// </summary>
internal sealed partial class Window : IDisposable
{
    private const uint WS_OVERLAPPEDWINDOW = 0x00CF0000;
    private const uint WS_POPUP = 0x80000000;
    private const uint WS_VISIBLE = 0x10000000;

    private const uint WM_DESTROY = 0x0002;
    private const uint WM_SIZE = 0x0005;
    private const uint WM_KEYDOWN = 0x0100;
    private const uint WM_QUIT = 0x0012;

    /// <summary>
    /// 0x80000000 exceeds int.MaxValue, so the cast must be unchecked; it wraps to int.MinValue.
    /// </summary>
    private const int CW_USEDEFAULT = unchecked((int)0x80000000);

    // Per-monitor-v2, so GetSystemMetrics reports device pixels rather than DPI-scaled ones.
    private const nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;

    /// <summary>
    /// WndProc is static and unmanaged-callable, so it cannot capture an instance and reads the
    /// window from here; while this is null, size and key messages fall through to default
    /// handling.
    /// </summary>
    private static Window? s_current;
    /// <summary>
    /// Filled by WndProc as keys arrive and emptied in the same order by TryGetKey.
    /// </summary>
    private readonly Queue<int> _keys = new();
    private nint _handle;

    public nint Handle => _handle;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public bool IsOpen { get; private set; } = true;

    public unsafe void PumpMessages()
    {
        MSG msg;
        // The final argument 1 removes each message as it is read, so the loop drains everything
        // pending and returns when the queue is empty instead of waiting.
        while (PeekMessageW(&msg, 0, 0, 0, 1) != 0)
        {
            // WM_QUIT comes from PostQuitMessage in the WM_DESTROY case, so IsOpen drops only
            // after the window has been destroyed.
            if (msg.message == WM_QUIT)
                IsOpen = false;
            TranslateMessage(&msg);
            DispatchMessageW(&msg);
        }
    }

    public bool TryGetKey(out int virtualKey) => _keys.TryDequeue(out virtualKey);

    public void Close()
    {
        // WM_DESTROY zeroes the handle, so calling Close or Dispose again after destruction skips
        // DestroyWindow.
        if (_handle != 0)
            DestroyWindow(_handle);
    }

    public void Dispose() => Close();

    [UnmanagedCallersOnly]
    private static nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        var window = s_current;

        switch (msg)
        {
            case WM_SIZE:
                if (window is not null)
                {
                    // WM_SIZE packs the client width in the low word and the height in the high
                    // word: an lParam of 0x02D00500 gives width 0x0500 = 1280 and height 0x02D0 =
                    // 720.
                    window.Width = (int)(lParam & 0xFFFF);
                    window.Height = (int)((lParam >> 16) & 0xFFFF);
                    return 0;
                }
                break;
            case WM_KEYDOWN:
                if (window is not null)
                {
                    // wParam carries the virtual-key code; a held key repeats WM_KEYDOWN and so
                    // queues one entry per repeat.
                    window._keys.Enqueue((int)wParam);
                    return 0;
                }
                break;
            case WM_DESTROY:
                if (window is not null)
                    window._handle = 0;
                // Posted even when no window is current, so the pump still sees WM_QUIT and stops.
                PostQuitMessage(0);
                return 0;
        }
        // Reached for every unhandled message, and for size and key messages when no window is
        // current.
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX, ptY;
        public uint lPrivate;
    }

    [LibraryImport("kernel32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static unsafe partial nint GetModuleHandleW(char* moduleName);

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
    private static unsafe partial nint CreateWindowExW(uint exStyle, char* className, char* title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, void* param);

    [LibraryImport("user32.dll", EntryPoint = "DefWindowProcW")]
    private static partial nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);

    [LibraryImport("user32.dll", EntryPoint = "PeekMessageW")]
    private static unsafe partial int PeekMessageW(MSG* msg, nint hwnd, uint filterMin, uint filterMax, uint remove);

    [LibraryImport("user32.dll", EntryPoint = "TranslateMessage")]
    private static unsafe partial int TranslateMessage(MSG* msg);

    [LibraryImport("user32.dll", EntryPoint = "DispatchMessageW")]
    private static unsafe partial nint DispatchMessageW(MSG* msg);

    [LibraryImport("user32.dll", EntryPoint = "PostQuitMessage")]
    private static partial void PostQuitMessage(int exitCode);

    [LibraryImport("user32.dll", EntryPoint = "DestroyWindow")]
    private static partial int DestroyWindow(nint hwnd);

    [LibraryImport("user32.dll", EntryPoint = "LoadCursorW")]
    private static partial nint LoadCursorW(nint instance, nint cursorName);

    [LibraryImport("user32.dll", EntryPoint = "AdjustWindowRect")]
    private static unsafe partial int AdjustWindowRect(RECT* rect, uint style, int menu);

    [LibraryImport("user32.dll", EntryPoint = "GetClientRect")]
    private static unsafe partial int GetClientRect(nint hwnd, RECT* rect);

    [LibraryImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static partial int GetSystemMetrics(int index);

    [LibraryImport("user32.dll", EntryPoint = "ShowCursor")]
    private static partial int ShowCursor(int show);

    [LibraryImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    private static partial int SetProcessDpiAwarenessContext(nint context);
}
