/*
 * Places a WPF window on a Windows Forms screen's working area and maximizes it there. The area's
 * pixels are mapped to WPF units through the window's device transform, or taken as they are when
 * the window has no presentation source yet. The window is set to Normal, given those bounds and
 * then maximized on that screen. A null screen leaves it unchanged.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;

namespace Plugin.Ixtano.App.Helpers
{
    public static class WindowHelper
    {
        /// <summary>
        /// Ставит окно на рабочую область экрана и разворачивает его там.
        /// </summary>
        public static void MaximizeOnScreen(Window window, Screen screen)
        {
            if (screen == null)
            {
                return;
            }

            // Пиксели экрана в единицы WPF
            var fromDevice = PresentationSource.FromVisual(window)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
            var area = screen.WorkingArea;
            var topLeft = fromDevice.Transform(new System.Windows.Point(area.Left, area.Top));
            // The size goes through the matrix as a vector, so scaling applies without offset; at
            // 150%, a 1920×1040 area becomes 1280×693.33.
            var size = fromDevice.Transform(new Vector(area.Width, area.Height));

            window.WindowState = WindowState.Normal;
            window.Left = topLeft.X;
            window.Top = topLeft.Y;
            window.Width = size.X;
            window.Height = size.Y;
            window.WindowState = WindowState.Maximized;
        }
    }
}
