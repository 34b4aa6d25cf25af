/*
 * Opens a command in a new terminal window, where the user can see it and run it, without running
 * it. Run picks a shell and a terminal emulator, asks ShellArgv for the shell's argument list,
 * wraps that list with TerminalArgs in the form the chosen terminal expects, and starts the
 * terminal with its output drained. ShellArgv also returns a Prefill value that says how the
 * command reaches the user: pushed onto the zsh prompt, added to shell history by a self-deleting
 * temp script, or only printed. Setting LaunchOverride replaces the whole launch with a hook.
 */
using System.Diagnostics;
using Velnoro.Core.Text;

namespace Velnoro.App.Services;

internal static class TerminalLauncher
{
    /// <summary>
    /// When set, Run passes the trimmed-or-not command straight to this hook and returns its
    /// result, so no shell or terminal is looked up; it is copied to a local first so the null
    /// check and the call see the same delegate.
    /// </summary>
    internal static Func<string, Prefill?>? LaunchOverride;

    /// <summary>
    /// Returns null for a blank command, when no shell or terminal is found, or when anything
    /// throws while starting; otherwise the Prefill mode the shell was given, even if Process.Start
    /// yields no process.
    /// </summary>
    internal static Prefill? Run(string command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        var hook = LaunchOverride;
        if (hook is not null)
        {
            return hook(command);
        }

        var windows = OperatingSystem.IsWindows();
        // An empty SHELL is treated like an unset one by the Length > 0 pattern, so both fall back
        // to /bin/bash.
        var shell = windows
            ? FindWindowsShell()
            : Environment.GetEnvironmentVariable("SHELL") is { Length: > 0 } configured
                ? configured
                : "/bin/bash";
        if (shell is null)
        {
            return null;
        }

        var terminal = FindTerminal();
        if (terminal is null)
        {
            return null;
        }

        try
        {
            // The command is trimmed before it is quoted, so leading or trailing whitespace never
            // lands in history or on the prompt.
            var (shellArgv, prefill) = ShellArgv(command.Trim(), shell, windows);
            var psi = new ProcessStartInfo(terminal)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (var arg in TerminalArgs(terminal, shellArgv, windows))
            {
                psi.ArgumentList.Add(arg);
            }

            var process = Process.Start(psi);
            if (process is not null)
            {
                // The output is read and discarded so the terminal never blocks on a full pipe.
                process.OutputDataReceived += (_, _) => { };
                process.ErrorDataReceived += (_, _) => { };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            return prefill;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Windows example: with terminal "pwsh" (the fallback when wt is missing) and argv
    /// ["pwsh","-NoExit",…], the terminal already is the shell, so "pwsh" is dropped and only
    /// ["-NoExit",…] is passed; with "wt" the result is ["--","pwsh","-NoExit",…]. Elsewhere the
    /// terminal's file name picks the form: argv as is, after "--", or after "-e".
    /// </summary>
    internal static IEnumerable<string> TerminalArgs(
        string terminal, IReadOnlyList<string> shellArgv, bool windows)
    {
        if (windows)
        {
            return SameProgram(terminal, shellArgv[0])
                ? shellArgv.Skip(1)
                : new[] { "--" }.Concat(shellArgv);
        }

        return Path.GetFileName(terminal) switch
        {
            "xdg-terminal-exec" => shellArgv,
            "gnome-terminal" or "ptyxis" => new[] { "--" }.Concat(shellArgv),
            _ => new[] { "-e" }.Concat(shellArgv)
        };
    }

    /// <summary>
    /// Compares names without extension and ignoring case, so "pwsh" and "pwsh.exe" count as the
    /// same program.
    /// </summary>
    private static bool SameProgram(string a, string b) =>
        string.Equals(
            Path.GetFileNameWithoutExtension(a),
            Path.GetFileNameWithoutExtension(b),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each branch pairs an argv with the Prefill it achieves; if a temp script cannot be written,
    /// the branch falls back to a plainer launch with a weaker mode.
    /// </summary>
    internal static (IReadOnlyList<string> Argv, Prefill Prefill) ShellArgv(
        string command, string shell, bool windows)
    {
        if (windows)
        {
            var script = WritePowerShellScript(command);
            return script is null
                ? (new[] { shell, "-NoExit" }, Prefill.Printed)
                : (new[] { shell, "-NoExit", "-ExecutionPolicy", "Bypass", "-File", script },
                    Prefill.History);
        }

        var quoted = CurlCommand.Quote(command);
        if (Path.GetFileName(shell) == "zsh")
        {
            // zsh's print -z pushes the quoted command onto the line editor's buffer stack, so it
            // appears on the first prompt ready to edit.
            return (new[] { shell, "-is", "eval", "print -z -- " + quoted }, Prefill.Buffer);
        }

        if (Path.GetFileName(shell) == "bash")
        {
            var rc = WriteBashRc(command);
            if (rc is not null)
            {
                return (new[] { shell, "--rcfile", rc, "-i" }, Prefill.History);
            }
        }

        // Generic fallback: the command is printed once, then exec replaces this shell with an
        // interactive one, so the window stays open without the command having run.
        return (new[] { shell, "-c", $$"""printf '%s\n' {{quoted}}; exec {{shell}} -i""" }, Prefill.Printed);
    }

    /// <summary>
    /// Single-quoted PowerShell literal with embedded quotes doubled: it's becomes 'it''s'.
    /// </summary>
    internal static string PowerShellQuote(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>
    /// The script deletes itself first, then appends a single-line command to the PSReadLine
    /// history file and to the live session history, and echoes it; each step sits in its own try
    /// so one failing does not stop the others. Null means the file could not be written.
    /// </summary>
    internal static string? WritePowerShellScript(string command)
    {
        try
        {
            var script = Path.Combine(Path.GetTempPath(), $"velnoro-run-{Guid.NewGuid():N}.ps1");
            File.WriteAllText(
                script,
                $$"""
                Remove-Item -LiteralPath {{PowerShellQuote(script)}} -ErrorAction SilentlyContinue
                $c = {{PowerShellQuote(command)}}
                try { Import-Module PSReadLine -ErrorAction SilentlyContinue } catch { }
                try {
                    $h = (Get-PSReadLineOption).HistorySavePath
                    if ($h -and $c -notmatch "\n") {
                        $d = Split-Path -Parent $h
                        if ($d -and -not (Test-Path -LiteralPath $d)) { New-Item -ItemType Directory -Path $d -Force | Out-Null }
                        [IO.File]::AppendAllText($h, $c + [Environment]::NewLine, [Text.UTF8Encoding]::new($false))
                    }
                } catch { }
                try { [Microsoft.PowerShell.PSConsoleReadLine]::AddToHistory($c) } catch { }
                Write-Host $c

                """);
            return script;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Because --rcfile makes bash skip ~/.bashrc, the script sources it itself before history -s
    /// makes the command the newest entry, reachable with the Up arrow.
    /// </summary>
    private static string? WriteBashRc(string command)
    {
        try
        {
            var rc = Path.Combine(Path.GetTempPath(), $"velnoro-run-{Guid.NewGuid():N}.bash");
            var quoted = CurlCommand.Quote(command);
            File.WriteAllText(
                rc,
                $"""
                rm -f {CurlCommand.Quote(rc)}
                [ -f ~/.bashrc ] && . ~/.bashrc
                history -s -- {quoted}
                printf '%s\n' {quoted}

                """);
            return rc;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers pwsh over powershell and returns a command name rather than a path; null when
    /// neither is on PATH.
    /// </summary>
    private static string? FindWindowsShell()
    {
        if (ExistsInPath("pwsh.exe"))
        {
            return "pwsh";
        }

        return ExistsInPath("powershell.exe") ? "powershell" : null;
    }

    private static string? FindTerminal()
    {
        if (OperatingSystem.IsWindows())
        {
            // Without Windows Terminal the shell itself serves as the terminal, which is the case
            // TerminalArgs detects with SameProgram.
            return ExistsInPath("wt.exe") ? "wt" : FindWindowsShell();
        }

        // A non-empty TERMINAL is used as given, without checking PATH; otherwise the first
        // candidate found on PATH, in listed order, wins.
        var configured = Environment.GetEnvironmentVariable("TERMINAL");
        if (configured is { Length: > 0 })
        {
            return configured;
        }

        string[] candidates =
        {
            "xdg-terminal-exec", "x-terminal-emulator", "ghostty", "kitty", "alacritty", "foot",
            "wezterm", "ptyxis", "gnome-terminal", "konsole", "xfce4-terminal", "xterm"
        };
        return candidates.FirstOrDefault(ExistsInPath);
    }

    /// <summary>
    /// Only the exact file name is checked in each non-empty PATH entry, which is why Windows
    /// lookups pass names with ".exe"; an unset PATH finds nothing.
    /// </summary>
    private static bool ExistsInPath(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (path is null)
        {
            return false;
        }

        return path.Split(Path.PathSeparator)
            .Any(dir => dir.Length > 0 && File.Exists(Path.Combine(dir, name)));
    }

    /// <summary>
    /// Printed: the command is only shown; Buffer: it sits on the prompt ready to run; History: it
    /// is the most recent history entry.
    /// </summary>
    internal enum Prefill { Printed, Buffer, History }
}
