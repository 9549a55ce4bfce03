/*
 * The window's title and the tray icons: plain placeholders of one solid colour each, green for a
 * running service, red for a stopped one, and grey for any other state.
 */
using System.Drawing;

namespace Sytaro.ConfigurationManager.Properties
{
    internal static class Resources
    {
        private static Icon _statusTrayIconGreen;
        private static Icon _statusTrayIconRed;
        private static Icon _statusTrayIcon;

        internal static string WindowTitle => "Sytaro Configuration Manager";

        internal static Icon StatusTrayIconGreen => _statusTrayIconGreen ?? (_statusTrayIconGreen = SolidIcon(Color.Green));

        internal static Icon StatusTrayIconRed => _statusTrayIconRed ?? (_statusTrayIconRed = SolidIcon(Color.Red));

        internal static Icon StatusTrayIcon => _statusTrayIcon ?? (_statusTrayIcon = SolidIcon(Color.Gray));

        private static Icon SolidIcon(Color color)
        {
            using (var bitmap = new Bitmap(16, 16))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(color);
                }

                return Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
