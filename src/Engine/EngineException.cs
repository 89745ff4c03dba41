/*
 * Converts a status code from the native engine into an exception whose message joins the failed
 * operation's name with a readable description, and keeps the raw code in Code.
 */
namespace ProtonReplay.Engine;

public sealed class EngineException : Exception
{
    public int Code { get; }

    public EngineException(string operation, int code) : base($"{operation}: {Describe(code)}") => Code = code;

    /// <summary>
    /// Codes outside -1 to -12 fall through to "unknown error", and the message still carries the
    /// operation name.
    /// </summary>
    private static string Describe(int code) => code switch
    {
        -1 => "failure",
        -2 => "invalid argument",
        -3 => "no such device",
        -4 => "wrong state",
        -5 => "frame no longer in the buffer",
        -6 => "not supported",
        -7 => "out of memory",
        -8 => "DeckLink driver not installed",
        -9 => "input/output error",
        -10 => "disk full",
        -11 => "file already exists",
        -12 => "file too large for this file system (FAT32 stops at 4 GB)",
        _ => "unknown error",
    };
}
