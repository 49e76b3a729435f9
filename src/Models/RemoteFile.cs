/*
 * Remote path paired with its root, giving a root-relative key and a file name.
 */
using System;

namespace RemarkableSync.Models;

public sealed record RemoteFile(string Path, string RootPath)
{
    /// <summary>
    /// Path from root to file without leading slash
    /// </summary>
    public string Key
    {
        get
        {
            // A path that does not start with the root, by ordinal match, is its own key.
            if (!Path.StartsWith(RootPath, StringComparison.Ordinal))
                return Path;
            var relPath = Path[RootPath.Length..];
            // E.g. root "/docs" and path "/docs/a/b" give "/a/b", then "a/b".
            if (relPath.StartsWith('/'))
                relPath = relPath[1..];
            return relPath;
        }
    }

    public string Name => System.IO.Path.GetFileName(Path);
}
