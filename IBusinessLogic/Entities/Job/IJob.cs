/*
 * Defines the common shape of jobs and of groups of transfers: identity, status, timing, starting,
 * executing, pausing and cancelling, and an execution event raised through
 * JobExecutionEventHandler.
 */
using System;
using System.Collections.Generic;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using Resources.Types;

namespace IBusinessLogic.Entities.Job
{
    public interface IJob
    {
        //All Jobs
        Guid Identifier { get; }
        SourceNode SourceNode { get; }
        JobStatus Status { get; }
        string CurrentFile { get; }
        TimeSpan ElapsedTime { get; }
        TimeSpan ExpectedTimeRemaining { get; }
        DateTime CreationTime { get; }

        bool Start();

        /// <summary>
        /// Takes an untyped state object, matching the WaitCallback delegate shape, so it can be
        /// queued as a thread-pool work item.
        /// </summary>
        void Execute(object stateInfo);

        void Pauze();

        void Cancel(string reason = null);

        event JobExecutionEventHandler ExecutionEvent;
    }

    public delegate void JobExecutionEventHandler(object sender, JobExecutionEventArgs eventArgs);

    public interface ITransferGroup
    {
        event JobExecutionEventHandler ExecutionEvent;

        List<ITransfer> Transfers { get; }
        bool Start();
        void Execute(object stateInfo);
        void Cancel(int index);
        Guid Identifier { get; }
        HashSet<string> GetAscMhlScopesOnSource();
    }
}
