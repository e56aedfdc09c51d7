namespace Localization
{
    /// <summary>
    /// The program's user-facing texts, in English.
    /// </summary>
    public static class Hedge
    {
        public static string BrokenMediaAlertButtonCancelTransfer => "Cancel transfer";
        public static string BrokenMediaAlertButtonContinueAnyway => "Continue anyway";
        public static string BrokenMediaAlertButtonShowInExplorer => "Show in Explorer";
        public static string BrokenMediaAlertDescriptionManyClips => "{0} clips on {1} are empty (0 bytes).";
        public static string BrokenMediaAlertDescriptionOneClip => "A clip on {0} is empty (0 bytes).";
        public static string BrokenMediaAlertTitle => "Broken media detected";
        public static string ContextCopyToClipboard => "Copy to clipboard";
        public static string ContextPasteFromClipboard => "Paste from clipboard";
        public static string ContextSetAsDestination => "Set as destination";
        public static string ContextSetAsSource => "Set as source";
        public static string InvalidDestinationWriteProtected => "Destination {0} is write-protected.";
        public static string InvalidNodeNotAvailable => "{0} is not available.";
        public static string InvalidSourceEmpty => "Source {0} is empty.";
        public static string InvalidSourceNotAvailable => "Source {0} is not available.";
        public static string ReviewFieldHeaderDate => "Date";
        public static string ReviewFieldHeaderDateTime => "Date and time";
        public static string ReviewFieldHeaderTime => "Time";
        public static string TransferCanceledReasonAllFilesFiltered => "All files were filtered out.";
        public static string TransferCanceledReasonAlreadyTransferred => "All files were already transferred.";
        public static string TransferCanceledReasonHardDeactivation => "The licence was deactivated.";
        public static string TransferCanceledReasonSoftDeactivation => "The licence was deactivated on this computer.";
        public static string TransferCanceledReasonZeroBytesMediaDetected => "Empty (0 bytes) media files were found.";
        public static string WarningPresetDoesNotExistTitle => "Preset not found";
        public static string WarningPresetDoesNotExistdescription => "The preset \"{0}\" does not exist.";
    }
}
