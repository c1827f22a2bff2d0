using System.Security;
using SenseSettings.Resources;

namespace ToastHelper
{
    /// <summary>
    /// Texts and tile XML that the background tasks show; the texts are the app's own, so the
    /// tile and toasts read the same as the app.
    /// </summary>
    internal static class ToastUtils
    {
        public static string GetPlacesEnabledText()
        {
            return AppResources.AppTileStringOn;
        }

        public static string GetPlacesDisabledText()
        {
            return AppResources.AppTileStringOff;
        }

        public static string GetLearnMoreToastText()
        {
            return AppResources.NLMotionDataLearnMoreLinkText;
        }

        public static string GetLocationChangedToastText()
        {
            return AppResources.LocationChangedToastText;
        }

        /// <summary>
        /// A text-only tile template; the text is escaped so that any markup in it stays text.
        /// </summary>
        public static string GetTileXml(string text)
        {
            return "<tile><visual><binding template=\"TileSquareText04\"><text id=\"1\">" +
                SecurityElement.Escape(text) + "</text></binding></visual></tile>";
        }
    }
}
