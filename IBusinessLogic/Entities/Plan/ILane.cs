/*
 * Each lane lists trees that pair one source node with its destination nodes, and notifies
 * property changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using IBusinessLogic.Entities.Nodes;
using IBusinessLogic.Entities.Storage;

namespace IBusinessLogic.Entities.Plan
{
    public interface ILane : INotifyPropertyChanged
    {
        IReadOnlyList<Tuple<SourceNode, DestinationNode[]>> Trees { get; }
    }
}
