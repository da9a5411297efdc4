/*
 * Stock counting record; GetItemCountings fills every field, while CreateItemCounting posts its
 * own body with LocationId, Barcode, Quantity and UserId.
 */
using System;

namespace AlveNex.Models
{
    public class ItemCounting
    {
        public int Id { get; set; }
        public int? LocationId { get; set; }
        public string Barcode { get; set; }
        public decimal Quantity { get; set; }
        public int UserId { get; set; }

        public string ItemName { get; set; }
        public string Sku { get; set; }
        public string EAN { get; set; }
        public DateTime? Date { get; set; }
        public string LocationDisplayText { get; set; }
        public string UserDisplayText { get; set; }
    }
}
