using System.ComponentModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// Progress of the copy from the USB drive into the box, in percent, as the page polls it.
    /// </summary>
    public class usbTransPage2aViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private int taskProgress = 0;
        public int TaskProgress
        {
            get { return taskProgress; }
            set { taskProgress = value; this.RaisePropertyChanged("TaskProgress"); }
        }

        /// <summary>
        /// Called from the page's timer thread; the binding carries the change to the UI thread.
        /// </summary>
        public void update_ui_progress(int progress)
        {
            TaskProgress = progress;
        }
    }
}
