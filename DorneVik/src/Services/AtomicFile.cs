/*
 * Replaces a file's content by writing a uniquely named sibling, forcing it to disk and moving it
 * over the target. The finally block removes the sibling whenever the move did not happen.
 */
namespace DorneVik.Services;

/// <summary>
/// Writes a file so that a crash or a power cut can never happen in the middle
/// of it: the content goes to a sibling file, is flushed to disk, and only then
/// replaces the original in one operation.
///
/// The destination never exists in a half-written state. If the process dies
/// before the move, the previous file is untouched; if it dies after, the new
/// one is complete.
/// </summary>
internal static class AtomicFile
{
    public static void WriteAllText(string path, string content)
    {
        string? directory = Path.GetDirectoryName(path);
        // A bare file name has an empty directory part and is rejected here.
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("A file directory is required.", nameof(path));
        Directory.CreateDirectory(directory);
        // A random suffix keeps concurrent writers of the same path from sharing a temporary file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails instead of reusing a leftover file, and WriteThrough with
            // Flush(true) push the bytes to disk before the move.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
            {
                writer.Write(content);
                writer.Flush();
                stream.Flush(true);
            }
            // Overwrite swaps the finished file in whether or not the target already exists.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this delete only
            // acts after a failure.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { } // nothing of value to clean up
            catch (UnauthorizedAccessException) { } // nothing of value to clean up
        }
    }
}
