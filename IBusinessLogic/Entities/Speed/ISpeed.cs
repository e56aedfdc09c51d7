/*
 * Tracks speed from ByteProgress data points: current and average speed, expected remaining time,
 * and the remaining time for any given average speed.
 */
using System;
using System.Collections.Generic;
using IBusinessLogic.Entities.Progress;

namespace IBusinessLogic.Entities.Speed
{
    public interface ISpeed
    {
        long Currentspeed { get; }
        long AverageSpeed { get; }

        TimeSpan ExpectedTimeRemaining { get; }

        List<ByteProgress> DataPoints { get; }

        void UpdateSpeed(ByteProgress byteProgress);
        TimeSpan ExpectedTimeRemainingBasedOnAverageSpeed(long averageSpeed);
    }
}
