/*
 * Runs a hidden Win32 window on its own background thread so the game process can exchange
 * WM_COPYDATA messages with the launcher. The constructor starts the thread and blocks until the
 * window exists; the thread then pumps messages until Dispose posts WM_CLOSE. Incoming payloads
 * are copied out and passed to the handler on the window thread, so the handler always runs there.
 * Any answer is sent from a thread-pool task.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace PriveRen.Launcher.Core.ClientLauncher
{
    /// <summary>
    /// The hidden window the game finds by class LAUNCHER_CLASS and title LAUNCHER_WINDOW. Each
    /// WM_COPYDATA it gets (dwData = id, wParam = the game's window) goes to the handler, and the
    /// answer goes back by WM_COPYDATA from another thread than the window procedure.
    /// </summary>
    internal sealed class MessageWindow : IDisposable
    {
        private const string ClassName = "LAUNCHER_CLASS";
        private const string WindowName = "LAUNCHER_WINDOW";
        private const uint WM_DESTROY = 0x0002;
        private const uint WM_CLOSE = 0x0010;
        private const uint WM_COPYDATA = 0x004A;

        /// <summary>
        /// Takes the message id and the payload; a null return means no answer is sent.
        /// </summary>
        private readonly Func<uint, byte[], (uint Id, byte[] Data)?> _handler;
        private readonly ILogger _logger;
        // Held here so the delegate the window class points at is not collected.
        private readonly WndProc _windowProcedure;
        /// <summary>
        /// Written by the window thread before created is set, and read by Dispose.
        /// </summary>
        private IntPtr _hwnd;

        public MessageWindow(Func<uint, byte[], (uint Id, byte[] Data)?> handler, ILogger logger)
        {
            _handler = handler;
            _logger = logger;
            _windowProcedure = WindowProcedure;

            // Disposed when the constructor returns; by then the thread has made its only Set
            // call, because Wait has returned.
            using var created = new ManualResetEventSlim();
            // A window belongs to the thread that creates it, so registration, creation, the
            // message loop and unregistration all run on this one thread.
            new Thread(() =>
            {
                var windowClass = new WNDCLASSEX
                {
                    cbSize = Marshal.SizeOf<WNDCLASSEX>(),
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_windowProcedure),
                    hInstance = GetModuleHandle(null),
                    lpszClassName = ClassName
                };
                // The class must carry the window procedure before CreateWindowEx, because the
                // window's first messages arrive during creation.
                RegisterClassEx(ref windowClass);
                // Zero size and zero style: the window is never shown and serves only as a message
                // target.
                _hwnd = CreateWindowEx(0, ClassName, WindowName, 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, windowClass.hInstance, IntPtr.Zero);
                // Set before the loop starts, so the constructor can return while this thread goes
                // on pumping messages.
                created.Set();

                // GetMessage returns 0 after WM_QUIT and -1 on error, and both end the loop.
                while (GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
                {
                    TranslateMessage(ref msg);
                    DispatchMessage(ref msg);
                }

                // Runs only after the window is destroyed, because a class cannot be unregistered
                // while a window of it exists.
                UnregisterClass(ClassName, windowClass.hInstance);
            }) { IsBackground = true, Name = WindowName }.Start();
            // Blocks until the window thread has stored the result of CreateWindowEx in _hwnd.
            created.Wait();
        }

        /// <summary>
        /// Posting lets any thread call this and returns at once. DefWindowProc turns WM_CLOSE into
        /// DestroyWindow on the window thread, WM_DESTROY then posts the quit message, and the loop
        /// ends.
        /// </summary>
        public void Dispose() => PostMessage(_hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

        private IntPtr WindowProcedure(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            switch (msg)
            {
                case WM_COPYDATA:
                    try
                    {
                        // The data behind lParam is only valid during this call, so it is copied
                        // into a managed array before the handler sees it.
                        var copyData = Marshal.PtrToStructure<COPYDATASTRUCT>(lParam);
                        var payload = new byte[copyData.cbData];
                        // A zero cbData gives an empty array and skips the copy, so lpData is
                        // never read in that case.
                        if (copyData.cbData > 0)
                            Marshal.Copy(copyData.lpData, payload, 0, copyData.cbData);

                        var answer = _handler((uint) copyData.dwData, payload);
                        if (answer.HasValue)
                            Task.Run(() => Send(wParam, hwnd, answer.Value.Id, answer.Value.Data));
                    }
                    catch (Exception ex)
                    {
                        // A failing handler or an unreadable lParam is logged, and the message is
                        // still reported as handled below.
                        _logger.LogError(ex, "Game message failed");
                    }
                    // A nonzero result tells the sender the message was processed.
                    return (IntPtr) 1;
                case WM_DESTROY:
                    // Posts WM_QUIT so that GetMessage returns 0 and the loop on the window thread
                    // ends.
                    PostQuitMessage(0);
                    return IntPtr.Zero;
                default:
                    return DefWindowProc(hwnd, msg, wParam, lParam);
            }
        }

        private void Send(IntPtr target, IntPtr sender, uint id, byte[] data)
        {
            // At least one byte is allocated, so a zero-length answer still gets a valid buffer
            // pointer.
            var buffer = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                var copyData = new COPYDATASTRUCT { dwData = (IntPtr) id, cbData = data.Length, lpData = buffer };
                // SendMessage returns only after the game has processed the message, and the
                // system copies the data into the game's process, so the buffer can be freed right
                // after.
                SendMessage(target, WM_COPYDATA, sender, ref copyData);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Field order and sizes follow the native WNDCLASSEXW layout. The Unicode setting marshals
        /// the two strings as UTF-16 to match the wide entry points below.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSEX
        {
            public int cbSize;
            public uint style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public string lpszMenuName;
            public string lpszClassName;
            public IntPtr hIconSm;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int x;
            public int y;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern ushort RegisterClassEx(ref WNDCLASSEX windowClass);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool UnregisterClass(string className, IntPtr instance);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(uint exStyle, string className, string windowName, uint style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DefWindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetMessage(out MSG msg, IntPtr hwnd, uint filterMin, uint filterMax);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG msg);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DispatchMessage(ref MSG msg);

        [DllImport("user32.dll")]
        private static extern void PostQuitMessage(int exitCode);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hwnd, uint msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// With null, GetModuleHandle returns the launcher's own executable module, which is used
        /// as the class's instance.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string moduleName);
    }
}
