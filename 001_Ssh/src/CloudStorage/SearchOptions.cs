namespace CloudStorage
{
    /// <summary>
    /// Options of a search, passed to the provider's validation hooks.
    /// </summary>
    public class SearchOptions
    {
    }
}
