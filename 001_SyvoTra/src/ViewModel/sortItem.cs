/*
 * Represents one entry of the files page's sort menu, tied to a filesPageViewModel whose SortType
 * decides which entry is checked. Checking an entry writes its type into that shared view model.
 * Each entry's check mark is read back from the view model, so onActiveItemChanged must raise
 * IsCurSortType to refresh it.
 */
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using System;
using System.Windows;
using System.ComponentModel;

namespace SyvoTra.ViewModel
{
    public class sortItem : INotifyPropertyChanged
    {
        #region implement Interface INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// A plain stored flag, true by default. Setting it raises no change notice.
        /// </summary>
        public bool isAscending
        {
            get
            {
                return _isAscending;
            }
            set
            {
                _isAscending = value;
            }
        }
        public CommonTypes.SortType Type
        {
            get
            {
                return _type;
            }
        }

 
        /// <summary>
        /// Shown only when an active server exists and its username is exactly "owner". Otherwise
        /// it is collapsed, including when no server is active.
        /// </summary>
        public Visibility visOwner
        {
            get
            {
                if (SyvoTra.Model.serverInfoManager.instance.ActiveServer == null)
                {
                    return Visibility.Collapsed;
                }
                if (SyvoTra.Model.serverInfoManager.instance.ActiveServer.username != "owner")
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        /// <summary>
        /// The getter ignores _isCurSortType and compares the view model's SortType with this
        /// entry's type. With no view model, it reads false.
        /// </summary>
        public bool IsCurSortType
        {
            get
            {
                if (_vm == null)
                {
                    return false;
                }
                return _vm.SortType == _type;
            }
            set
            {
                // Setting false leaves the view model unchanged; only setting true switches the
                // sort.
                if (value)
                {
                    _vm.SortType = _type;
                }
                _isCurSortType = value;
            }
        }
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        #endregion

        #region Private function
        public sortItem(filesPageViewModel vm, CommonTypes.SortType type, string name)
        {
            _vm = vm;
            _type = type;
            _name = name;
        }
        #endregion
        #region private Data

        private CommonTypes.SortType _type;
        private string _name;
        private filesPageViewModel _vm;
        private bool _isCurSortType;
        private bool _isAscending = true;
        #endregion

        #region Public Data

        /// <summary>
        /// Raises only the notice. The getter then recomputes the checked state from the view
        /// model's current SortType.
        /// </summary>
        public void onActiveItemChanged()
        {
            RaisePropertyChanged("IsCurSortType");
        }
        #endregion
    }
}
