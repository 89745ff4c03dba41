using System.Runtime.InteropServices;
using System.Text;

namespace ProtonReplay.App.Services;

/// <summary>
/// Runs a system tool and reads what it printed on standard output.
/// </summary>
/// <remarks>
/// The file actions redirect stdout into the pipe, close the read end in the child, and
/// point stderr at /dev/null. The child gets the parent's environment.
/// </remarks>
internal static class Spawn
{
    /// <summary>Runs the tool and returns everything it printed on standard output.</summary>
    public static string Ask(string program, params string[] arguments) => Ask(program, 5000, arguments);

    /// <summary>
    /// Runs the tool until it closes its output — or the time is spent, in which case it is
    /// killed and whatever it already printed is returned, not a failure.
    /// </summary>
    public static string Ask(string program, int timeoutMs, params string[] arguments)
    {
        var fds = new[] { -1, -1 };
        var actions = IntPtr.Zero;
        var pid = 0;
        try
        {
            // The fds stay -1 on failure, so the finally closes nothing.
            if (pipe(fds) != 0) return "";
            // posix_spawn_file_actions_t is a single pointer on macOS and an 80-byte struct in glibc
            actions = Marshal.AllocHGlobal(OperatingSystem.IsMacOS() ? IntPtr.Size : 80);
            Marshal.WriteIntPtr(actions, IntPtr.Zero);
            if (posix_spawn_file_actions_init(actions) != 0) return "";
            if (posix_spawn_file_actions_adddup2(actions, fds[1], 1) != 0 ||
                posix_spawn_file_actions_addclose(actions, fds[0]) != 0 ||
                posix_spawn_file_actions_addopen(actions, 2, "/dev/null", O_WRONLY, 0) != 0)
                return "";
            // Two extra slots: argv[0] is the program and the last one stays null to end the list.
            var argv = new string[arguments.Length + 2];
            argv[0] = program;
            Array.Copy(arguments, 0, argv, 1, arguments.Length);
            if (posix_spawn(out pid, program, actions, IntPtr.Zero, argv, Environment()) != 0)
            {
                // This is zeroed so the finally does not wait on a child that was never started.
                pid = 0;
                return "";
            }
            // The parent's write end must close, or read never sees end of file and runs until the
            // timeout.
            close(fds[1]);
            fds[1] = -1;
            return Drain(fds[0], pid, timeoutMs);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // Empty is how an unread fact is drawn everywhere else.
            return "";
        }
        finally
        {
            if (actions != IntPtr.Zero)
            {
                posix_spawn_file_actions_destroy(actions);
                Marshal.FreeHGlobal(actions);
            }
            foreach (var fd in fds)
                if (fd >= 0) close(fd);
            // Reached on every path: nobody waits on a posix_spawn child but this.
            if (pid != 0) waitpid(pid, out _, 0);
        }
    }

    private static string Drain(int fd, int pid, int timeoutMs)
    {
        // Bytes are kept until the end, so a character split across two reads is decoded whole.
        var output = new MemoryStream();
        var buffer = new byte[8192];
        var pollfd = new byte[8];
        // One deadline covers the whole run, not each read. The 5000 ms default is five seconds in
        // all.
        var stop = System.Environment.TickCount64 + timeoutMs;
        while (true)
        {
            var remaining = (int)(stop - System.Environment.TickCount64);
            if (remaining <= 0) { kill(pid, SIGKILL); break; }
            // These 8 bytes are struct pollfd: int fd, short events, short revents (cleared).
            BitConverter.TryWriteBytes(pollfd.AsSpan(0, 4), fd);
            BitConverter.TryWriteBytes(pollfd.AsSpan(4, 2), (short)POLLIN);
            BitConverter.TryWriteBytes(pollfd.AsSpan(6, 2), (short)0);
            var ready = poll(pollfd, 1, remaining);
            if (ready < 0) break;
            // On a timeout the child is killed and the finally reaps it. What was read so far is
            // still returned.
            if (ready == 0) { kill(pid, SIGKILL); break; }
            var n = read(fd, buffer, (IntPtr)buffer.Length);
            // A read error (negative) also ends the loop and keeps what was read.
            if (n <= 0) break;                       // the child closed its end: it finished
            output.Write(buffer, 0, (int)n);
        }
        return Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>
    /// The parent's environment as NAME=value pairs, for the child.
    /// </summary>
    private static string[] Environment()
    {
        var values = System.Environment.GetEnvironmentVariables();
        var pairs = new string[values.Count + 1];
        var index = 0;
        foreach (System.Collections.DictionaryEntry pair in values)
            pairs[index++] = $"{pair.Key}={pair.Value}";
        return pairs;   // the last entry stays null: it ends the list
    }

    // macOS headers, so the values are identical arm64 and x86_64.
    private const int POLLIN = 0x0001, SIGKILL = 9, O_WRONLY = 0x0001;

    [DllImport("libc", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    private static extern int posix_spawn(out int pid, string path, IntPtr actions, IntPtr attr,
        string[] argv, string[] envp);

    [DllImport("libc")] private static extern int posix_spawn_file_actions_init(IntPtr actions);
    [DllImport("libc")] private static extern int posix_spawn_file_actions_adddup2(IntPtr actions, int fd, int newfd);
    [DllImport("libc")] private static extern int posix_spawn_file_actions_addclose(IntPtr actions, int fd);
    [DllImport("libc", CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    private static extern int posix_spawn_file_actions_addopen(IntPtr actions, int fd, string path, int flags, int mode);
    [DllImport("libc")] private static extern int posix_spawn_file_actions_destroy(IntPtr actions);

    [DllImport("libc")] private static extern int pipe(int[] fds);
    [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
    [DllImport("libc")] private static extern int close(int fd);

    [DllImport("libc")] private static extern int poll(byte[] fds, uint count, int timeoutMs);

    [DllImport("libc")] private static extern int waitpid(int pid, out int status, int options);
    [DllImport("libc")] private static extern int kill(int pid, int signal);
}
