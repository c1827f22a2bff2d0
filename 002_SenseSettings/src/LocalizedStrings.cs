/*
 * Exposes one shared AppResources instance, created once in a static field, so every
 * LocalizedStrings object returns the same object.
 */
using System.Windows;
using SenseSettings.Resources;
using Microsoft.Phone.Info;

namespace SenseSettings
{
    /// <summary>
    /// Provides access to string resources.
    /// </summary>
    public class LocalizedStrings
    {
        private static Resources.AppResources _localizedResources = new SenseSettings.Resources.AppResources();

        public Resources.AppResources LocalizedResources { get { return _localizedResources; } }
    }
}
