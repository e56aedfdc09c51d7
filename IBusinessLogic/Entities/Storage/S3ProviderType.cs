/*
 * Two S3 provider kinds: AWS and GENERIC.
 */
namespace IBusinessLogic.Entities.Storage
{
    public enum S3ProviderType
    {
        AWS,
        GENERIC
    }
}
