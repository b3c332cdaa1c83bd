using System.Globalization;

namespace Peldedex.Waker;

// waker.log in the given folder: the lifecycle, a line when the Portal
// answers again, and each wake — not a line per poll. Past 256 KB the
// file is rolled over to waker.log.old.
public sealed class WakerLog
{
    private const long MaxBytes = 256 * 1024;
    private readonly Lock gate = new();
    private string folder;

    public WakerLog(string folder) => this.folder = folder;

    private string FilePath => Path.Combine(folder, "waker.log");

    public void Write(string line)
    {
        // Writes from the poll loop and the UI are serialized within this process.
        using var _ = gate.EnterScope();
        try
        {
            Directory.CreateDirectory(folder);
            var file = new FileInfo(FilePath);
            // The size is checked before appending, so the file can pass 256 KB by one line. The
            // old file is overwritten, so at most two files exist.
            if (file.Exists && file.Length > MaxBytes)
            {
                File.Move(FilePath, FilePath + ".old", true);
            }
            File.AppendAllText(FilePath,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + line + Environment.NewLine);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}
