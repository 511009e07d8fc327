namespace Model
{
    /// <summary>
    /// Kind of a remote item (FsItem.GetItemKind).
    /// </summary>
    public enum ItemKind
    {
        File,
        Folder
    }
}
