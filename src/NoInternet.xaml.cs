using System.Windows;
using System.Windows.Controls;

namespace MitaLia
{
    /// <summary>
    /// Tells that updates can't be checked while the computer is offline.
    /// </summary>
    public partial class NoInternet : UserControl
    {
        public NoInternet()
        {
            InitializeComponent();
            if (SharedCommon.IsBidirectionalLanguage)
            {
                FlowDirection = FlowDirection.RightToLeft;
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).ccAlertOverlay.Content = null;
        }
    }
}
