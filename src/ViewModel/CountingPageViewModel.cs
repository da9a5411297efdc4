/*
 * Holds the counting page's bindable state. The list of item locations and the selected location
 * raise change notifications through SetProperty when replaced, while SelectedItem is a plain
 * property that notifies nothing.
 */
using AlveNex.Models;
using System.Collections.Generic;

namespace AlveNex.ViewModel
{
    public class CountingPageViewModel : BaseViewModel
    {
        private List<ItemLocation> _itemLocations;
        /// <summary>
        /// Only assigning a different list notifies; adding to the same list does not.
        /// </summary>
        public List<ItemLocation> ItemLocations
        {
            get
            {
                return _itemLocations;
            }
            set
            {
                SetProperty(ref _itemLocations, value);
            }
        }

        private ItemLocation _selectedItemLocation;
        public ItemLocation SelectedItemLocation
        {
            get
            {
                return _selectedItemLocation;
            }
            set
            {
                SetProperty(ref _selectedItemLocation, value);
            }
        }

        public Item SelectedItem { get; set; }
    }
}
