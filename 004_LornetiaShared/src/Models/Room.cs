using System;

namespace Lornetia.Shared.Models
{
    public class Room
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string RoomNumber { get; set; }
        public int CategoryId { get; set; }
        public string CategoryName { get; set; }
        public decimal PricePerHalfHour { get; set; }
        public decimal Deposit { get; set; }
        /// <summary>0 free, 1 in use, 2 waiting for cleaning, 3 under repair.</summary>
        public int Status { get; set; }

        /// <summary>The open order of a room in use; filled by the services, not a column.</summary>
        public Order ActiveOrder { get; set; }
        /// <summary>How the deposit was paid, e.g. "现金+扫码"; filled by the front desk.</summary>
        public string DepositMethods { get; set; }

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case 1: return "使用中";
                    case 2: return "待清理";
                    case 3: return "维修中";
                    default: return "空闲";
                }
            }
        }

        /// <summary>
        /// Time used so far, without the paused time, as the room fee counts it. Empty unless the
        /// room is in use with an order.
        /// </summary>
        public string DisplayDuration
        {
            get
            {
                if (Status != 1 || ActiveOrder == null) return "";
                var paused = ActiveOrder.PausedSeconds;
                if (ActiveOrder.IsPaused && ActiveOrder.PauseStartTime.HasValue)
                    paused += (int)(DateTime.Now - ActiveOrder.PauseStartTime.Value).TotalSeconds;
                var seconds = Math.Max(0, (DateTime.Now - ActiveOrder.StartTime).TotalSeconds - paused);
                var span = TimeSpan.FromSeconds(seconds);
                return $"{(int)span.TotalHours}小时{span.Minutes}分钟";
            }
        }

        public string DepositDisplay
        {
            get
            {
                return string.IsNullOrEmpty(DepositMethods)
                    ? $"¥{Deposit:F2}"
                    : $"¥{Deposit:F2}（{DepositMethods}）";
            }
        }

        public string StartTimeFull
        {
            get { return ActiveOrder != null ? ActiveOrder.StartTime.ToString("yyyy-MM-dd HH:mm:ss") : "----:--"; }
        }
    }

    public class RoomCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public int SortOrder { get; set; }
    }
}
