/*
 * Builds the app list each time the page is navigated to. Each package from App.GetSenseApps
 * becomes a tappable row showing its thumbnail and name, and tapping the row launches that
 * package. Thumbnails are copied from shared storage into the local folder before they are
 * decoded. Rows that fail to build are skipped, and a background call to App.GetSenseApps(true)
 * follows. The header and body zoom factors are set once, in the constructor, from the screen
 * scale factor.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.ComponentModel;

namespace SenseSettings
{
    public partial class AppsPage : PhoneApplicationPage
    {
        public AppsPage()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which assigns the ZoomFactorHeader and
            // ZoomFactorBody fields that UpdateZoomFactor reads.
            UpdateZoomFactor();
        }

        /// <summary>
        /// Async void, so the page can render before the awaits finish; on back navigation
        /// LayoutRoot stays collapsed until the end of this method makes it visible.
        /// </summary>
        protected async override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Hide page until, load is completed...
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
                this.LayoutRoot.Visibility = Visibility.Collapsed;

            var senseApps = App.GetSenseApps(false);
            bool needCacheUpdate = false;
            // This runs on every navigation, so clearing first stops rows from being added twice
            // when returning to the page.
            ContentPanel.Children.Clear();
            if (senseApps.Count > 0)
            {
                foreach (var senseApp in senseApps)
                {
                    try
                    {
                        StackPanel container = new StackPanel();
                        container.DataContext = senseApp;
                        container.Margin = new Thickness(12, 0, 12, 12);
                        container.Orientation = Orientation.Horizontal;
                        // The package is read back from the sender's DataContext, so each handler
                        // launches the app of the row that was tapped.
                        container.Tap += (sender, args) =>
                        {
                            ((sender as StackPanel).DataContext as Windows.ApplicationModel.Package).Launch(string.Empty);                            
                        };

                        // Get Logo
                        var token = senseApp.GetThumbnailToken();
                        var fileName = Windows.Phone.Storage.SharedAccess.SharedStorageAccessManager.GetSharedFileName(token);
                        // ReplaceExisting overwrites a thumbnail copied on an earlier visit
                        // instead of failing on the name collision.
                        await Windows.Phone.Storage.SharedAccess.SharedStorageAccessManager.CopySharedFileAsync(Windows.Storage.ApplicationData.Current.LocalFolder, fileName, Windows.Storage.NameCollisionOption.ReplaceExisting, token);
                        var file = await Windows.Storage.ApplicationData.Current.LocalFolder.GetFileAsync(fileName);
                        var sp = new StackPanel();
                        // In the light theme the icon sits on an accent-colored panel; otherwise
                        // no background is set here.
                        if (IsLightThemeUsed())
                        {
                            sp.Background = Resources["PhoneAccentBrush"] as Brush;
                        }
                        container.Children.Add(sp);
                        var image = new Image();
                        using (var fileStream = await file.OpenAsync(Windows.Storage.FileAccessMode.Read))
                        {
                            var bi = new BitmapImage();
                            bi.SetSource(fileStream.AsStream());
                            // Caps the icon at 96 by 96 pixels, and Fill stretches it to whatever
                            // size it gets within that limit.
                            image.MaxWidth = 96;
                            image.MaxHeight = 96;
                            image.Stretch = Stretch.Fill;
                            image.Source = bi;
                        }
                        sp.Children.Add(image);
                        var text = new TextBlock();
                        text.Style = Resources["PhoneTextLargeStyle"] as Style;
                        text.Foreground = Resources["PhoneForegroundBrush"] as Brush;
                        text.Text = senseApp.Id.Name;
                        text.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        container.Children.Add(text);


                        // The row is added last, so an exception in any earlier step leaves no
                        // partial row on the page.
                        ContentPanel.Children.Add(container);
                    }
                    catch (Exception)
                    {
                        // One failed app does not stop the loop; the flag only schedules the
                        // refresh after all apps have been tried.
                        needCacheUpdate = true;
                    }
                }
            }

            // This counts built rows, not returned apps, so if every app failed the find-apps
            // subtitle is shown.
            if (ContentPanel.Children.Count == 0)
            {
                AppsDetailText.Text = SenseSettings.Resources.AppResources.NLMotionDataAppsFindAppsSubtitleText;
            }
            else
            {
                AppsDetailText.Text = SenseSettings.Resources.AppResources.NLMotionDataAppsSubtitleText;
            }

            if (needCacheUpdate)
            {
                // Runs GetSenseApps(true) off the UI thread and discards its result, so the rows
                // on screen are not rebuilt from it.
                var worker = new BackgroundWorker();
                worker.DoWork += (sender, args) =>
                {
                    App.GetSenseApps(true);
                };
                worker.RunWorkerAsync();
            }

            this.LayoutRoot.Visibility = Visibility.Visible;

        }

        private bool IsLightThemeUsed()
        {
            // The theme is read from the PhoneLightThemeVisibility resource, which is Visible
            // under the light theme.
            return Visibility.Visible ==
              (Visibility)Application.Current.Resources["PhoneLightThemeVisibility"];
        }

        private void UpdateZoomFactor()
        {
            double zoomFactorValue =
                ScreenSizeSupport.DisplayInformationEx.Default.AbsoluteScaleFactorBeforeNormalizing;
            // Only factors above 1 are applied. For example, 1.5 sets both ZoomFactor properties
            // to 1.5, while 1.0 leaves them unchanged.
            if (zoomFactorValue > 1)
            {
                if (ZoomFactorHeader != null)
                {
                    ZoomFactorHeader.ZoomFactor = zoomFactorValue;
                }

                if (ZoomFactorBody != null)
                {
                    ZoomFactorBody.ZoomFactor = zoomFactorValue;
                }
            }
        }
    }
}
