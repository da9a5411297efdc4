/*
 * Category node: the tree endpoint nests levels in Children, and AddItemCategory sends one with
 * only Id set.
 */
using System.Collections.Generic;

namespace AlveNex.Models
{
    public class ItemCategory
    {
        public int Id { get; set; }
        public int GroupId { get; set; }
        public int SupplierId { get; set; }
        public string Name { get; set; }
        public int ParentGroupId { get; set; }
        public int ParentSupplierId { get; set; }
        public List<ItemCategory> Children { get; set; }
        public int SortOrder { get; set; }
    }
}
