/*
 * Adds an ItemCategory reference and a DefaultEmptyPicker flag to a picker control.
 */
using AlveNex.Models;
using Xamarin.Forms;

namespace AlveNex.Views
{
    public class ExtendedPicker : Picker
    {
        public ItemCategory OriginalItemCategory { get; set; }
        public bool DefaultEmptyPicker { get; set; }
    }
}
