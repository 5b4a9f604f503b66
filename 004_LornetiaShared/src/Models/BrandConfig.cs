namespace Lornetia.Shared.Models
{
    /// <summary>The brand shown by the launcher and the program, read from Brand\brand.json.</summary>
    public class BrandConfig
    {
        public string BrandName { get; set; } = "NordaNex";
        public string SystemName { get; set; } = "管理系统";
        public string ShortName { get; set; } = "TJHD";
        /// <summary>"#RRGGBB", as WPF's ColorConverter reads it.</summary>
        public string PrimaryColor { get; set; } = "#3498DB";
        public string ReceiptFooter { get; set; } = "谢谢惠顾，欢迎再次光临！";
        /// <summary>The start of the goods name sent with a payment.</summary>
        public string PaymentDescription { get; set; } = "NordaNex";
    }
}
