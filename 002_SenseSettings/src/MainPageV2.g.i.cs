namespace SenseSettings
{
    public partial class MainPageV2 : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        internal System.Windows.Media.Animation.Storyboard ActivityiconStoryboard;
        internal System.Windows.Media.Animation.DoubleAnimation CarAnimationX;
        internal System.Windows.Media.Animation.DoubleAnimation CarAnimationY;
        internal System.Windows.Media.Animation.Storyboard ActivitybarStoryboard;
        internal ScreenSizeSupport.ZoomBox ZoomFactorHeader;
        internal System.Windows.Controls.Grid ContentPanel;
        internal ScreenSizeSupport.ZoomBox ZoomFactorBody;
        internal System.Windows.Controls.StackPanel AppsPanel;
        internal System.Windows.Controls.TextBlock AppsNum;
        internal System.Windows.Controls.StackPanel WalkingIcon;
        internal System.Windows.Shapes.Rectangle WalkingRect;
        internal System.Windows.Controls.StackPanel RunningIcon;
        internal System.Windows.Shapes.Rectangle RunningRect;
        internal System.Windows.Controls.StackPanel BicycleIcon;
        internal System.Windows.Shapes.Rectangle BicycleRect;
        internal System.Windows.Controls.StackPanel CarIcon;
        internal System.Windows.Shapes.Rectangle CarRect;
        internal System.Windows.Controls.Canvas ActivityCanvas;
        internal System.Windows.Controls.StackPanel ActiveTracksPanel;
        internal Microsoft.Phone.Controls.ListPicker ActiveTracksPicker;
        internal System.Windows.Controls.TextBlock ActiveTracksDescription;
        internal Microsoft.Phone.Controls.ToggleSwitch PlacesVisitedSwitch;
        internal System.Windows.Controls.TextBlock LocationText;
        internal System.Windows.Controls.RichTextBox LocationLinkTextBox;
        internal System.Windows.Documents.Run LocationLinkLaunchRun1;
        internal System.Windows.Documents.Hyperlink LocationLinkLaunchLink;
        internal System.Windows.Documents.Run LocationLinkLaunchRun2;
        internal System.Windows.Controls.StackPanel LocationDetailsPanel;

        private bool _contentLoaded;

        [System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;

            System.Windows.Application.LoadComponent(this, new System.Uri("/SenseSettings;component/MainPageV2.xaml", System.UriKind.Relative));
            this.ActivityiconStoryboard = ((System.Windows.Media.Animation.Storyboard)(this.FindName("ActivityiconStoryboard")));
            this.CarAnimationX = ((System.Windows.Media.Animation.DoubleAnimation)(this.FindName("CarAnimationX")));
            this.CarAnimationY = ((System.Windows.Media.Animation.DoubleAnimation)(this.FindName("CarAnimationY")));
            this.ActivitybarStoryboard = ((System.Windows.Media.Animation.Storyboard)(this.FindName("ActivitybarStoryboard")));
            this.ZoomFactorHeader = ((ScreenSizeSupport.ZoomBox)(this.FindName("ZoomFactorHeader")));
            this.ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
            this.ZoomFactorBody = ((ScreenSizeSupport.ZoomBox)(this.FindName("ZoomFactorBody")));
            this.AppsPanel = ((System.Windows.Controls.StackPanel)(this.FindName("AppsPanel")));
            this.AppsNum = ((System.Windows.Controls.TextBlock)(this.FindName("AppsNum")));
            this.WalkingIcon = ((System.Windows.Controls.StackPanel)(this.FindName("WalkingIcon")));
            this.WalkingRect = ((System.Windows.Shapes.Rectangle)(this.FindName("WalkingRect")));
            this.RunningIcon = ((System.Windows.Controls.StackPanel)(this.FindName("RunningIcon")));
            this.RunningRect = ((System.Windows.Shapes.Rectangle)(this.FindName("RunningRect")));
            this.BicycleIcon = ((System.Windows.Controls.StackPanel)(this.FindName("BicycleIcon")));
            this.BicycleRect = ((System.Windows.Shapes.Rectangle)(this.FindName("BicycleRect")));
            this.CarIcon = ((System.Windows.Controls.StackPanel)(this.FindName("CarIcon")));
            this.CarRect = ((System.Windows.Shapes.Rectangle)(this.FindName("CarRect")));
            this.ActivityCanvas = ((System.Windows.Controls.Canvas)(this.FindName("ActivityCanvas")));
            this.ActiveTracksPanel = ((System.Windows.Controls.StackPanel)(this.FindName("ActiveTracksPanel")));
            this.ActiveTracksPicker = ((Microsoft.Phone.Controls.ListPicker)(this.FindName("ActiveTracksPicker")));
            this.ActiveTracksDescription = ((System.Windows.Controls.TextBlock)(this.FindName("ActiveTracksDescription")));
            this.PlacesVisitedSwitch = ((Microsoft.Phone.Controls.ToggleSwitch)(this.FindName("PlacesVisitedSwitch")));
            this.LocationText = ((System.Windows.Controls.TextBlock)(this.FindName("LocationText")));
            this.LocationLinkTextBox = ((System.Windows.Controls.RichTextBox)(this.FindName("LocationLinkTextBox")));
            this.LocationLinkLaunchRun1 = ((System.Windows.Documents.Run)(this.FindName("LocationLinkLaunchRun1")));
            this.LocationLinkLaunchLink = ((System.Windows.Documents.Hyperlink)(this.FindName("LocationLinkLaunchLink")));
            this.LocationLinkLaunchRun2 = ((System.Windows.Documents.Run)(this.FindName("LocationLinkLaunchRun2")));
            this.LocationDetailsPanel = ((System.Windows.Controls.StackPanel)(this.FindName("LocationDetailsPanel")));
        }
    }
}
