namespace Velnoro.App.Services;

/// <summary>
/// Command-line handling, kept apart from <see cref="Program"/> so that it can be tested without
/// touching Avalonia or the window manager.
///
/// Anything here that answers (<c>--version</c>, <c>--help</c>) must run before the single-instance
/// lock: otherwise asking for the version of a second build would forward to the running one and
/// print <i>its</i> version instead — which in practice is how you end up believing an upgrade did
/// not take.
/// </summary>
public static class StartupOptions
{
    /// <summary>
    /// Matches also accepts the "=value" form, so "--version=x" counts as known.
    /// </summary>
    private static readonly string[] KnownFlags = { "--profile", "--version", "--help", "-h" };

    /// <summary>
    /// A handled invocation exits with a code; null means the app should carry on and open.
    /// Unknown flags fail rather than being treated as files, because a silent miss is worse than a
    /// refusal.
    /// </summary>
    public static int? Intercept(string[] args, TextWriter @out, TextWriter error)
    {
        // Answering flags are looked for across all arguments before any are rejected: "velnoro
        // --bogus --help" prints help and exits 0. Whichever answering flag comes first wins.
        foreach (var arg in args)
        {
            if (Matches(arg, "--version"))
            {
                @out.WriteLine("velnoro " + AppInfo.Version);
                return 0;
            }

            // Unlike the long flags, "-h" matches only exactly and case-sensitively.
            if (Matches(arg, "--help") || arg == "-h")
            {
                @out.WriteLine(UsageText());
                return 0;
            }
        }

        foreach (var arg in args)
        {
            // Only "--"-prefixed arguments and "-h" are flag-shaped, so "-x" passes through as a
            // file name.
            if (IsFlag(arg) && !KnownFlags.Any(f => Matches(arg, f)))
            {
                error.WriteLine($"velnoro: unknown option '{arg}'");
                error.WriteLine("Try 'velnoro --help'.");
                // Exit code 2 marks a usage error, apart from the 0 of a handled answer.
                return 2;
            }
        }

        return null;
    }

    /// <summary>
    /// Case-insensitive: "--VERSION" and "--Profile=work" both match.
    /// </summary>
    private static bool Matches(string arg, string flag) =>
        arg.Equals(flag, StringComparison.OrdinalIgnoreCase)
        || arg.StartsWith(flag + "=", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A flag, as opposed to a filename. Names starting with "-" are valid Linux filenames, but this
    /// is a command line: flag-shaped means flag-shaped. A file genuinely named "--help" is reached
    /// by path, e.g. <c>./--help</c>.
    /// </summary>
    private static bool IsFlag(string arg) =>
        arg.StartsWith("--", StringComparison.Ordinal) || arg == "-h";

    internal static string UsageText() =>
        $"""
        Velnoro Notes {AppInfo.Version} - a low-friction text editor.
        The session is the save: what you had open comes back, saved or not.

        Usage: velnoro [options] [files...]

          --profile <name>   Run an independent copy with its own settings,
                             session and window title. One instance per profile.
          --version          Print the version and exit.
          -h, --help         Print this help and exit.

        Files named on the command line open on top of the restored session.
        With an instance already running, they are handed to it.
        """;

    /// <summary>The <c>--profile &lt;name&gt;</c> / <c>--profile=&lt;name&gt;</c> value, or null.</summary>
    public static string? ResolveProfile(string[] args)
    {
        // Arguments beat the environment, and the first --profile wins. An empty VELNORO_PROFILE
        // still beats DOOMWRITER_PROFILE, since ?? only skips null.
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg.StartsWith("--profile=", StringComparison.OrdinalIgnoreCase))
            {
                // "--profile=" returns an empty name rather than falling back to the environment.
                return arg["--profile=".Length..];
            }

            // A trailing "--profile" with no value is ignored here.
            if (arg.Equals("--profile", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                return args[i + 1];
            }
        }

        // Without an argument the profile can come from the environment. Both spellings are read:
        // VELNORO_* is canonical; DOOMWRITER_* is still accepted so a launcher that uses the old name
        // keeps working.
        return Environment.GetEnvironmentVariable("VELNORO_PROFILE")
            ?? Environment.GetEnvironmentVariable("DOOMWRITER_PROFILE");
    }

    /// <summary>
    /// File arguments, skipping the value that belongs to <c>--profile</c>.
    /// </summary>
    public static IReadOnlyList<string> ResolveFiles(string[] args)
    {
        var files = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (arg.Equals("--profile", StringComparison.OrdinalIgnoreCase))
            {
                // Skips the value; a trailing "--profile" steps past the end and ends the loop.
                // "--profile=name" is dropped by the "--" test below.
                i++;
                continue;
            }

            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                // Made absolute against this process's working directory, so a path forwarded to
                // the running instance still names the same file.
                files.Add(Path.GetFullPath(arg));
            }
        }

        return files;
    }
}
