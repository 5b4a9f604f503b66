/*
 * Tracks orders awaiting payment, keyed by order id, and polls them through
 * PaymentRouter.QueryPayment on a thread-pool timer every 4 seconds. The first Register creates
 * the timer, and it is disposed once the table is empty. Each tick drops orders older than 5
 * minutes, queries a snapshot outside the lock, and for a paid order removes it before running its
 * OnSuccess on the application's dispatcher. The table and timer are touched only under _lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace NordaNex.Services
{
    public class PendingPaymentInfo
    {
        public string OrderId { get; set; }
        public string GoodsName { get; set; }
        public decimal Amount { get; set; }
        public int RoomId { get; set; }
        public string RoomNumber { get; set; }
        public Action<PendingPaymentInfo> OnSuccess { get; set; }
        /// <summary>
        /// The 5-minute expiry is measured from this value, so an unset CreatedAt
        /// (DateTime.MinValue) expires on the first tick.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// 后台支付轮询监控器
    /// 使用静态 Timer 在后台查询中的订单，支持任何页面注册监控
    /// 支付成功后在 UI 线程调用回调，即使不在原始窗口也能处理
    /// </summary>
    public static class PendingPaymentMonitor
    {
        private static readonly Dictionary<string, PendingPaymentInfo> _pending = new Dictionary<string, PendingPaymentInfo>();
        private static readonly object _lock = new object();
        private static Timer _timer;

        public static void Register(PendingPaymentInfo info)
        {
            lock (_lock)
            {
                // A duplicate order id is ignored, so the first registration's callback and
                // CreatedAt are kept.
                if (_pending.ContainsKey(info.OrderId)) return;
                _pending[info.OrderId] = info;
                StartTimer();
            }
        }

        /// <summary>True when this call removed the order, false when it was not pending.</summary>
        public static bool Unregister(string orderId)
        {
            lock (_lock)
            {
                bool removed = _pending.Remove(orderId);
                // The timer stops whenever the table is empty, even if the id was not present.
                if (_pending.Count == 0) StopTimer();
                return removed;
            }
        }

        private static void StartTimer()
        {
            if (_timer != null) return;
            // The first tick comes after 4000 ms and repeats every 4000 ms. Ticks run on pool
            // threads and can overlap when queries are slow.
            _timer = new Timer(OnTick, null, 4000, 4000);
        }

        private static void StopTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private static void OnTick(object state)
        {
            List<PendingPaymentInfo> snapshot = null;
            List<string> expired = null;
            lock (_lock)
            {
                var now = DateTime.Now;
                foreach (var kvp in _pending)
                {
                    // For example, an order created 5 minutes and 1 second ago is dropped without
                    // a final query, and its callback never runs.
                    if ((now - kvp.Value.CreatedAt).TotalMinutes > 5)
                    {
                        if (expired == null) expired = new List<string>();
                        expired.Add(kvp.Key);
                    }
                }
                if (expired != null)
                {
                    foreach (var k in expired) _pending.Remove(k);
                }
                if (_pending.Count > 0)
                    snapshot = new List<PendingPaymentInfo>(_pending.Values);
            }

            if (snapshot == null || snapshot.Count == 0) return;

            foreach (var info in snapshot)
            {
                try
                {
                    // Queries run outside the lock, so Register and Unregister are not blocked
                    // while the gateway answers.
                    var result = PaymentRouter.QueryPayment(info.OrderId);
                    // Pending or failed results leave the order in place for the next tick, until
                    // it expires.
                    if (result.Success)
                    {
                        // The order is unregistered before the callback runs, and only the tick
                        // that removed it runs the callback, so a later or overlapping tick cannot
                        // fire it again. This also stops the timer once nothing is pending.
                        if (!Unregister(info.OrderId)) continue;
                        // 必须在 UI 线程调用回调
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            // Invoke blocks this timer thread until the callback returns. If
                            // Application.Current is null, the order is already removed and the
                            // callback is skipped. Callback exceptions are swallowed, so the
                            // remaining orders in this tick are still queried.
                            try { info.OnSuccess?.Invoke(info); } catch { }
                        });
                    }
                }
                catch { }
            }
        }
    }
}
