using System.Collections.Generic;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// Announces the transfers of one offload to Connect, each in its first state.
    /// </summary>
    public class TransferGroupCreate
    {
        public List<TransferUpdate> Transfers { get; }

        public TransferGroupCreate(List<TransferUpdate> transfers)
        {
            Transfers = transfers;
        }
    }
}
