namespace WelbeTec.Service.Provisioner;

/// <summary>
/// Replaces a file in one step: the content goes to a uniquely named temporary file beside the
/// target, is flushed to disk and secured, and only then moved over the target. A reader sees the
/// old file or the new one, never a part.
/// </summary>
internal static class ProvisioningAtomicFile
{
    internal static void WriteAllText(string path, string text, System.Text.Encoding encoding, Action<string> secureTemporary) =>
        WriteAllBytes(path, encoding.GetBytes(text), secureTemporary);

    internal static void WriteAllBytes(string path, byte[] bytes, Action<string> secureTemporary) =>
        Replace(path, secureTemporary, stream => stream.Write(bytes));

    internal static void Copy(string source, string destination, Action<string> secureTemporary)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        Replace(destination, secureTemporary, input.CopyTo);
    }

    private static void Replace(string path, Action<string> secureTemporary, Action<Stream> write)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // A link in place of the folder or the target would send the content elsewhere.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 ||
            File.Exists(path) && (File.GetAttributes(path) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0)
        {
            throw new IOException("The atomic write target is not an ordinary file.");
        }
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                write(stream);
                stream.Flush(flushToDisk: true);
            }
            // The temporary file is secured before the move, so the target never holds the
            // content without its protections.
            secureTemporary(temporary);
            File.Move(temporary, path, overwrite: true);
            temporary = null;
        }
        finally
        {
            if (temporary is not null && File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
