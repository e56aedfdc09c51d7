using Resources.Types;

namespace IBusinessLogic.Entities.WorkFlow
{
    /// <summary>
    /// WorkFlow workflow properties
    /// </summary>
    public class WorkFlowVerification : IWorkFlow
    {
        /// <summary>
        /// used hash type - preferred hash type for transfer operation
        /// </summary>
        public HashTypeEnum HashType { get; set; }


        /// <summary>
        /// create new workflow
        /// </summary>
        public WorkFlowVerification()
        {
            // No checksum is chosen until the caller sets one.
            HashType = HashTypeEnum.NONE;
        }
    }
}
