/*
 * Keeps the date until which the node may operate, both in memory as ticks and in KeyValueStore.
 * Reload loads it and SetValidUntil replaces both copies. 0 ticks means no date, so ValidUntil is
 * null and IsValid is false.
 */
using System;
using System.Threading;

namespace Alarms
{
    /// <summary>
    /// Datum do kojeg važi pravo rada, sačuvan u KeyValueStore.
    /// </summary>
    static class ValidityWindow
    {
        private static long _vaziDoTicks;

        public static void Reload()
        {
            _vaziDoTicks = KeyValueStore.GetLong(ha.Messages.db(), 0L);
        }

        public static DateTime? ValidUntil => _vaziDoTicks != 0 ? new DateTime(Interlocked.Read(ref _vaziDoTicks)) : null;

        /// <summary>
        /// Compares against uncorrected DateTime.Now, not ClockSync.Sada.
        /// </summary>
        public static bool IsValid => _vaziDoTicks != 0 && Interlocked.Read(ref _vaziDoTicks) > DateTime.Now.Ticks;

        public static void SetValidUntil(DateTime vaziDo)
        {
            Interlocked.Exchange(ref _vaziDoTicks, vaziDo.Ticks);
            KeyValueStore.SetLong(ha.Messages.db(), vaziDo.Ticks);
        }
    }
}
