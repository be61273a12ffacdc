/*
 * Runs a script text in an elevated Windows PowerShell and returns its exit code and captured
 * output. Shell execution is needed for elevation, so output cannot be redirected through the
 * process. Instead, the script, its output and its errors travel through three uniquely named temp
 * files, which a generated wrapper command uses and which this method reads back and deletes after
 * the process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace RestoreEngine;

public static class PowerShellRunner
{
    public static async Task<(int exitCode, string stdOut, string stdErr)> RunElevatedAsync(string scriptText)
    {
        string tempPath = Path.Combine(Path.GetTempPath(), $"ro_final_{Guid.NewGuid():N}.ps1");
        string stdOutPath = Path.Combine(Path.GetTempPath(), $"ro_out_{Guid.NewGuid():N}.log");
        string stdErrPath = Path.Combine(Path.GetTempPath(), $"ro_err_{Guid.NewGuid():N}.log");
        File.WriteAllText(tempPath, scriptText);

        // Keep the elevated host alive after the root script finishes, so background reset jobs can complete safely.
        // IMPORTANT: pass the original script via $tempScriptPath instead of embedding its text.
        // Embedding the full script would trigger PowerShell command-size / DoS protections.
        string escapedPath = tempPath.Replace("'", "''");
        string escapedStdOut = stdOutPath.Replace("'", "''");
        string escapedStdErr = stdErrPath.Replace("'", "''");
        // The wrapper sends every stream of the script to the output file and waits up to 180
        // seconds for jobs whose names end in _ResetJob. It then appends a #GPT_RESULT block
        // holding the disk index from the environment and the jobs' results, and finally removes
        // the script file.
        string wrapper =
            "$tempScriptPath='" + escapedPath + @"';" + "\r\n" +
            "$stdOutPath='" + escapedStdOut + @"';" + "\r\n" +
            "$stdErrPath='" + escapedStdErr + @"';" + "\r\n" +
            "$ErrorActionPreference='Stop';" + "\r\n" +
            "[Console]::InputEncoding=[System.Text.Encoding]::UTF8;" + "\r\n" +
            "[Console]::OutputEncoding=[System.Text.Encoding]::UTF8;" + "\r\n" +
            "& $tempScriptPath *> $stdOutPath;" + "\r\n" +
            "Write-Error 'ENGINE_SCRIPT_VAL: CHECK_DONE' -ErrorAction Continue;" + "\r\n" +
            "Get-Job | Where-Object { $_.Name -match '_ResetJob$' } | Wait-Job -Timeout 180 | Out-Null;" + "\r\n" +
            "$jobErrors=@(Get-Job | Where-Object { $_.Name -match '_ResetJob$' } | Receive-Job -ErrorAction SilentlyContinue -ErrorVariable jobErr);" + "\r\n" +
            "$text = @('#GPT_RESULT', ('#DISK=' + $env:SELECTED_DISK_INDEX)) + $jobErrors + @('#GPT_RESULT_END');" + "\r\n" +
            "$text -join [Environment]::NewLine | Out-File -FilePath $stdOutPath -Encoding utf8 -Append;" + "\r\n" +
            "Remove-Item -LiteralPath $tempScriptPath -Force -ErrorAction SilentlyContinue";

        var args = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Normal -Command \"{wrapper}\"";

        // The runas verb requests elevation, which only works with UseShellExecute set to true.
        var psi = new ProcessStartInfo
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Normal,
            FileName = "powershell.exe",
            Arguments = args,
            Verb = "runas"
        };

        Process proc;
        try
        {
            proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to launch PowerShell.");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // A declined elevation prompt surfaces as Win32Exception, which returns exit code 2
            // with a message in place of stderr.
            File.Delete(tempPath);
            return (2, "", "UAC cancelled or elevation failed (Win32Exception user canceled UAC).");
        }

        await proc.WaitForExitAsync();

        // A log file that was never created reads as an empty string.
        string stdOut = File.Exists(stdOutPath) ? await File.ReadAllTextAsync(stdOutPath) : string.Empty;
        string stdErr = File.Exists(stdErrPath) ? await File.ReadAllTextAsync(stdErrPath) : string.Empty;
        File.Delete(tempPath);
        File.Delete(stdOutPath);
        File.Delete(stdErrPath);

        using (proc)
            return (proc.ExitCode, stdOut, stdErr);
    }
}
