using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using IBusinessLogic.Entities.Nodes;

namespace IBusinessLogic.Entities.TransferStartFailureInformation
{
    using Node = IBusinessLogic.Entities.Nodes.Node;

    /// <summary>
    /// Holds information when a transfer cannot be started due to invalid source or not writable destination(s)
    /// </summary>
    public class CanNotStartTransferInformation
    {
        /// <summary>
        /// Holds the type of the most recent Add call. The source reasons are not set by any method
        /// here, so they must be assigned to this field directly.
        /// </summary>
        public BlockingType Reason;

        /// <param name="sources">A transfer source</param>
        /// <param name="totalRequiredAmount">The total amount of space still required</param>
        public CanNotStartTransferInformation(List<Node> sources, long totalRequiredAmount)
        {
            // An empty list is accepted. The source messages read Sources[0], though, so a source
            // reason needs at least one source.
            if (sources == null)
                throw new ArgumentNullException("The source list is null");

            this.Sources = sources;
            // Starts empty and grows only through the Add methods.
            InvalidDestinations = new List<InvalidDestination>();
        }

        /// <summary>
        /// Returns an information about destinations that are not writable or too small
        /// </summary>
        public List<InvalidDestination> InvalidDestinations { get; private set; }

        /// <summary>
        /// Returns an information about the sources that are blocking the transfer
        /// </summary>
        public List<Node> Sources { get; private set; }

        /// <summary>
        /// Adds the given destination to the list of invalid destinations
        /// </summary>
        /// <param name="destination">The destination whose destination folder is not available</param>
        public void AddDestinationWithFalseDestinationFolder(Node destination)
        {
            InvalidDestinations.Add(new InvalidDestination(destination, BlockingType.DESTINATION_NOT_AVAILABLE));
            Reason = BlockingType.DESTINATION_NOT_AVAILABLE;
        }

        /// <summary>
        /// Adds the given destination to the list of invalid destinations
        /// </summary>
        /// <param name="destination">The destination that is write protected</param>
        public void AddDestinationWithWriteProtection(Node destination)
        {
            InvalidDestinations.Add(new InvalidDestination(destination, BlockingType.WRITEPROTECTED));
            Reason = BlockingType.WRITEPROTECTED;
        }

        /// <summary>
        /// Creates a message that can be displayed to the user
        /// </summary>
        /// <returns>A string with gives the user more information about the problem</returns>
        public string GetUserMessage()
        {
            StringBuilder messageBuilder = null;
            // A source reason takes priority. Only the first source is reported, and the
            // destination list is not read.
            if (Reason == BlockingType.SOURCE_NOT_AVAILABLE)
            {
                messageBuilder = new StringBuilder(string.Format(Localization.Hedge.InvalidSourceNotAvailable, Sources[0].DisplayLabel));
            }
            else if (Reason == BlockingType.SOURCE_EMPTY)
            {
                messageBuilder = new StringBuilder(string.Format(Localization.Hedge.InvalidSourceEmpty, Sources[0].DisplayLabel));
            }
            else
            {
                // The first message stands alone. Each later one is added as a line break, then
                // the message with its own trailing line break. For example, two destinations A
                // and B give "A\nB\n".
                foreach (var invalidDestination in InvalidDestinations)
                {
                    switch (invalidDestination.BlockReason)
                    {
                        case BlockingType.DESTINATION_NOT_AVAILABLE:
                            // Not-available destinations are named by their first path, so Paths
                            // needs at least one entry. Write-protected destinations use
                            // DisplayLabel.
                            var notAvailableMessage = string.Format(Localization.Hedge.InvalidNodeNotAvailable, invalidDestination.DestinationNode.Paths[0]);
                            if (messageBuilder == null)
                            {
                                messageBuilder = new StringBuilder(notAvailableMessage);
                            }
                            else
                            {
                                messageBuilder.AppendLine();
                                messageBuilder.AppendLine(notAvailableMessage);
                            }
                            break;
                        case BlockingType.WRITEPROTECTED:
                            var writeProtectedMessage = string.Format(Localization.Hedge.InvalidDestinationWriteProtected, invalidDestination.DestinationNode.DisplayLabel);
                            if (messageBuilder == null)
                            {
                                messageBuilder = new StringBuilder(writeProtectedMessage);
                            }
                            else
                            {
                                messageBuilder.AppendLine();
                                messageBuilder.AppendLine(writeProtectedMessage);
                            }
                            break;
                        default:
                            // An unexpected reason is logged and adds nothing to the message.
                            m_Logger.Error($"Unknown reason {invalidDestination.BlockReason}");
                            break;
                    }
                }
            }
            // Needs a source reason or at least one matched destination, since the builder is
            // otherwise still null here.
            return messageBuilder.ToString();
        }

        private static readonly log4net.ILog m_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
