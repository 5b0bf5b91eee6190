/*
 * Formats a byte count as a whole number in B, KB, MB, GB, TB or PB using 1024 steps, through a
 * singleton reached via the static instance.
 */
using System;
using System.Collections.Concurrent;
using System.Windows.Controls;
using System.Drawing.Imaging;
using WPFToolTip = System.Windows.Controls.ToolTip;

namespace SyvoTra.Helpers
{
    class fileHelper
    {
        public static readonly fileHelper instance = new fileHelper();

        private fileHelper()
        {
        }

        #region ----------helper functions

        /// <summary>
        /// Takes the largest unit the value reaches and rounds the quotient with the "0" format:
        /// 1800 bytes gives 1.76, shown as "2KB".
        /// </summary>
        public string formatFriendlySize(Double size_byte)
        {
            double KB = 1024d;
            double MB = KB * 1024d;
            double GB = MB * 1024d;
            double TB = GB * 1024d;
            double PB = TB * 1024d;
            // Returned only for NaN, whose comparisons are all false.
            string result = "0B";

            if (size_byte < KB)
            {
                // Rounding follows the unit choice, so 1023.6 gives "1024B".
                result = (size_byte).ToString("0") + "B";
            }
            else if( size_byte >= KB && size_byte < MB )
            {
                result = (size_byte / KB).ToString("0") + "KB";
            }
            else if (size_byte >= MB && size_byte < GB)
            {
                result = (size_byte / MB).ToString("0") + "MB";
            }
            else if (size_byte >= GB && size_byte < TB)
            {
                result = (size_byte / GB).ToString("0") + "GB";
            }
            else if (size_byte >= TB && size_byte < PB)
            {
                result = (size_byte / TB).ToString("0") + "TB";
            }
            else if (size_byte >= PB)
            {
                result = (size_byte / PB).ToString("0") + "PB";
            }


            return result;
        }

        #endregion -------helper functions
    }
}
