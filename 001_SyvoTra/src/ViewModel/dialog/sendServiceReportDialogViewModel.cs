using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Properties;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;

namespace SyvoTra.ViewModel.dialog
{
    /// <summary>
    /// View model for the service report dialog: OK is enabled while the text holds something
    /// other than blanks or the placeholder, and the report goes to the active device, which passes
    /// it on to support.
    /// </summary>
    public class sendServiceReportDialogViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool _enbSend = false;
        public bool enbSend
        {
            get { return _enbSend; }
            set
            {
                _enbSend = value;
                RaisePropertyChanged("enbSend");
            }
        }

        private Dialog dialog = new Dialog();

        /// <summary>
        /// The placeholder the box shows while empty counts as no text.
        /// </summary>
        public void checkFeedbackValidate(string text)
        {
            enbSend = (text != null && text.Trim() != "" && text != Resources.more_sendreport_des);
        }

        /// <summary>
        /// Without an active device there is nowhere to send the report, so nothing is sent.
        /// </summary>
        public void sendFeedback(string text)
        {
            FCInfo info = serverInfoManager.instance.ActiveServer;
            if (info == null)
            {
                return;
            }
            ZendafenAPI.sendDeviceReport(info, text, CBsend);
        }

        private void CBsend(JObject jsonObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders)
        {
            if (jsonObj.GetValue("rtn", -1) != 0)
            {
                dialog.Msg1btn(Resources.com_error, Resources.login_tryagainlater);
                return;
            }
            dialog.Msg1btn(Resources.login_sent, Resources.more_complete);
        }
    }
}
