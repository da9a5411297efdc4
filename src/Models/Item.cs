/*
 * Item as created, updated or found through the API; CreateItem fills StockQuantity, and
 * UpdateItem fills ChangeStockQuantity.
 */
namespace AlveNex.Models
{
    public class Item
    {
        public int Id { get; set; }
        public string Sku { get; set; }
        public string EAN { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public decimal? Price { get; set; }
        public int? StockQuantity { get; set; }
        public int? ChangeStockQuantity { get; set; }
    }
}
