/*
 * Checks that BuildScript fills the shipped PowerShell template with a disk index and a
 * file-system name and refuses bad names, and what RunElevatedAsync reports when elevation fails.
 */
using System;
using System.Threading.Tasks;
using RestoreEngine;
using Xunit;

public class RestoreEngineTests
{
    [Fact]
    public void BuildScriptCarriesDiskIndexAndFileSystemIntoTheShippedTemplate()
    {
        // The padded name comes out trimmed, and every template marker is replaced.
        string script = PowerShellCore.BuildScript(2, " NTFS ");
        Assert.Contains("$SELECTED_DISK_INDEX = 2\n", script);
        Assert.Contains("$SELECTED_FILE_SYSTEM = \"NTFS\"", script);
        Assert.DoesNotContain("{{", script);
        Assert.DoesNotContain("[[FILESYSTEM]]", script);
    }

    [Fact]
    public void BuildScriptRefusesAnEmptyOrNonAlphanumericFileSystem()
    {
        Assert.Throws<ArgumentException>(() => PowerShellCore.BuildScript(2, "  "));
        Assert.Throws<ArgumentException>(() => PowerShellCore.BuildScript(2, "NTFS\"; rm"));
    }

    [Fact]
    public async Task RunElevatedAsyncReportsRefusedElevationHere()
    {
        var (exitCode, stdOut, stdErr) = await PowerShellRunner.RunElevatedAsync("Write-Output 1");
        // Elevation cannot happen on this machine, so the runner returns exit code 2, no output
        // and a message on stderr.
        Assert.Equal(2, exitCode);
        Assert.Equal("", stdOut);
        Assert.StartsWith("UAC cancelled or elevation failed", stdErr);
    }
}
