/*
 * Stand-in for the unserved Awesome.Iiko.ViewSession library: looks up the monitors through
 * System.Windows.Forms.Screen.
 */
namespace Awesome.Iiko.ViewSession.Helpers
{
    using System;
    using System.Linq;
    using System.Windows.Forms;

    public static class ScreenHelper
    {
        /// <summary>
        /// The first screen that matches, or null.
        /// </summary>
        public static Screen GetScreen(Func<Screen, bool> predicate)
        {
            return Screen.AllScreens.FirstOrDefault(predicate);
        }

        /// <summary>
        /// The screen with the given number, counted from 0 with the primary screen first, or null.
        /// </summary>
        public static Screen GetScreenWithNumber(int number)
        {
            var screens = Screen.AllScreens.OrderBy(item => item.Primary ? 0 : 1).ToArray();
            return number >= 0 && number < screens.Length ? screens[number] : null;
        }
    }
}
