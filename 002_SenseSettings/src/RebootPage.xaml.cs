/*
 * Shows a page that the Back key cannot leave, because its override cancels every back press.
 */
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using Microsoft.Phone.Controls;

namespace SenseSettings
{
    public partial class RebootPage : PhoneApplicationPage
    {
        public RebootPage()
        {
            InitializeComponent();
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            // Setting Cancel keeps the user on this page instead of navigating back.
            e.Cancel = true;
        }
    }
}
