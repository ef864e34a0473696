/*
 * Result handed to MainWindow; only NoNeed triggers its completed-update validation.
 */
using System.Windows;

namespace MitaLia
{
    public enum DaiyScanResult
    {
        NoNeed, Succeed, Stopped, NoInternet
    }
}
