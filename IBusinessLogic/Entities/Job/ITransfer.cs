/*
 * Extends a job with what a transfer to one destination node exposes: its group and index, process
 * list and results, byte counters, write and verification progress and speed, failure data and
 * access to the transfer log. It also raises property-change notifications, so listeners can
 * observe changed values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Process;
using IBusinessLogic.Entities.Progress;
using IBusinessLogic.Entities.Speed;
using Resources.Types;

namespace IBusinessLogic.Entities.Job
{
    public interface ITransfer : IJob, INotifyPropertyChanged
    {
        //Transfer Specific
        ITransferGroup TransferGroup { get; }
        Dictionary<long, string> ProcessList { get; }
        IReadOnlyCollection<IProcessResult> ProcessResults { get; }
        int Index { get; }

        void StartProcessing();

        void Finish(Exception exception = null);

        void AddProcessResult(IProcessResult processResult, bool fatalException = false);

        void IndexDestination(List<IProcess> sourceIndex, bool renameWithoutOriginalFileName);

        IProgress<ByteProgress> WriteProgress { get; }

        IProgress<ByteProgress> VerificationProgress { get; }

        /// <summary>
        /// Redeclares Status with a setter and hides IJob.Status. Code holding an ITransfer can
        /// write it while IJob callers only read it, and one public read-write property satisfies
        /// both.
        /// </summary>
        JobStatus Status { get; set; }

        DateTime? EndTime { get; }

        DestinationNode DestinationNode { get; }

        string FinalDestinationRoot { get; }

        /// <summary>
        /// CopyProgress and ValidationProgress are ints with setters, unlike the read-only long
        /// byte counters that follow.
        /// </summary>
        int CopyProgress { get; set; }
        long TotalBytesToProcess { get; }
        long CurrentBytesTransferred { get; }
        long CurrentBytesPreChecked { get; }
        long CurrentBytesVerified { get; }
        long TotalBytesToSkip { get; }
        int ValidationProgress { get; set; }

        long CurrentWriteSpeed { get; }   
        long CurrentVerificationSpeed { get; } 

        bool TransferLogAvailable { get; }

        void OpenTransferLog();


        //Failure
        TransferJobFailureReason FailureReason { get; }
        string GetErrorDescription();

        TransferProcessState TransferProcessState { get; }



        ISpeed WriteSpeed { get; set; }
        ISpeed VerificationSpeed { get; set; }
        TransferType TransferType { get; set; }

        int ProcessResultsCount { get; }

        /// <summary>
        /// true: continue if a media file (MP4, MOV, ...) is broken
        /// false: stop writing this file and repair
        /// </summary>
        bool ContinueWithBrokenMediaFiles { get; set; }
    }
}
