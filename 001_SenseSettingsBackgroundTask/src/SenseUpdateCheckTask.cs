/*
 * Runs as a background task that compares the Sense service version reported over RPC with a
 * version kept in local settings, and shows a "learn more" toast once two days have passed after a
 * change was seen. Each run opens the RPC connection, reads the API version, and then follows a
 * two-stage flow. When a saved version differs from the reported one, it records the current time.
 * On a later run, once that time is more than two days old, it deletes both keys and sends the
 * toast. After the checks, the RPC connection is closed and the deferral completed.
 */
using System;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Background;
using Windows.ApplicationModel.Store;
using Windows.Storage;
using SenseInternalPRT;
using ServiceUpdaterComponent;
using ToastHelper;

namespace SenseSettingsBackgroundTask
{
    internal sealed class SenseUpdateCheckTask : IBackgroundTask
    {
        /// <summary>
        /// Local-settings key holding the service version string to compare against; it is removed
        /// when the toast is shown.
        /// </summary>
        const string SENSE_SERVICE_VERSION = "SenseServiceVersion";
        /// <summary>
        /// Local-settings key holding the time a version change was seen, stored as a file-time
        /// tick count written as decimal text.
        /// </summary>
        const string SENSE_SERVICE_UPDATE_DATE = "SenseServiceUpdateDate";

        public void Run(IBackgroundTaskInstance taskInstance)
        {
            BackgroundTaskDeferral deferral = taskInstance.GetDeferral();
            SenseInterface senseService = new SenseInterface();

            // A return of 0 is treated as success here and for GetAPIVersion; any other value
            // skips straight to closing the connection.
            uint error = senseService.InitializeRPC();

            if (error == 0)
            {
                APIVersion version;
                error = senseService.GetAPIVersion(out version);

                if (error == 0)
                {
                    var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                    // With no local settings at all, nothing is read or written on this run.
                    if (localSettings.Values.Count > 0)
                    {
                        // Continue with change flow
                        if (localSettings.Values.ContainsKey(SENSE_SERVICE_UPDATE_DATE))
                        {
                            // SenseServiceUpdateDate already saved, check if long enough has passed
                            string date = localSettings.Values[SENSE_SERVICE_UPDATE_DATE] as string;

                            try
                            {
                                // The date is parsed back from file-time text; a missing or
                                // malformed value throws and is swallowed, leaving both keys
                                // unchanged. Example: a date saved on day 1 at noon triggers the
                                // toast on the first run after day 3 at noon.
                                DateTime savedDate = DateTime.FromFileTime(long.Parse(date));
                                if (savedDate.AddDays(2) < DateTime.Now)
                                {
                                    // Date has passed, cleanup values and show toast
                                    localSettings.Values.Remove(SENSE_SERVICE_UPDATE_DATE);

                                    if (localSettings.Values.ContainsKey(SENSE_SERVICE_VERSION))
                                    {
                                        localSettings.Values.Remove(SENSE_SERVICE_VERSION);
                                    }

                                    ShowLearnMoreToast();
                                }
                            }
                            catch (Exception)
                            {
                                // Leave it
                            }
                        }
                        else
                        {
                            if (localSettings.Values.ContainsKey(SENSE_SERVICE_VERSION))
                            {
                                // SenseServiceVersion already saved, check if different
                                string savedVersion = localSettings.Values[SENSE_SERVICE_VERSION] as string;

                                // Only the date is written here; the saved version stays until the
                                // toast path removes it, so later runs take the date branch
                                // instead of comparing again.
                                if (!savedVersion.Equals(version.ServiceVersion))
                                {
                                    // Is different, save date
                                    localSettings.Values[SENSE_SERVICE_UPDATE_DATE] = DateTime.Now.ToFileTime().ToString();
                                }
                            }
                        }
                    }
                }
            }

            senseService.DeinitializeRPC();

            deferral.Complete();
        }

        internal void ShowLearnMoreToast()
        {
            try
            {
                // We have to send the tutorial link with parameters
                ToastSender.SendToast(CurrentApp.AppId, "/MainPage.xaml?appStart=true&ToastLaunch=1", ToastUtils.GetLearnMoreToastText(), "");
            }
            catch (Exception)
            {
                // Leave it. Nothing we can do.
            }
        }
    }
}
