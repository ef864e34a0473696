using System.Windows;
using System.Windows.Controls;

namespace MitaLia
{
    /// <summary>
    /// Shown while the main page loads its data.
    /// </summary>
    public partial class Loading : UserControl
    {
        public Loading()
        {
            InitializeComponent();
            if (SharedCommon.IsBidirectionalLanguage)
            {
                FlowDirection = FlowDirection.RightToLeft;
            }
        }
    }
}
