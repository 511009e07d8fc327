namespace CloudStorage
{
    /// <summary>
    /// A metadata field a provider offers (CloudProvider.GetMetadata).
    /// </summary>
    public class CloudMetadata
    {
    }
}
