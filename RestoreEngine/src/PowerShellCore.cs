/*
 * Turns a PowerShell template file into finished script text without running it. BuildScript loads
 * the template through LoadTemplateOrThrow, which finds it with FindTemplatePath and requires the
 * disk-index marker. It then substitutes the disk index, then the validated file-system name, and
 * finally rewrites the carriage returns after the prompt markers. Each step returns a new string,
 * so the template is read from disk again on every call, and only the constant marker strings are
 * shared.
 */
using System;
using System.IO;

namespace RestoreEngine;

public static class PowerShellCore
{
    // Carriage return (U+000D) — marker for multiline #GPT_PROMPT blocks.
    private static readonly string CR = "\r";

    // Line feed (U+000A)
    private static readonly string LF = "\n";

    /// <summary>
    /// Paired with OpenLf: NormalizeLineEndings replaces a CR that directly follows the start
    /// marker with an LF, and the close markers are paired the same way.
    /// </summary>
    private static readonly string OpenCr =
        "#GPT_PROMPT_START" + CR;

    private static readonly string OpenLf =
        "#GPT_PROMPT_START" + LF;

    private static readonly string CloseCr =
        "#GPT_PROMPT_END" + CR;

    private static readonly string CloseLf =
        "#GPT_PROMPT_END" + LF;

    public static string LoadTemplateOrThrow()
    {
        string? path = FindTemplatePath();
        if (path == null)
        {
            // The process path and its folder go into the message so a missing-template failure
            // shows where the search started.
            string? exe = Environment.ProcessPath;
            string? dir = string.IsNullOrEmpty(exe)
                ? null
                : Path.GetDirectoryName(exe);
            throw new FileNotFoundException(
                $"Could not find {TemplateFileName} — expected beside the app or in a parent folder.\n"
                + $"Process: {exe ?? "(unknown)"}\nAssembly dir: {dir ?? "(unknown)"}");
        }

        string text = File.ReadAllText(path);
        // Only the exact {{DISK_INDEX}} form passes this check, although ReplaceDiskIndexMarker
        // also accepts longer forms that start with {{DISK_INDEX and end at the next }}; the
        // doubled braces in the message below print as single braces.
        if (!text.Contains("{{DISK_INDEX}}", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Template at {path} does not contain the literal marker {{DISK_INDEX}}.");
        }

        return text;
    }

    /// <summary>
    /// Injects DISK_INDEX and FILESYSTEM into the script template.
    /// Does not execute PowerShell.
    /// </summary>
    public static string BuildScript(int diskIndex, string fileSystem)
    {
        // A missing template or marker throws here, before any substitution takes place.
        string template = LoadTemplateOrThrow();
        string normalized = ReplaceDiskIndexMarker(template, diskIndex);
        normalized = ReplaceFileSystemMarker(normalized, fileSystem);
        normalized = NormalizeLineEndings(normalized);

        // Diagnostics: ensure the injected value is definitely present.
        // If this line is wrong/empty, the generated script will also be wrong.
        int idx = normalized.IndexOf("$SELECTED_FILE_SYSTEM", StringComparison.Ordinal);
        // The snippet length is the 25 characters of $SELECTED_FILE_SYSTEM = " plus 60, so at most
        // 85 characters, capped by what remains of the script after the match.
        string snippet = idx >= 0
            ? normalized.Substring(idx, Math.Min("$SELECTED_FILE_SYSTEM = \"".Length + 60, normalized.Length - idx))
            : "(not found)";
        // This goes to standard error only; the returned string is not affected.
        Console.Error.WriteLine($"[PowerShellCore.BuildScript] idx={diskIndex} fs(raw)='{fileSystem}' | normalized~='{snippet}'");

        return normalized;
    }

    private static string ReplaceDiskIndexMarker(string content, int diskIndex)
    {
        int i;
        // Each pass removes the span from {{DISK_INDEX through the next }} and inserts the number
        // there, so for diskIndex 3, {{DISK_INDEX}} becomes 3. The loop stops once no marker
        // remains or a marker has no closing braces.
        while ((i = content.IndexOf("{{DISK_INDEX", StringComparison.Ordinal)) >= 0)
        {
            int j = content.IndexOf("}}", i, StringComparison.Ordinal);
            if (j < 0)
                break;
            content = content.Remove(i, j + "}}".Length - i);
            content = content.Insert(i, diskIndex.ToString());
        }

        return content;
    }

    private static string ReplaceFileSystemMarker(string content, string fileSystem)
    {
        // The input is trimmed first, so " NTFS " is injected as NTFS, and a null or blank value
        // throws.
        string normalized = (fileSystem ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(normalized))
            throw new ArgumentException("FileSystem value cannot be empty.", nameof(fileSystem));

        foreach (char ch in normalized)
        {
            // char.IsLetterOrDigit follows Unicode categories, so FAT32 passes but FAT-32 throws,
            // and no spaces, quotes or separators reach the script.
            if (!char.IsLetterOrDigit(ch))
                throw new ArgumentException("FileSystem value may only contain letters and digits.", nameof(fileSystem));
        }

        const string marker = "[[FILESYSTEM]]";
        int i;
        // Every occurrence is replaced, and because the inserted name has no brackets, the loop
        // cannot match its own output.
        while ((i = content.IndexOf(marker, StringComparison.Ordinal)) >= 0)
        {
            content = content.Remove(i, marker.Length);
            content = content.Insert(i, normalized);
        }

        return content;
    }

    private static string NormalizeLineEndings(string content) =>
        (content ?? string.Empty).Replace(OpenCr, OpenLf).Replace(CloseCr, CloseLf);

    private static string? FindTemplatePath()
    {
        // Search order is the file beside the executable, then each folder upward from the app
        // base directory, then each folder upward from the working directory, the executable
        // folder and the base directory in turn; the first existing file wins.
        string? processPath = Environment.ProcessPath;
        string? exeDir = string.IsNullOrEmpty(processPath)
            ? null
            : Path.GetDirectoryName(Path.GetFullPath(processPath));
        if (!string.IsNullOrEmpty(exeDir))
        {
            string beside = Path.Combine(exeDir, TemplateFileName);
            if (File.Exists(beside)) return beside;
        }

        string? baseDir = Path.GetDirectoryName(Path.GetFullPath(AppContext.BaseDirectory));
        for (string? d = baseDir; !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
        {
            string candidate = Path.Combine(d, TemplateFileName);
            if (File.Exists(candidate)) return candidate;
        }

        // Fallback: the template may sit in the project folder rather than in the bin/ output.
        // Search up from both the current working directory and the process location.
        string[] startDirs =
        {
            Environment.CurrentDirectory ?? "",
            exeDir ?? "",
            baseDir ?? ""
        };

        foreach (string startDir in startDirs)
        {
            string? dir = string.IsNullOrEmpty(startDir) ? null : Path.GetFullPath(startDir);
            for (; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
            {
                string candidate = Path.Combine(dir, TemplateFileName);
                if (File.Exists(candidate)) return candidate;
            }
        }

        // Returning null lets LoadTemplateOrThrow raise FileNotFoundException with the process
        // details.
        return null;
    }

    private const string TemplateFileName = "PowerShellScript.ps1";
}
