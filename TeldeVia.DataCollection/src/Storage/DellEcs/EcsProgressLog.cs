/*
 * Throttles progress messages. Step runs the supplied write action only when Information logging
 * is enabled. It then writes for indices up to FirstLines, for the last index, or once the
 * interval has passed since the previous write.
 */
using System;
using System.Diagnostics;


namespace TeldeVia.DataCollection.Storage.DellEcs
{
    using Microsoft.Extensions.Logging;


    /// <summary>
    /// At most one Information line per <see cref="interval"/>, and always the first ones.
    /// </summary>
    internal sealed class EcsProgressLog
    {
        internal const int FirstLines = 20;


        private readonly Stopwatch _clock;
        private ILogger logger;
        private TimeSpan interval;
        private TimeSpan _last;


        public EcsProgressLog(ILogger logger, TimeSpan interval)
        {
            this.logger = logger;
            this.interval = interval;
            this._clock = Stopwatch.StartNew();
            this._last = TimeSpan.Zero;
        }


        public void Step(int index, int total, Action write)
        {
            if (!this.logger.IsEnabled(LogLevel.Information))
            {
                return;
            }

            TimeSpan now = this._clock.Elapsed;
            // With a 30 second interval, index 50 of 200 arriving 10 seconds after the last write
            // is skipped, but index 200 is still written.
            if (index > FirstLines && index != total && now - this._last < this.interval)
            {
                return;
            }

            this._last = now;
            write();
        }


    }
}
