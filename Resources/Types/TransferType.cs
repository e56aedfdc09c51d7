namespace Resources.Types
{
    /// <summary>
    /// How a transfer copies, as the transfer job chooses it. The other names stand for the same
    /// ways: PRESERVEALL is the direct copy with no separate verification, DIT the checkpoint
    /// copy (existing destination files are warnings), NORMAL and Release the copy to one local
    /// destination after a checkpoint, FastLane the copy to several or cloud destinations after
    /// a checkpoint, written while it is hashed.
    /// </summary>
    public enum TransferType
    {
        DIRECT_TRANSFER,
        CHECKPOINT_TRANSFER,
        SFC_TRANSFER_1,
        SFC_TRANSFER_2,
        PRESERVEALL = DIRECT_TRANSFER,
        DIT = CHECKPOINT_TRANSFER,
        Release = SFC_TRANSFER_1,
        NORMAL = SFC_TRANSFER_1,
        FastLane = SFC_TRANSFER_2
    }
}
