namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// Connect's answer to a client create: the client's id and the rate limit the worker keeps to.
    /// </summary>
    public class ClientResponse
    {
        public string Id { get; set; }

        public int rateLimit { get; set; }
    }
}
