/*
 * Drives ArchiveWizardForm through its named controls against the mounted DiskImage, then checks
 * the lists it fills, the zip it writes, its log keys and its layout keys. OpenOnImage shows a
 * form and selects the image's disk. Archive sets the output path and option boxes, clicks Start
 * and pumps messages until Start is enabled again. Parallel runs are off for the assembly, so
 * tests sharing the image, the clipboard and the /PhysicalDriveN link run one at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FileCompareGui;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ArchiveWizardFormTests : IClassFixture<DiskImage>
{
    private readonly DiskImage _image;

    public ArchiveWizardFormTests(DiskImage image) => _image = image;

    /// <summary>
    /// Searches nested controls too; Single throws when the name is missing or found twice, so a
    /// renamed control fails here.
    /// </summary>
    private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    private ArchiveWizardForm OpenOnImage()
    {
        // The form awaits its archive work; continuations come back through the message loop.
        System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new ArchiveWizardForm();
        form.Show();
        var disks = Find<ComboBox>(form, "cboDisks");
        // The loop device's name, such as loop0, is what the System.Management stub gives as Model
        // when sysfs has none; Single throws unless exactly one disk matches.
        disks.SelectedItem = disks.Items.Cast<ArchiveWizardForm.PhysicalDiskInfo>().Single(d => d.Model == Path.GetFileName(_image.Device));
        return form;
    }

    [Fact]
    public void ListsTheImageDiskAndItsFirstVolume()
    {
        using var form = OpenOnImage();
        var disks = Find<ComboBox>(form, "cboDisks").Items.Cast<ArchiveWizardForm.PhysicalDiskInfo>().ToList();
        // The stub numbers non-loop disks before loop devices, so index 0 is the machine's own
        // disk when it has one, and the form must leave it out.
        Assert.DoesNotContain(disks, d => d.Index == 0);
        Assert.Contains(disks, d => d.Index < 0 && d.Model == "Optical/virtual source " + _image.DiscMount);
        // Selecting the disk selects its DATA partition's volume; Letter is the mount path because
        // the stub names each volume by its mount point.
        var volume = (ArchiveWizardForm.LogicalVolumeInfo)Find<ComboBox>(form, "cboVolumes").SelectedItem;
        Assert.Equal(_image.DataMount, volume.Letter);
        Assert.Equal("DATA", volume.Label);
        Assert.True(Find<ProgressBar>(form, "prgActivity").Visible);
    }

    private string Archive(bool hidden, bool esp, bool compress = false, bool dry = false)
    {
        string outPath = Path.Combine(_image.Root, Guid.NewGuid().ToString("N") + ".cimg");
        using var form = OpenOnImage();
        Find<TextBox>(form, "txtOut").Text = outPath;
        Find<CheckBox>(form, "chkIncludeHidden").Checked = hidden;
        Find<CheckBox>(form, "chkIncludeEsp").Checked = esp;
        Find<CheckBox>(form, "chkCompress").Checked = compress;
        Find<CheckBox>(form, "chkDryRun").Checked = dry;
        Find<Button>(form, "btnStart").PerformClick();
        WaitForRun(form);
        return outPath;
    }

    private static void WaitForRun(Form form)
    {
        var start = Find<Button>(form, "btnStart");
        // Start stays disabled while a run is going. DoEvents lets the awaited continuations
        // posted to the message loop run. After 30 seconds the loop gives up, so the assertion
        // fails instead of hanging.
        for (var until = DateTime.Now.AddSeconds(30); !start.Enabled && DateTime.Now < until;) Application.DoEvents();
        Assert.True(start.Enabled);
    }

    // Mono lists a file under the volume root "X\" as "X\/a.txt", so entries come out as
    // "data/volume//a.txt" here; the tests read them with the slashes folded.
    private static string[] Names(ZipArchive zip) => zip.Entries.Select(e => e.FullName.Replace("//", "/")).ToArray();

    [Fact]
    public void StartWritesTheVolumeWithHiddenFilesEspAndBootCodeOnlyWhenAsked()
    {
        using (var zip = ZipFile.OpenRead(Archive(hidden: false, esp: false)))
            Assert.Equal(new[] { "data/volume/a.txt", "data/volume/docs/b.txt", "notes.json" }, Names(zip).OrderBy(n => n));

        // \\.\PhysicalDriveN reads as /PhysicalDriveN under MONO_IOMAP: a link there lets the
        // form read the image's MBR.
        int index;
        using (var form = OpenOnImage()) index = ((ArchiveWizardForm.PhysicalDiskInfo)Find<ComboBox>(form, "cboDisks").SelectedItem).Index;
        string drive = "/PhysicalDrive" + index;
        DiskImage.Shell($"ln -sfn {_image.Device} {drive}");
        try
        {
            using var zip = ZipFile.OpenRead(Archive(hidden: true, esp: true, compress: true));
            // Ordinal order puts '.hidden' before 'a.txt', since '.' (0x2E) sorts below 'a'
            // (0x61).
            Assert.Equal(new[] { "boot/mbr_boot_code_446.bin", "boot/mbr_signature_2.bin", "data/esp/EFI/BOOT/BOOTX64.EFI",
                                 "data/volume/.hidden", "data/volume/a.txt", "data/volume/docs/b.txt", "notes.json" },
                         Names(zip).OrderBy(n => n, StringComparer.Ordinal));
            // The MBR's first 446 bytes are its boot code, and bytes 510 and 511 hold the 0x55
            // 0xAA signature that sfdisk wrote.
            Assert.Equal(446, zip.GetEntry("boot/mbr_boot_code_446.bin")!.Length);
            using (var sig = zip.GetEntry("boot/mbr_signature_2.bin")!.Open())
                Assert.Equal(new[] { 0x55, 0xAA }, new[] { sig.ReadByte(), sig.ReadByte() });
            var notes = zip.GetEntry("notes.json")!;
            // With chkCompress set, notes.json must be stored smaller than its length.
            Assert.True(notes.CompressedLength < notes.Length);
            using var reader = new StreamReader(notes.Open());
            string json = reader.ReadToEnd();
            Assert.Contains($"\"index\": {index}", json);
            Assert.Contains($"\"model\": \"{Path.GetFileName(_image.Device)}\"", json);
        }
        finally { File.Delete(drive); }
    }

    [Fact]
    public void CancelStopsARunningArchive()
    {
        using var form = OpenOnImage();
        Find<TextBox>(form, "txtOut").Text = Path.Combine(_image.Root, "canceled.cimg");
        Find<Button>(form, "btnStart").PerformClick();
        // Cancel is clicked before any awaited step has run, yet the run must still end with Start
        // enabled and a WARN line in the log.
        Find<Button>(form, "btnCancel").PerformClick();
        WaitForRun(form);
        Assert.Contains("[WARN] Archive canceled by user.", Find<TextBox>(form, "txtLog").Text);
    }

    [Fact]
    public void DryRunWritesNothing()
    {
        Assert.False(File.Exists(Archive(hidden: true, esp: true, dry: true)));
    }

    [Fact]
    public void LogKeysSelectAllAndCopyAll()
    {
        using var form = OpenOnImage();
        Find<TextBox>(form, "txtOut").Text = Path.Combine(_image.Root, "dry.cimg");
        Find<CheckBox>(form, "chkDryRun").Checked = true;
        Find<Button>(form, "btnStart").PerformClick();
        var log = Find<TextBox>(form, "txtLog");
        // Taken before the key presses, so it matches the clipboard, which gets the log before the
        // "Copied" line is appended.
        string text = log.Text;
        KeyEventArgs Press(Keys keys)
        {
            var e = new KeyEventArgs(keys);
            // OnKeyDown is protected, so reflection raises KeyDown on the log box;
            // SuppressKeyPress on the returned args shows whether the form took the key.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(log, new object[] { e });
            return e;
        }

        // Mono's TextBox shows a SelectAll only every other call, so the test sees that the
        // form takes the key rather than reading the selection back.
        Assert.True(Press(Keys.Control | Keys.A).SuppressKeyPress);
        Assert.False(Press(Keys.Control | Keys.B).SuppressKeyPress);
        Assert.True(Press(Keys.Control | Keys.Shift | Keys.C).SuppressKeyPress);
        Assert.Equal(text, Clipboard.GetText());
        Assert.EndsWith("[log] Copied entire log to clipboard.\r\n", log.Text);
    }

    private sealed class LayoutForm : ArchiveWizardForm
    {
        public bool Press(Keys keys)
        {
            var msg = new Message();
            return ProcessCmdKey(ref msg, keys);
        }
    }

    [Fact]
    public void LayoutToolIsOffUntilCtrlEThenSelectsByClickOrTabAndMovesAndResizes()
    {
        using var form = new LayoutForm();
        form.Show();
        var combo = Find<ComboBox>(form, "cboDisks");
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(combo, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
        // The mouse-down on the combo came while the layout tool was off, so Down is not handled
        // and the combo stays at Top 52.
        Assert.False(form.Press(Keys.Down));
        Assert.Equal(52, combo.Top);

        Assert.True(form.Press(Keys.Control | Keys.E));
        // After Ctrl+E the earlier click still counts as selecting the combo: Down moves it one
        // pixel, from 52 to 53.
        Assert.True(form.Press(Keys.Down));
        Assert.Equal(53, combo.Top);
        var label = Find<Label>(form, "lblDisk");
        // Shift+Tab moves the selection back to lblDisk, and Right then moves that label to Left
        // 17.
        Assert.True(form.Press(Keys.Shift | Keys.Tab));
        Assert.True(form.Press(Keys.Right));
        Assert.Equal(17, label.Left);
        form.Press(Keys.Shift | Keys.Down);
        Assert.Equal(66, label.Top);
        // Ctrl+Right leaves Left at 17, so it widens the label rather than moving it.
        form.Press(Keys.Control | Keys.Right);
        Assert.Equal(121, label.Width);
        Assert.Equal(17, label.Left);

        // A second Ctrl+E turns the tool off, so Right no longer moves the label.
        Assert.True(form.Press(Keys.Control | Keys.E));
        form.Press(Keys.Right);
        Assert.Equal(17, label.Left);
    }
}
