/*
 * Groups lanes and jobs under a creation date, and derives new jobs: a verification job from a
 * transfer, and a repair job from a verification job and one result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Process;

namespace IBusinessLogic.Entities.Plan
{
    public interface IPlan : INotifyPropertyChanged
    {
        DateTime CreationDate { get; }
        IReadOnlyList<ILane> Lanes { get; }
        List<IJob> Jobs { get; }

        IVerificationJob CreateVerificationJob(ITransfer transferJob);
        IRepairJob CreateRepairJob(IVerificationJob verificationJob, IProcessResult verificationResult);
    }
}
