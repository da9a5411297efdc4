/*
 * Image entry of an item, as GetItemImages returns it.
 */
namespace AlveNex.Models
{
    public class ItemImage
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Uri { get; set; }
    }
}
