using System;
using IBusinessLogic.Entities.Nodes;

namespace IBusinessLogic.Entities.TransferStartFailureInformation
{
    using Node = IBusinessLogic.Entities.Nodes.Node;

    /// <summary>
    /// Holds information about a invalid destination
    /// </summary>
    public class InvalidDestination
    {
        /// <param name="destinationNode">A destination</param>
        /// <param name="reason">Why the destination is invalid</param>
        public InvalidDestination(Node destinationNode, BlockingType reason)
        {
            // A null destination is rejected here, so message building can read DestinationNode
            // without checks.
            this.DestinationNode = destinationNode ?? throw new ArgumentNullException("destination drive is null");
            BlockReason = reason;
        }

        /// <summary>
        /// Fixed at construction. A destination with two problems needs two entries.
        /// </summary>
        public BlockingType BlockReason { get; private set; }

        /// <summary>
        /// Returns the invalid destination
        /// </summary>
        public Node DestinationNode { get; private set; }
    }
}
