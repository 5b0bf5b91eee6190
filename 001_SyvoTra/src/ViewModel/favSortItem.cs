/*
 * Represents one sort option in the favorites page list, pairing a CommonTypes.SortType with a
 * display name. Selection state lives in the owning favoritePageViewModel, not in the item.
 * IsCurSortType reads and writes the owner's SortType, and onActiveItemChanged lets the owner make
 * each item's binding re-read that value.
 */
using SyvoTra.Model;
using SyvoTra.Model.baseModel;
using SyvoTra.Module.httpAPI;
using SyvoTra.Properties;
using CommonClass;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Windows;

namespace SyvoTra.ViewModel
{
    public class favSortItem : INotifyPropertyChanged
    {

        private CommonTypes.SortType _type;
        private string _name;

        private favoritePageViewModel _vm;
        private bool _isCurSortType;

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        public CommonTypes.SortType Type { get { return _type; } }

        /// <summary>
        /// Setting true makes this item's type the owner's SortType; setting false changes nothing
        /// in the owner. The getter compares the owner's SortType with this item's type each time,
        /// and a null owner reads as not current.
        /// </summary>
        public bool IsCurSortType
        {

            set
            {

                if (value == true)
                {
                    this._vm.SortType = this._type;
                }

                this._isCurSortType = value;

            }

            get
            {

                if (this._vm == null)
                {
                    return false;
                }

                return this._vm.SortType == this._type;

            }

        }

        public String Name { set { this._name = value; } get { return this._name; } }

        public favSortItem(favoritePageViewModel vm, CommonTypes.SortType type, String name)
        {
            this._vm = vm;
            this._type = type;
            this._name = name;
        }

        /// <summary>
        /// Raises the change for IsCurSortType, since its setter raises none. Bindings on an item
        /// refresh only when this is called for that item.
        /// </summary>
        public void onActiveItemChanged()
        {
            this.RaisePropertyChanged("IsCurSortType");
        }

    }

}
