/*
 * Builds a small HTML page from the device details held in SharedCommon and shows it in a browser
 * control inside a host window. Open writes one table row per detail in a fixed order and renders
 * the finished text. The close button only collapses the control. Pressing the header raises
 * DragMove so that the host can move its window.
 */
using System;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MitaLia
{
    /// <summary>
    /// Shows the data this program keeps about the device and sends with its reports.
    /// </summary>
    public partial class HTMLViewer : UserControl
    {
        /// <summary>
        /// Raised when the header is pressed with the left button, so the window can be dragged.
        /// </summary>
        public event EventHandler DragMove;

        public HTMLViewer()
        {
            InitializeComponent();
            if (SharedCommon.IsBidirectionalLanguage)
            {
                FlowDirection = FlowDirection.RightToLeft;
            }
        }

        public void Open()
        {
            StringBuilder html = new StringBuilder("<html><head><meta charset=\"utf-8\"></head><body><table>");
            AddRow(html, "Serial number", SharedCommon.SerialNumberToScan);
            AddRow(html, "Product number", SharedCommon.ProductNumber);
            AddRow(html, "System ID", SharedCommon.SysID);
            AddRow(html, "Windows version", SharedCommon.WindowNTVersion);
            AddRow(html, "Locale", SharedCommon.Locale);
            AddRow(html, "Update option", SharedCommon.InstallLevel);
            // NavigateToString renders from memory, so each Open rebuilds the page from the values
            // as they are now.
            wbData.NavigateToString(html.Append("</table></body></html>").ToString());
        }

        private static void AddRow(StringBuilder html, string name, string value)
        {
            // Only the value is HTML-encoded, so a value holding < or & shows as text. The names
            // are fixed text.
            html.Append("<tr><th align=\"left\">").Append(name).Append("</th><td>").Append(WebUtility.HtmlEncode(value)).Append("</td></tr>");
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove?.Invoke(this, EventArgs.Empty);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Visibility = Visibility.Collapsed;
        }
    }
}
