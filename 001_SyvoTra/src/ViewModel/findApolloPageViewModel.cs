/*
 * Backs a page with two buttons, back and list-devices. Each RelayCommand raises its matching
 * parameterless event (navBackEventHandler or navListDeviceEventHandler) for the hosting window to
 * act on. Nothing is raised when no handler is attached, since each call uses a null-conditional
 * invoke.
 */
using SyvoTra.Helpers;
using SyvoTra.Properties;
using System;
using System.ComponentModel;
using System.Threading;

namespace SyvoTra.ViewModel
{
    public class findApolloPageViewModel : INotifyPropertyChanged
    {

        #region INotifyPropertyChanged Implementation
        public Thread workerThread;
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public delegate void navBackHandler();
        public event navBackHandler navBackEventHandler;
        public delegate void navListDeviceHandler();
        public event navListDeviceHandler navListDeviceEventHandler;
        public RelayCommand cmdNavBack { get; set; }
        public RelayCommand cmdNavlistDevice { get; set; }

        public findApolloPageViewModel()
        {
            cmdNavBack = new RelayCommand(navBack);
            cmdNavlistDevice = new RelayCommand(navListDevice);
        }

        /// <summary>
        /// Ignores the command parameter and only signals the host to show the device list.
        /// </summary>
        private void navListDevice(object obj)
        {
            navListDeviceEventHandler?.Invoke();
        }

        private void navBack(object obj)
        {
            navBackEventHandler?.Invoke();
        }

    }

}
