using System;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// The Connect service's calls. The bool results tell whether the service accepted the call.
    /// </summary>
    public interface IConnectResources
    {
        Task<ClientResponse> CreateClient(ClientCreate client);

        Task<bool> UpdateClient(ClientUpdate client, string clientId);

        Task<bool> DeleteSubscribers();

        Task<bool> DeletePincodes();

        Task<Pincode> GeneratePincode();

        Task<bool> CreateTransferGroup(TransferGroupCreate transferGroup);

        Task<bool> UpdateTransfer(TransferUpdate transfer);

        Task<bool> DestroyClient(string clientId);
    }
}
