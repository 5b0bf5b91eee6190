using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.Dialog;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.IPCamMgr;
using SyvoTra.Properties;
using CommonClass;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Headers;

namespace SyvoTra.ViewModel.IPCamPage
{
    /// <summary>
    /// Holds the camera sign-in email and password. Both start as "", not null. addCamera adds the
    /// camera chosen on the add page (IPCamManager.activeUnbindedCam) with them.
    /// </summary>
    public class IPCamAuthPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        string _strEmail = "";
        string _strPassword = "";
        Dialog dialog;

        public delegate void addCameraDoneEvent();
        public event addCameraDoneEvent addCameraDoneHandler;

        public IPCamAuthPageViewModel()
        {
            dialog = new Dialog();
        }

        public string strEmail
        {
            get
            {
                return _strEmail;
            }
            set
            {
                _strEmail = value;
                RaisePropertyChanged("strEmail");
            }
        }

        public string strPassword
        {
            get
            {
                return _strPassword;
            }
            set
            {
                // Unlike strEmail, setting the password raises no PropertyChanged, so bound
                // controls do not see changes made from code.
                _strPassword = value;
            }
        }

        /// <summary>
        /// The box signs in to the camera and starts recording it; on success addCameraDoneHandler
        /// is raised (from the reply's thread), else the box's reason is shown.
        /// </summary>
        public void addCamera()
        {
            IPCamDeviceItem cam = IPCamManager.Instance.activeUnbindedCam;
            FCInfo info = serverInfoManager.instance.ActiveServer.shallowCopy();

            mainWindowHelper.instance.showBusyIndicator();
            ZendafenAPI.addCam(info, cam.UID, strEmail, strPassword, cam.XAddr, (JObject jObj, HttpResponseHeaders fcheaders, WebHeaderCollection wcHeaders) =>
            {
                mainWindowHelper.instance.hideBusyIndicator();

                if (jObj.GetValue<int>("rtn", -1) != 0)
                {
                    dialog.Msg(Resources.com_error, jObj.GetValue<string>("status", Resources.login_connectionerror), false);
                    return;
                }

                addCameraDoneHandler?.Invoke();
            });
        }

    }
}
