/*
 * Request body that ItemSearch posts, carrying the search text.
 */
namespace AlveNex.Models
{
    public class ItemSearch
    {
        public string Barcode { get; set; }
    }
}
