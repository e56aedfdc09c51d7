/*
 * Tracks transfer progress samples to report a current speed over a rolling window of about five
 * seconds, an overall average speed and the expected time remaining. Each UpdateSpeed call appends
 * a sample, moves the window start, then recomputes; any exception is sent to Sentry rather than
 * thrown. The window start index only moves forward, so later scans skip older samples.
 */
#region

using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Speed;
using System;
using System.Collections.Generic;
using System.Linq;
using Sentry;

#endregion

namespace ExecutionLogic.Process
{
    public class Speed : ISpeed
    {
        /// <summary>
        /// Length of the rolling window, in seconds.
        /// </summary>
        private const int SPEEDINTERVAL = 5;
        private long m_TotalBytesToProcess;
        /// <summary>
        /// Index in DataPoints of the sample the current-speed window starts from.
        /// </summary>
        private int m_IndexOfRollingInterval;

        public long Currentspeed { get; private set; }
        public long AverageSpeed { get; private set; }
        public TimeSpan ExpectedTimeRemaining { get; private set; }
        public List<ByteProgress> DataPoints { get; private set; }

        public Speed(long totalBytesToProcess)
        {
            m_TotalBytesToProcess = totalBytesToProcess;
            DataPoints = new List<ByteProgress>();
            m_IndexOfRollingInterval = 0;
            // A negative one-second span stands for no estimate yet, until a positive current
            // speed is known.
            ExpectedTimeRemaining = new TimeSpan(0, 0, -1);
        }

        public void UpdateSpeed(ByteProgress byteProgress)
        {
            try
            {
                DataPoints.Add(byteProgress);
                // The newest sample's elapsed time is the reference for how far back the window
                // reaches.
                DetermineRollingIntervalIndex(SPEEDINTERVAL, byteProgress.ElapsedMilliseconds);
                CalculateSpeed();
            }
            catch (Exception e)
            {
                SentrySdk.CaptureException(e);
            }
        }

        private void CalculateSpeed()
        {
            var indexRollingInterval = m_IndexOfRollingInterval;
            var serieDurationInMilliseconds =
                DataPoints[DataPoints.Count - 1].ElapsedMilliseconds -
                DataPoints[indexRollingInterval].ElapsedMilliseconds;
            var serieByteProcessed =
                DataPoints[DataPoints.Count - 1].BytesProcessed - DataPoints[indexRollingInterval].BytesProcessed;

            // Skips the update when the window has no time span, as on the first sample, so the
            // old speed is kept instead of dividing by zero.
            if (serieDurationInMilliseconds > 0)
            {
                // The multiply runs before the division, so 5,000 bytes over 2,000 ms gives 2,500
                // bytes per second.
                Currentspeed = serieByteProcessed * 1000 / serieDurationInMilliseconds;
            }

            // Elapsed time is cut to whole seconds, so no average is given before one second and
            // 10,000 bytes at 2,500 ms count as 2 s, giving 5,000 B/s.
            if (DataPoints.Last().ElapsedMilliseconds / 1000 > 0)
            {
                AverageSpeed = DataPoints.Last().BytesProcessed / (DataPoints.Last().ElapsedMilliseconds / 1000);
            }

            //Don't update the timeremaing while it's not valid
            if (Currentspeed > 0)
            {
                // Uses integer division: 600,000 bytes left at 2,500 B/s gives 240 seconds.
                ExpectedTimeRemaining =
                    TimeSpan.FromSeconds((m_TotalBytesToProcess - DataPoints.Last().BytesProcessed) / Currentspeed);
            }

            // Sets zero once every byte is done, even if no speed was ever measured.
            if (DataPoints.Last().BytesProcessed == m_TotalBytesToProcess)
            {
                ExpectedTimeRemaining = TimeSpan.FromSeconds(0);
            }
        }

        /// <summary>
        /// Picks the newest sample that is more than the window length older than
        /// totalMilliseconds, scanning from the current start; with samples at 0, 1,000, 3,000 and
        /// 6,500 ms it picks 1,000 ms. The newest sample is never picked.
        /// </summary>
        private void DetermineRollingIntervalIndex(int intervalInSeconds, double totalMilliseconds)
        {
            var indexRollingInterval = m_IndexOfRollingInterval;
            if (DataPoints.Count > 0)
            {
                for (var i = m_IndexOfRollingInterval; i < DataPoints.Count - 1; i++)
                {
                    if (totalMilliseconds - DataPoints[i].ElapsedMilliseconds > intervalInSeconds * 1000)
                    {
                        indexRollingInterval = i;
                    }

                    if (totalMilliseconds - DataPoints[i].ElapsedMilliseconds < intervalInSeconds * 1000)
                    {
                        // Pushing i past the end stops the loop once a sample inside the window is
                        // reached.
                        i = DataPoints.Count + 1;
                    }
                }

                m_IndexOfRollingInterval = indexRollingInterval;
            }
        }

        /// <summary>
        /// Divides the total bytes, not the bytes left, by the given speed in whole seconds, and
        /// returns a zero span when the speed is zero or less.
        /// </summary>
        public TimeSpan ExpectedTimeRemainingBasedOnAverageSpeed(long averageSpeed)
        {
            if (averageSpeed > 0)
            {
                return TimeSpan.FromSeconds(m_TotalBytesToProcess / averageSpeed);
            }

            return new TimeSpan(0);
        }
    }
}
