using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ExecutionLogic.Job;
using IBusinessLogic.Entities.Job;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Plan;
using IBusinessLogic.Entities.Process;

namespace ExecutionLogic.Plan
{
    /// <summary>
    /// The jobs for a set of sources: one transfer job per source, whose transfers (one per
    /// destination) are the plan's jobs.
    /// </summary>
    public class Plan : IPlan
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public DateTime CreationDate { get; }

        public IReadOnlyList<ILane> Lanes { get; }

        public List<IJob> Jobs { get; }

        public Plan(List<Tuple<SourceNode, DestinationNode[]>> trees)
        {
            CreationDate = DateTime.Now;
            Lanes = new List<ILane> { new Lane(trees) };
            Jobs = trees.SelectMany(tree => new TransferJob(tree.Item1, tree.Item2).Transfers).Cast<IJob>().ToList();
        }

        /// <summary>
        /// The job is added to Jobs here, as the engine only subscribes to it.
        /// </summary>
        public IVerificationJob CreateVerificationJob(ITransfer transferJob)
        {
            var verificationJob = new VerificationJob(transferJob);
            Jobs.Add(verificationJob);
            return verificationJob;
        }

        /// <summary>
        /// Repairs the file the failed verification result names. The job is added to Jobs here,
        /// as the engine only subscribes to it.
        /// </summary>
        public IRepairJob CreateRepairJob(IVerificationJob verificationJob, IProcessResult verificationResult)
        {
            var repairJob = new RepairJob(this, ((VerificationJob)verificationJob).Transfer, verificationResult.Source);
            Jobs.Add(repairJob);
            return repairJob;
        }
    }
}
