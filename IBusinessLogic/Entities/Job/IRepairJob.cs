/*
 * Adds repair data to a job: candidate sources paired with a string, the destination, progress,
 * and a step that chooses a source from connected storage.
 */
using System;
using System.Collections.Generic;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;
using Resources.Types;

namespace IBusinessLogic.Entities.Job
{
    public interface IRepairJob : IJob
    {
        List<Tuple<SourceNode, string>> PossibleSources { get; }
        DestinationNode DestinationNode { get; } 
        int RepairProgress { get; }

        void DetermineSourceToRepairFrom(List<IStorage> connectedStorage);
    }
}
