namespace SenseSettings
{
    public partial class AppsPage : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        internal System.Windows.Controls.Grid LayoutRoot;
        internal ScreenSizeSupport.ZoomBox ZoomFactorHeader;
        internal System.Windows.Controls.TextBlock AppsDetailText;
        internal ScreenSizeSupport.ZoomBox ZoomFactorBody;
        internal System.Windows.Controls.StackPanel ContentPanel;

        private bool _contentLoaded;

        [System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;

            System.Windows.Application.LoadComponent(this, new System.Uri("/SenseSettings;component/AppsPage.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            this.ZoomFactorHeader = ((ScreenSizeSupport.ZoomBox)(this.FindName("ZoomFactorHeader")));
            this.AppsDetailText = ((System.Windows.Controls.TextBlock)(this.FindName("AppsDetailText")));
            this.ZoomFactorBody = ((ScreenSizeSupport.ZoomBox)(this.FindName("ZoomFactorBody")));
            this.ContentPanel = ((System.Windows.Controls.StackPanel)(this.FindName("ContentPanel")));
        }
    }
}
