/*
 * Converts between physical screen pixels and WPF device-independent units. getMouseCursorPosition
 * divides the physical cursor position by the scale of the main window's presentation source.
 * CenterWindowOnScreen divides the primary monitor's work area by the window's own DPI and then
 * centers the window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Cursor = System.Windows.Forms.Cursor;

namespace ObnoRel.Helper
{
    public static class ScaleParseHelper
    {
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hWnd);

        /// <summary>
        /// Leaves the caller's values untouched when the main window has no presentation source, so
        /// callers must seed them, normally with 1. M11 and M22 are the horizontal and vertical
        /// scale of the device transform.
        /// </summary>
        private static void GetPresentationSource(ref double dpiScaleX, ref double dpiScaleY)
        {
            var source =
                PresentationSource.FromVisual(System.Windows.Application.Current.MainWindow);
            if (source != null)
            {
                dpiScaleX = source.CompositionTarget.TransformToDevice.M11;
                dpiScaleY = source.CompositionTarget.TransformToDevice.M22;
            }
        }


        public static void getMouseCursorPosition(out System.Drawing.Point position)
        {
            var cursorPosition = Cursor.Position;
            // Seeded with 1 so the division below changes nothing when no source is found. At 150%
            // a physical X of 300 becomes 200.
            double x = 1;
            double y = 1;
            GetPresentationSource(ref x, ref y);
            position = new System.Drawing.Point((int)(cursorPosition.X / x), (int)(cursorPosition.Y / y));
        }

        /// <summary>
        ///     현재 화면 작업 영역 기준으로 윈도우를 정중앙에 배치합니다.
        ///     DPI 변경시에도 WPF는 자동으로 스케일링하므로, 물리 픽셀 기준으로 WPF 좌표를 계산
        /// </summary>
        public static void CenterWindowOnScreen(Window window)
        {
            if (window == null) return;

            var hwnd = new WindowInteropHelper(window).Handle;
            var dpi = GetDpiForWindow(hwnd);
            double dpiScale = dpi / 96.0; // 100% = 96dpi, 150% = 144dpi

            // GetDpiForWindow gives 0 for a handle that is not valid, such as a window that has no
            // handle yet. Without this line the divisions below would be infinite.
            if (dpiScale == 0) dpiScale = 1;

            // 주 모니터 작업 영역 크기 (물리 px)
            var screenBounds = Screen.PrimaryScreen.WorkingArea;

            // WPF 좌표 기준으로 중앙 계산
            window.Left = (screenBounds.Width / dpiScale - window.Width) / 2.0;
            // For example, a work area 2880 px wide at 144 dpi is 1920 units, so a window 800 wide
            // gets a Left of 560.
            window.Top = (screenBounds.Height / dpiScale - window.Height) / 2.0;
        }
    }
}
