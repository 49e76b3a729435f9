/*
 * Local file paths plus a key derived by stripping the extension.
 */
using System.IO;

namespace RemarkableSync.Models;

public sealed record LocalFile(string AbsolutePath, string RelPath, string Ext)
{
    /// <summary>
    /// E.g. RelPath "notes/a.pdf" gives "notes/a".
    /// </summary>
    public string Key => Path.ChangeExtension(RelPath, null) ?? RelPath;
    public string FileName => Path.GetFileName(AbsolutePath);
}
