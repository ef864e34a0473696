using System.Windows;
using System.Windows.Controls;

namespace MitaLia
{
    /// <summary>
    /// Tells that the window can't close while an installation runs.
    /// </summary>
    public partial class AlertBox : UserControl
    {
        public AlertBox()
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
