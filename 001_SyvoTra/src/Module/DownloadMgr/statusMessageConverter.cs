/*
 * Turns a boxed DownloaderGUIItem.DownloadStatus into localized status text for WPF bindings. It
 * converts one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

using SyvoTra.Properties;

namespace SyvoTra.Module.DownloadMgr
{
    public sealed class statusMessageConverter : IValueConverter
    {

        #region Implementation of IValueConverter

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string retStatus = "";
            // The value must be a boxed DownloadStatus; null or a boxed value of another type
            // makes the unboxing cast throw.
            switch ((DownloaderGUIItem.DownloadStatus)value)
            {
                case DownloaderGUIItem.DownloadStatus.WAIT_FOR_START:
                    retStatus = Resources.files_waiting;
                    break;
                // WAIT_FOR_PARSE shows the same text as WAIT_FOR_START, so the two states look the
                // same in the UI.
                case DownloaderGUIItem.DownloadStatus.WAIT_FOR_PARSE:
                    retStatus = Resources.files_waiting;
                    break;
                case DownloaderGUIItem.DownloadStatus.DOWNLOADING:
                    retStatus = Resources.com_downloading;
                    break;
                case DownloaderGUIItem.DownloadStatus.FAILED:
                    retStatus = Resources.files_download_fail;
                    break;
                case DownloaderGUIItem.DownloadStatus.CANCEL:
                    retStatus = Resources.files_downloadcancel;
                    break;
                case DownloaderGUIItem.DownloadStatus.FINISHED:
                    retStatus = Resources.more_finish;
                    break;
                // Numeric values outside the named members fall through to an empty string.
                default:
                    retStatus ="";
                    break;
            }

            return retStatus;
        }

        /// <summary>
        /// Text cannot be turned back into a status, so a two-way binding throws here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
