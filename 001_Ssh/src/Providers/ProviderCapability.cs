namespace Providers
{
    /// <summary>
    /// What a provider may be asked whether it supports (CloudProvider.Supports).
    /// </summary>
    public enum ProviderCapability
    {
        Read,
        Write,
        Delete,
        NoPartialDownload,
        ViewPublicLink,
        Share,
        DownloadChunk,
        Append,
        UploadChunk,
        UploadLink,
        Move,
        AdavanceDownload
    }
}
