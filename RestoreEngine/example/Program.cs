// Prints the reset script for a disk and file system; with --run, hands it to elevated PowerShell.
using RestoreEngine;

if (args.Length < 2 || !int.TryParse(args[0], out int diskIndex))
{
    Console.Error.WriteLine("usage: RestoreEngine.Example <diskIndex> <fileSystem> [--run]");
    return 1;
}

string script = PowerShellCore.BuildScript(diskIndex, args[1]);
if (!args.Contains("--run"))
{
    Console.WriteLine(script);
    return 0;
}

var (exitCode, stdOut, stdErr) = await PowerShellRunner.RunElevatedAsync(script);
Console.WriteLine($"exit code: {exitCode}");
Console.WriteLine($"stdout:\n{stdOut}");
Console.WriteLine($"stderr:\n{stdErr}");
return exitCode;
