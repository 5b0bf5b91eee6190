using SyvoTra.Helpers;
using SyvoTra.Module.SyncAgent;
using SyvoTra.View.dialog;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// Page model of the first-run page that chooses the local sync folder. The folder is typed or
    /// picked with the folder browser; Sync creates it when missing, stores it as the sync folder
    /// and asks the page to go on to sign-in.
    /// </summary>
    public class selectLocalSyncFolderPageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public delegate void navSyncHandler();
        public event navSyncHandler navSyncEventHandler;
        public delegate void navBackHandler();
        public event navBackHandler navBackEventHandler;

        public RelayCommand cmdSelectFolder { get; set; }
        public RelayCommand cmdSync { get; set; }
        public RelayCommand cmdNavBack { get; set; }

        public selectLocalSyncFolderPageViewModel()
        {
            cmdSelectFolder = new RelayCommand(SelectSyncFolder);
            cmdSync = new RelayCommand(NavSync);
            cmdNavBack = new RelayCommand(navBack);
        }

        private string _syncpath = "";
        public string strSyncPath
        {
            get { return _syncpath; }
            set
            {
                _syncpath = value;
                RaisePropertyChanged("strSyncPath");
                RaisePropertyChanged("enbSync");
            }
        }

        public bool enbSync
        {
            get { return _syncpath.Trim() != ""; }
        }

        private void SelectSyncFolder(object obj)
        {
            using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = fbd.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(fbd.SelectedPath))
                {
                    strSyncPath = fbd.SelectedPath;
                }
            }
        }

        /// <summary>
        /// A folder that cannot be made shows the read-only message and nothing is stored.
        /// </summary>
        private void NavSync(object obj)
        {
            string path = _syncpath.Trim();
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception)
            {
                messageDialog errd = new messageDialog(Properties.Resources.com_error, Properties.Resources.com_readonly, false);
                errd.Owner = Application.Current.MainWindow;
                errd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                errd.ShowDialog();
                return;
            }
            SyncAgentDB.set_local_syncfolder(path);
            navSyncEventHandler?.Invoke();
        }

        private void navBack(object obj)
        {
            navBackEventHandler?.Invoke();
        }
    }
}
