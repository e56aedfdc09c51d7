namespace Resources.Types
{
    /// <summary>
    /// Why a transfer failed; UNSPECIFIED until a reason is found.
    /// </summary>
    public enum TransferJobFailureReason
    {
        UNSPECIFIED,
        FAULTY,
        COPYERROR,
        SOURCEREADERROR,
        SOURCEWRITEERROR,
        DESTINATIONEXISTS,
        DESTINATIONLOCKED,
        DESTINATIONPATHTOOLONG,
        MISSINGATTRIBUTES,
        POSTTRANSFERVALIDATIONFAILED,
        VERIFICATIONFAILED
    }
}
