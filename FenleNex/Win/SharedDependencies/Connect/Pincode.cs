namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// A pincode Connect generated, which a subscriber enters to follow this client.
    /// </summary>
    public class Pincode
    {
        public string Code { get; set; }
    }
}
