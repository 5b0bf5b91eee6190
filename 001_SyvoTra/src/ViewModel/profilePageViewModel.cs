using CommonClass;
using Newtonsoft.Json.Linq;
using SyvoTra.Helpers;
using SyvoTra.Model;
using SyvoTra.Module.httpAPI;
using SyvoTra.Module.LoginDevice;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http.Headers;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// Page model of the profile page: the alias, e-mail and picture of the signed-in user on the
    /// active box, and the buttons that hand each change to the page.
    /// </summary>
    public class profilePageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public delegate void navGoBackHandler();
        public event navGoBackHandler navGoBackEventHandler;
        public delegate void navLogoutHandler();
        public event navLogoutHandler navLogoutEventHandler;
        public delegate void navUserAliasNameHandler();
        public event navUserAliasNameHandler navUserAliasNameEventHandler;
        public delegate void navChgEmailHandler();
        public event navChgEmailHandler navChgEmailEventHandler;
        public delegate void navChgpassHandler();
        public event navChgpassHandler navChgpassEventHandler;
        public delegate void navProfileImageHandler();
        public event navProfileImageHandler navProfileImageEventHandler;
        public delegate void navUSBStatusHandler();
        public event navUSBStatusHandler navUSBStatusEventHandler;

        public RelayCommand cmdGoBack { get; set; }
        public RelayCommand cmdLogout { get; set; }
        public RelayCommand cmdUserAliasName { get; set; }
        public RelayCommand cmdChgEmail { get; set; }
        public RelayCommand cmdChgpass { get; set; }
        public RelayCommand cmdProfileImage { get; set; }

        /// <summary>
        /// True while the active box reports a USB job that has not finished; the e-mail change
        /// waits for it.
        /// </summary>
        public bool mStaue = false;

        public profilePageViewModel()
        {
            cmdGoBack = new RelayCommand(o => navGoBackEventHandler?.Invoke());
            cmdLogout = new RelayCommand(Logout);
            cmdUserAliasName = new RelayCommand(o => navUserAliasNameEventHandler?.Invoke());
            cmdChgEmail = new RelayCommand(o => navChgEmailEventHandler?.Invoke());
            cmdChgpass = new RelayCommand(o => navChgpassEventHandler?.Invoke());
            cmdProfileImage = new RelayCommand(o => navProfileImageEventHandler?.Invoke());
        }

        public string txtUserAliasName
        {
            get
            {
                FCInfo info = serverInfoManager.instance.ActiveServer;
                return info == null ? "" : info.userAlias;
            }
        }

        public string txtEmail
        {
            get { return serverInfoManager.instance.login_email; }
        }

        /// <summary>
        /// The cached picture of the active box's user, or the default picture.
        /// </summary>
        public string profileImage
        {
            get
            {
                if (serverInfoManager.instance.ActiveServer != null)
                {
                    string path = imageCacheHelper.instance.getProfileImageCachePath(serverInfoManager.instance.ActiveServer);
                    if (File.Exists(path))
                        return path;
                }
                return imageCacheHelper.instance.getDefaultProfileImagePath();
            }
        }

        public void notifyUserAliasChanged()
        {
            RaisePropertyChanged("txtUserAliasName");
        }

        /// <summary>
        /// Asks the active box for its USB job; the answer sets mStaue and tells the page.
        /// </summary>
        public void GetUSBstatus()
        {
            if (serverInfoManager.instance.ActiveServer == null)
                return;

            ZendafenAPI.getUSBProgress(serverInfoManager.instance.ActiveServer.shallowCopy(), (JObject jObj, HttpResponseHeaders headers, WebHeaderCollection wcHeaders) =>
            {
                string rtn = jObj.GetValue<string>("rtn", "-1");
                string result = jObj.GetValue<string>("result", "");
                string job = jObj.GetValue<string>("job", "");
                mStaue = (rtn == "0" && job != "" && result.IndexOf("finish") < 0);
                navUSBStatusEventHandler?.Invoke();
            });
        }

        /// <summary>
        /// Signs out (the e-mail is kept for the next sign-in), then the page clears the picture
        /// cache and opens the landing page.
        /// </summary>
        private void Logout(object obj)
        {
            LoginDeviceUtil.logout(false);
            navLogoutEventHandler?.Invoke();
        }
    }
}
