using System;
using System.Collections.Generic;
using System.ComponentModel;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Plan;

namespace ExecutionLogic.Plan
{
    /// <summary>
    /// The sources of a plan, each with the destinations it is copied to.
    /// </summary>
    public class Lane : ILane
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public IReadOnlyList<Tuple<SourceNode, DestinationNode[]>> Trees { get; }

        public Lane(List<Tuple<SourceNode, DestinationNode[]>> trees)
        {
            Trees = trees;
        }
    }
}
