/*
 * Cancels held money transactions once they outlive a configured lifetime. SetTimer starts a
 * repeating one-minute timer whose handler scans the shared hold cache, cancels expired holds
 * through the transport client and removes the entries it resolves.
 */
using System;
using System.Timers;

namespace LormeDor.Front.Plugin.IIkoCard5
{
    public class CancelHoldTransactionsTimer
    {
        public static Timer _aTimer;

        public static void SetTimer()
        {
            _aTimer = new Timer(60000); // Check hold transactions every minute
            _aTimer.Elapsed += OnTimedEvent;
            _aTimer.AutoReset = true;
            _aTimer.Enabled = true;
            Resto.Front.Api.PluginContext.Log.Info("Hold transactions cleanup timer set.");
        }

        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            foreach (var kvp in IIkoCard5Plugin.HoldTransactionsCache.KeyValuePair)
            {
                // Each value is the hold time, and an entry has expired once that time plus the
                // lifetime in minutes is at or before now: held at 10:00 with a lifetime of 30, it
                // expires at 10:30.
                if (kvp.Value.AddMinutes(IIkoCard5.Properties.Settings.Default.HoldTransactionsLifetime) <= DateTime.Now)
                {
                    try
                    {
                        // A false result keeps the entry cached, so the next tick retries it.
                        if (IIkoCard5Plugin.TransportApiClient.CancelHoldMoney(kvp.Key)) // If cancelled
                        {
                            IIkoCard5Plugin.HoldTransactionsCache.Delete(kvp.Key); // Delete it from list
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error saying the hold is already bound to an order leaves nothing to
                        // cancel, so the entry is dropped; other failures are logged and stay
                        // cached.
                        if (ex.Message.Contains("parent transaction is already binded to order"))
                            IIkoCard5Plugin.HoldTransactionsCache.Delete(kvp.Key);
                        else
                            Resto.Front.Api.PluginContext.Log.Warn($"Cannot cancel token {kvp.Key}\n {ex}");
                    }
                }
            }
        }
    }
}
