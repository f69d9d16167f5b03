namespace Evnomex.Install;

/// <summary>Removes the launcher's own download cache files; a link is removed as a link, its target left alone.</summary>
public static class CacheOwnership
{
    /// <summary>Deletes the files directly in directory whose names match.</summary>
    public static void Prune(string directory, Func<string, bool> match)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var path in Directory.EnumerateFiles(directory).Where(path => match(Path.GetFileName(path)))) File.Delete(path);
    }

    /// <summary>Deletes a completed download once its archive is no longer held open.</summary>
    public static void DeleteCompleted(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
