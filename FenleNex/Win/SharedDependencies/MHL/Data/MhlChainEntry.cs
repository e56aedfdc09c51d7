namespace FenleNex.Win.SharedDependencies.MHL.Data
{
    /// <summary>
    /// One generation listed in ascmhl_chain.xml: its sequence number, manifest file name and the
    /// C4 id of that manifest.
    /// </summary>
    public class MhlChainEntry
    {
        public MhlChainEntry(int sequenceNumber, string path, string c4)
        {
            SequenceNumber = sequenceNumber;
            Path = path;
            C4 = c4;
        }

        public int SequenceNumber { get; private set; }

        public string Path { get; private set; }

        public string C4 { get; private set; }
    }
}
