using System.ComponentModel;

namespace SyvoTra.ViewModel
{
    /// <summary>
    /// Change notification the memories view models share.
    /// </summary>
    public abstract class memoryPageViewModelBase : INotifyPropertyChanged
    {
        #region events
        public event PropertyChangedEventHandler PropertyChanged;
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion events
    }
}
