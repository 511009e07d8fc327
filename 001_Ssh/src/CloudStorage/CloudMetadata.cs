namespace CloudStorage
{
    /// <summary>
    /// A metadata field a provider offers (CloudStorage2.GetMetadata).
    /// </summary>
    public class CloudMetadata
    {
    }
}
