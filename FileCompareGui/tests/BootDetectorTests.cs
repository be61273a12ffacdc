/*
 * Checks that ModeToText names each pairing of UefiLikely and LegacyLikely, and that analysing a
 * whitespace-only path gives a result that reads as not bootable.
 */
using FileCompareGui;
using Xunit;

public class BootDetectorTests
{
    [Fact]
    public void ModeToTextNamesEachBootMode()
    {
        Assert.Equal("UEFI + Legacy", BootDetector.ModeToText(new BootCheckResult { UefiLikely = true, LegacyLikely = true }));
        Assert.Equal("UEFI", BootDetector.ModeToText(new BootCheckResult { UefiLikely = true }));
        Assert.Equal("Legacy", BootDetector.ModeToText(new BootCheckResult { LegacyLikely = true }));
        Assert.Equal("Not bootable", BootDetector.ModeToText(new BootCheckResult()));
    }

    [Fact]
    public void BlankPathIsNotBootable()
    {
        Assert.Equal("Not bootable", BootDetector.ModeToText(BootDetector.AnalyzeFromAnyPath("  ")));
    }
}
