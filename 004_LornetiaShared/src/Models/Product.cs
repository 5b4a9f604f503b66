/*
 * Data shapes for goods and their categories, with no logic of their own.
 */
namespace Lornetia.Shared.Models
{
    public class Product
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        public string ShortCode { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public bool ManageStock { get; set; }
        public int Stock { get; set; }
        public bool AllowGift { get; set; }
        /// <summary>1 on sale, 0 off sale.</summary>
        public int Status { get; set; }
    }

    public class ProductCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// AllowSale is set per category, apart from each product's Status; the tests change it
        /// through ProductCategoryService.Update.
        /// </summary>
        public bool AllowSale { get; set; }
    }
}
