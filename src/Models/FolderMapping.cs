namespace RemarkableSync.Models;

/// <summary>
/// One PC folder and the tablet folder it syncs with; stored in settings.json.
/// </summary>
public sealed class FolderMapping
{
    public string LocalFolder { get; set; } = "";
    public string RemoteRoot { get; set; } = "";
}
