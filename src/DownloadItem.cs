/*
 * Holds one package's display title and download fraction for a progress list. Setting the
 * fraction raises PropertyChanged so bound controls refresh; setting Title raises no notification.
 */
using System.ComponentModel;

namespace MitaLia
{
    /// <summary>
    /// 实现INotifyPropertyChanged。用来更新UI。
    /// </summary>
    public class DownloadItem : INotifyPropertyChanged
    {
        private string _title;
        private double _downloadPercentate;

        /// <summary>
        /// 获取或设置某个依旧文件的名称，UI控件使用。
        /// </summary>
        public string Title
        {
            get
            {
                return this._title;
            }
            set
            {
                this._title = value;
            }
        }

        /// <summary>
        /// 获取或文件下载百分比，UI控件使用。
        /// </summary>
        public double DownloadPercentage
        {
            get
            {
                return this._downloadPercentate;
            }
            set
            {
                // Zero is stored as 0.0001, so both a freshly queued item and a failed download
                // hold a tiny nonzero value; any other value, such as 1 after a finished download,
                // is kept as given.
                double percent = value == 0 ? 0.0001 : value;
                this._downloadPercentate = percent;
                this.OnPropertyChanged("DownloadPercentage");
            }
        }

        /// <summary>
        /// 通知属性值的改变。
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 通知属性值的改变。
        /// </summary>
        /// <param name="propertyName">被改变的属性名。</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null to invoke.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
    }
}
