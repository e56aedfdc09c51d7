namespace Resources.Types
{
    /// <summary>
    /// Why a file was not copied, or NoFailure. NoError and CopyCanceled are the names the
    /// checkpoint processors use for NoFailure and CANCELED.
    /// </summary>
    public enum CopyFileFailureReason
    {
        NoFailure,
        ABORTED,
        CANCELED,
        DESTINATIONEXISTS,
        DESTINATIONLOCKED,
        DESTINATIONPATHTOOLONG,
        EXTENDEDATTRIBUTEERROR,
        FILTEREDFILE,
        MISSINGATTRIBUTES,
        PATHTOOLONG,
        POSTTRANSFERVALIDATIONFAILED,
        SOURCEREADERROR,
        SOURCEWRITEERROR,
        SYSTEMFILE,
        TRANSFERVERIFICATIONFAILED,
        AccessingNetworkShareFailed,
        NoError = NoFailure,
        CopyCanceled = CANCELED
    }
}
