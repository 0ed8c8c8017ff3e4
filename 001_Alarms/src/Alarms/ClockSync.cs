/*
 * Gives corrected time. Calibrate stores the difference between a supplied accurate time and the
 * local clock, and Restore reloads that difference at startup. Sada adds the difference only while
 * Sinhronizuj is true. The offset and the measurement moment are persisted together in
 * KeyValueStore.
 */
using System;
using System.Threading;

namespace Alarms
{
    /// <summary>
    /// Tačno vrijeme: <see cref="ClockSync.Sada"/> je sistemsko vrijeme ispravljeno za izmjereno odstupanje.
    /// </summary>
    static class ClockSync
    {
        /// <summary>Odstupanje od sistemskog sata u tickovima; čita se i piše kroz Interlocked.</summary>
        private static long _odstupanjeTicks;

        /// <summary>Da li se odstupanje primjenjuje.</summary>
        public static volatile bool Sinhronizuj;

        public static TimeSpan Odstupanje => new TimeSpan(Interlocked.Read(ref _odstupanjeTicks));

        public static DateTime Sada => Sinhronizuj ? DateTime.Now + Odstupanje : DateTime.Now;

        public static DateTime? Izmjereno;

        /// <summary>Mjeri razliku sistemskog i tačnog vremena i pamti je.</summary>
        public static void Calibrate(DateTime nadjeno, bool sinhroniziraj)
        {
            Sinhronizuj = sinhroniziraj;
            // Example: an accurate time of 12:00:05 against a local 12:00:00 gives +5 s, which
            // Sada then adds.
            long odstupanje = (nadjeno - DateTime.Now).Ticks;
            Interlocked.Exchange(ref _odstupanjeTicks, odstupanje);
            Izmjereno = DateTime.Now;
            KeyValueStore.SetLong(ha.Messages.da(), odstupanje);
            KeyValueStore.SetLong(ha.Messages.dB(), Izmjereno.Value.Ticks);
        }

        /// <summary>Vraća zadnje sačuvano odstupanje.</summary>
        public static void Restore()
        {
            long izmjereno = KeyValueStore.GetLong(ha.Messages.dB(), 0L);
            // A stored 0 means never calibrated; the offset stays 0 and Sinhronizuj is unchanged.
            if (izmjereno == 0) return;
            Interlocked.Exchange(ref _odstupanjeTicks, KeyValueStore.GetLong(ha.Messages.da(), 0L));
            Izmjereno = new DateTime(izmjereno);
            // Restoring always turns correction on, even if the last Calibrate passed false.
            Sinhronizuj = true;
        }
    }
}
