/*
 * Guesses how the volume holding a given path boots by probing its root for firmware loader files
 * and for legacy loader files or folders. AnalyzeFromAnyPath sets two independent flags in a
 * BootCheckResult, and ModeToText turns them into a label. A blank path, an unreachable root or
 * any exception leaves unset flags false.
 */
namespace FileCompareGui;

using System.IO;

public sealed class BootCheckResult
{
    public bool LegacyLikely { get; set; }
    public bool UefiLikely { get; set; }
}

public static class BootDetector
{
    public static BootCheckResult AnalyzeFromAnyPath(string anyPath)
    {
        BootCheckResult result = new BootCheckResult();
        // Blank input returns both flags false, which ModeToText reports as "Not bootable".
        if (string.IsNullOrWhiteSpace(anyPath)) return result;

        try
        {
            // Resolving to a full path first lets a relative path map to the current drive's root.
            string full = Path.GetFullPath(anyPath);
            string root = Path.GetPathRoot(full);
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return result;

            // UEFI signals
            string efiBoot = Path.Combine(root, "EFI", "BOOT");
            if (Directory.Exists(efiBoot))
            {
                string[] probes = new string[]
                {
                    "BOOTX64.EFI", "BOOTIA32.EFI", "BOOTAA64.EFI",
                    "BOOTARM.EFI", "BOOTARM64.EFI"
                };

                // Any one listed loader is enough, so the loop stops at the first hit.
                for (int i = 0; i < probes.Length; i++)
                {
                    string p = Path.Combine(efiBoot, probes[i]);
                    if (File.Exists(p))
                    {
                        result.UefiLikely = true;
                        break;
                    }
                }
            }

            // Legacy signals
            bool legacy =
                File.Exists(Path.Combine(root, "BOOTMGR")) ||
                File.Exists(Path.Combine(root, "NTLDR")) ||
                File.Exists(Path.Combine(root, "IO.SYS")) ||
                File.Exists(Path.Combine(root, "ldlinux.sys")) ||
                File.Exists(Path.Combine(root, "grldr")) ||
                Directory.Exists(Path.Combine(root, "boot", "grub"));

            // The UEFI and legacy checks are independent, so both flags can be true at once.
            if (legacy) result.LegacyLikely = true;

            return result;
        }
        catch
        {
            // An exception, such as one from an invalid path, returns whatever flags were already
            // set.
            return result;
        }
    }

    public static string ModeToText(BootCheckResult r)
    {
        // The combined case is tested first because the single-flag tests below would otherwise
        // catch it.
        if (r.UefiLikely && r.LegacyLikely) return "UEFI + Legacy";
        if (r.UefiLikely) return "UEFI";
        if (r.LegacyLikely) return "Legacy";
        return "Not bootable";
    }
}
