/*
 * Location from GetItemLocations; DisplayText joins number and name, so 3 and Shelf give 3: Shelf.
 */
namespace AlveNex.Models
{
    public class ItemLocation
    {
        public int Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public string DisplayText 
        {
            get
            {
                return Number + ": " + Name;
            } 
        }
    }
}
