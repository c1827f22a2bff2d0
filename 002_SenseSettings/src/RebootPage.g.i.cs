namespace SenseSettings
{
    public partial class RebootPage : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        private bool _contentLoaded;

        [System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;

            System.Windows.Application.LoadComponent(this, new System.Uri("/SenseSettings;component/RebootPage.xaml", System.UriKind.Relative));
        }
    }
}
