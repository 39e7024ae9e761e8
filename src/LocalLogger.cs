/*
 * Appends lines to folder/name.log, creating the folder and turning characters invalid in file
 * names into '_', so "/dev/at-once" becomes "_dev_at-once.log".
 */
using System.IO;

// Appends lines to a log file named after `name` inside `folder`.
public class LocalLogger
{
    private readonly string path;
    private readonly object fileLock = new object();

    public LocalLogger(string folder, string name)
    {
        Directory.CreateDirectory(folder);
        foreach (char c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        path = Path.Combine(folder, name + ".log");
    }

    public void PushLine(string line)
    {
        PushLines(new[] { line });
    }

    public void PushLines(string[] lines)
    {
        // Concurrent pushes through one instance take turns here.
        lock (fileLock)
        {
            File.AppendAllLines(path, lines);
        }
    }
}
