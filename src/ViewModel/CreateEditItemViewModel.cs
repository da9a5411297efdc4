/*
 * Holds the item editing page's state. Only IsLoading raises a change notification, and it does so
 * on every set, even when the value is unchanged. The item and the reseller category tree and list
 * are plain properties.
 */
using AlveNex.Models;
using AlveNex.Views;
using System.Collections.Generic;

namespace AlveNex.ViewModel
{
    public class CreateEditItemViewModel : BaseViewModel
    {
        private bool _isLoading;

        public Item SelectedItem { get; set; }

        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }
        public ItemCategory ResellerItemCategoryTree { get; set; }
        public List<ItemCategory> ResellerItemCategories { get; set; }
    }
}
