using System;
using Lumia.Sense;
using Windows.ApplicationModel.Background;

namespace SenseSettingsBackgroundTask
{
    /// <summary>
    /// Background task that keeps a stored copy of the Sense location setting and, when it changes
    /// while places visited is on, shows a toast and refreshes the tile.
    /// </summary>
    internal sealed class LocationSettingsTask : IBackgroundTask
    {
        /// <summary>
        /// async void: the deferral is the only thing that keeps the task alive across the await,
        /// so it must be completed on every path.
        /// </summary>
        public async void Run(IBackgroundTaskInstance taskInstance)
        {
            var deferral = taskInstance.GetDeferral();

            try
            {
                MotionDataSettings motionDataSettings = await SenseHelper.GetSettingsAsync();

                bool locationEnabled = motionDataSettings.LocationEnabled;
                var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;

                // The value of "Location" key has been stored into localsettings when user that turned off the location Sense 
                if (localSettings.Values.ContainsKey("Location"))
                {
                    bool storedLocationEnabled = (bool)localSettings.Values["Location"];

                    // Only a real change of the setting triggers anything; repeated runs with the
                    // same value do nothing.
                    if (storedLocationEnabled != locationEnabled)
                    {
                        // Stored before the toast so that a failure while notifying does not
                        // repeat the same notice on the next run.
                        localSettings.Values["Location"] = locationEnabled;

                        if (motionDataSettings.PlacesVisited)
                        {
                            // Send a toast regarding Location Places
                            HandleSenseApiStateChangedTrigger();

                            string tileUpdate = (locationEnabled ? ToastHelper.ToastUtils.GetPlacesEnabledText() : ToastHelper.ToastUtils.GetPlacesDisabledText());
                            // The tile id is the app id wrapped in braces.
                            ServiceUpdaterComponent.TileUpdater.UpdateTile("{" + Windows.ApplicationModel.Store.CurrentApp.AppId.ToString() + "}", ToastHelper.ToastUtils.GetTileXml(tileUpdate));
                        }
                    }
                }
                else
                {
                    // Creating "Location" key in local settings
                    // Later, we use this value for comparison in above code and decide if we need to send the toast or not
                    localSettings.Values["Location"] = locationEnabled;
                }
            }
            catch (Exception)
            {
                // Leave it. Nothing we can do.
            }
            // Reached after the catch as well, so the deferral is completed even when reading the
            // settings fails.
            deferral.Complete();
        }

        internal void HandleSenseApiStateChangedTrigger()
        {
            try
            {
                ServiceUpdaterComponent.ToastSender.SendToast(
                    Windows.ApplicationModel.Store.CurrentApp.AppId,
                    "/MainPage.xaml?appStart=true&ToastLaunch=1",
                    ToastHelper.ToastUtils.GetLocationChangedToastText(),
                    "");
            }
            catch (Exception)
            {
                // Leave it. Nothing we can do.
            }
        }
    }
}
