using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// A 64 MiB disk image on a loop device with two mounted ext4 partitions: "data" holding a.txt,
/// docs/b.txt and the dot-file .hidden, "esp" holding EFI/BOOT/BOOTX64.EFI; beside it a read-only
/// ext4 image mounted at "cd", as a mounted disc image. Needs root.
/// </summary>
public sealed class DiskImage : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "fcg-" + Guid.NewGuid().ToString("N"));
    public string Device { get; }
    public string Disc { get; }
    public string DataMount => Path.Combine(Root, "data");
    public string DiscMount => Path.Combine(Root, "cd");

    public DiskImage()
    {
        Device = Shell($@"set -e; mkdir -p {Root}/data {Root}/esp; cd {Root}
truncate -s 64M disk.img
printf 'label: dos\n,32M\n,\n' | sfdisk -q disk.img
dev=$(losetup -f --show disk.img); partx -a $dev
mkfs.ext4 -q -L DATA ${{dev}}p1; mkfs.ext4 -q -L ESP ${{dev}}p2
mount ${{dev}}p1 data; mount ${{dev}}p2 esp
mkdir -p data/docs esp/EFI/BOOT
echo a > data/a.txt; echo b > data/docs/b.txt; echo h > data/.hidden; echo e > esp/EFI/BOOT/BOOTX64.EFI
printf %s $dev");
        Disc = Shell($@"set -e; cd {Root}; mkdir cd; truncate -s 8M cd.img; mkfs.ext4 -q cd.img
disc=$(losetup -r -f --show cd.img); mount -o ro $disc cd; printf %s $disc");
    }

    public void Dispose() => Shell($"umount {Root}/data {Root}/esp {Root}/cd; partx -d {Device}; losetup -d {Device} {Disc}; rm -rf {Root}");

    public static string Shell(string script)
    {
        using var bash = Process.Start(new ProcessStartInfo("bash", "-s")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        bash.StandardInput.Write(script);
        bash.StandardInput.Close();
        string output = bash.StandardOutput.ReadToEnd();
        bash.WaitForExit();
        if (bash.ExitCode != 0) throw new InvalidOperationException($"exit {bash.ExitCode}: {script}");
        return output;
    }
}
