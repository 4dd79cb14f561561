namespace PhoneLink.Core;

/// <summary>Log lines to stderr and, when FilePath is set, to a file; the last lines are kept for the support report.</summary>
public static class PhoneLinkLog
{
    private const int Keep = 200;
    private static readonly Queue<string> Ring = new();
    private static readonly object Gate = new();

    public static string? FilePath { get; set; }

    public static void Debug(string message) => Write("DEBUG", message);
    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception e) => Write("ERROR", $"{message}: {e}");

    public static IReadOnlyList<string> Recent()
    {
        lock (Gate) return Ring.ToArray();
    }

    private static void Write(string level, string message)
    {
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
        lock (Gate)
        {
            Ring.Enqueue(line);
            while (Ring.Count > Keep) Ring.Dequeue();
            try
            {
                Console.Error.WriteLine(line);
                if (FilePath is { } f) File.AppendAllText(f, line + Environment.NewLine);
            }
            // Logging must never take the link down (full disk, locked file).
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
