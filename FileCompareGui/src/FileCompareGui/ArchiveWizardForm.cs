/*
 * Builds a Windows Forms window that writes a zip-format archive of one source volume, optionally
 * adding the boot-code bytes of its physical disk's first sector and the files of an EFI System
 * Partition on that disk. Disks and volumes come from WMI queries; the disk list drops the disk
 * holding C: and disk 0, then appends ready optical drives as pseudo-disks with negative indexes,
 * and later steps use a negative index to skip all raw-disk and ESP work. Start validates the
 * inputs, then either logs a dry-run plan or runs the copy on a pool thread that shares one
 * CancellationTokenSource with the Cancel button, while log calls marshal back to the UI thread.
 * The rest is a keyboard layout tool: Ctrl+E toggles an edit mode in which a clicked or tabbed-to
 * control is outlined with a reversible frame and can be moved or resized with arrow keys.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Management;
using System.Security.Principal;
using System.Drawing;

namespace FileCompareGui
{
    /// <summary>
    /// Archive Wizard form: captures MBR boot code, visible volume files, and ESP to a .cimg archive.
    /// </summary>
    public class ArchiveWizardForm : Form
    {
        /// <summary>
        /// Re-entry guard for StartArchiveAsync: it is set only after validation passes and cleared
        /// in the finally block, so a second Start while a run is active returns at once.
        /// </summary>
        private bool _isRunning = false;
        /// <summary>
        /// A new source is made for each run, then disposed and set to null in finally; Cancel uses
        /// a null-conditional call, so clicking it with no run active does nothing.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Running byte count, reset to zero at each start and increased by the MBR pieces, every
        /// copied chunk and the notes file.
        /// </summary>
        private long _bytesDone = 0;
        private const double EMA_ALPHA = 0.30;

        // Toggle: set to true to re-enable verbose in-app layout logging
        private const bool SHOW_LAYOUT_LOG = false;

        // version + sizing constants
        private const string ToolVersion = "ArchiveWizardForm v1.9";
        private const int BTN_H = 34;
        /// <summary>
        /// X positions for labels and input fields. The output box ends at 150 + 600 = 750, leaving
        /// 10 px before Browse at 760; the two combo boxes use the wider FIELD_W_PLUS because
        /// nothing sits to their right.
        /// </summary>
        private const int LEFT_LABEL = 16;
        private const int LEFT_FIELD = 150;
        private const int FIELD_W = 600;
        private const int FIELD_W_PLUS = 710;

        public ArchiveWizardForm()
        {
            // Form setup
            Text = "Restore Wizard (Apply archive to target; boot code + files, preserve partition layout)";
            // The icon path is relative, so it resolves against the process's current directory,
            // and a missing file makes the constructor throw.
            Icon = new Icon("app.ico");
            Width = 1040;
            Height = 780;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true; // allow form to capture global arrow + ctrl combos

            // Must run before the Load handler below, which reads chkIncludeEsp and cboDisks.
            InitializeComponents();

            // Admin check & UI tweaks that run when form loads
            Load += (s, e) =>
            {
                // This is only a warning and the form stays usable; StartArchiveAsync checks
                // rights again at capture time, so an unelevated run skips the MBR step instead of
                // failing.
                if (!IsAdministrator()) LogWarn("WARNING: Not running as Administrator. Boot code capture may be skipped.");

                // gray-out ESP checkbox if not admin
                if (!IsAdministrator())
                {
                    // ToggleRunUi applies the same rule after every run, re-enabling this box only
                    // when the process is elevated.
                    chkIncludeEsp.Enabled = false;
                    chkIncludeEsp.Text = "Capture EFI System Partition - Admin Required";
                }

                // Selecting the first disk inside PopulateDisksFiltered raises
                // SelectedIndexChanged, which fills the volume list, so both combo boxes are ready
                // when the form appears.
                PopulateDisksFiltered();
            };

            //ensure highlight rectangle is cleaned up on form close
            this.FormClosing += (_, __) =>
            {
                // A reversible frame is drawn by inverting screen pixels, so drawing it again over
                // the same rectangle erases it; without this step a dashed outline could stay on
                // screen after the window closes.
                if (_lastFrame != Rectangle.Empty)
                {
                    ControlPaint.DrawReversibleFrame(
                        _lastFrame,
                        Color.Black,
                        FrameStyle.Dashed
                    );
                    _lastFrame = Rectangle.Empty;
                }
            };
        }

        // ===== UI =====
        private Label lblOut = null!;
        private TextBox txtOut = null!;
        private Button btnBrowseOut = null!;

        private Label lblDisk = null!;
        private ComboBox cboDisks = null!;

        private Label lblVol = null!;
        private ComboBox cboVolumes = null!; // logical volumes for chosen disk (letters)

        private CheckBox chkIncludeHidden = null!;
        private CheckBox chkIncludeEsp = null!;
        private CheckBox chkCompress = null!;
        private CheckBox chkDryRun = null!;

        private Button btnStart = null!;
        private Button btnCancel = null!;
        private ProgressBar prgActivity = null!;
        private TextBox txtLog = null!;

        /// <summary>
        /// Creates every control at fixed coordinates, wires their events and adds them to the
        /// form, then attaches layout-tool mouse handlers to the whole tree. That last step must
        /// come after Controls.AddRange, because the recursion only finds children that are already
        /// added.
        /// </summary>
        private void InitializeComponents()
        {
            // Top row: Output file
            lblOut = new Label() { Name = "lblOut", Left = LEFT_LABEL, Top = 18, Width = 120, Height = 23, AutoSize = false, Text = "Output" };
            txtOut = new TextBox() { Name = "txtOut", Left = LEFT_FIELD, Top = 14, Width = FIELD_W, Height = 31 };
            btnBrowseOut = new Button() { Name = "btnBrowseOut", Left = 760, Top = 12, Width = 100, Height = BTN_H, Text = "Browse", FlatStyle = FlatStyle.System, UseVisualStyleBackColor = true };
            // Browse only fills the text box; the path is not checked until Start, where an empty
            // value is rejected.
            btnBrowseOut.Click += (s, e) => BrowseOut();

            lblDisk = new Label() { Name = "lblDisk", Left = LEFT_LABEL, Top = 56, Width = 120, Text = "Source Disk:" };
            cboDisks = new ComboBox() { Name = "cboDisks", Left = LEFT_FIELD, Top = 52, Width = FIELD_W_PLUS, DropDownStyle = ComboBoxStyle.DropDownList };
            // Every disk change clears and rebuilds the volume list, so a volume chosen on the
            // previous disk never carries over.
            cboDisks.SelectedIndexChanged += (s, e) => { PopulateVolumesForSelectedDisk(); };

            lblVol = new Label() { Name = "lblVol", Left = LEFT_LABEL, Top = 92, Width = 120, Text = "Source" };
            cboVolumes = new ComboBox() { Name = "cboVolumes", Left = LEFT_FIELD, Top = 88, Width = FIELD_W_PLUS, DropDownStyle = ComboBoxStyle.DropDownList };

            // Layout toggle checkboxes in two columns (Capture and Options)
            int col1Top = 124;
            // The four option boxes sit at Top 124, 152, 180 and 208.
            int rowSpacing = 28;
            chkIncludeHidden = new CheckBox() { Name = "chkIncludeHidden", Left = LEFT_FIELD, Top = col1Top, AutoSize = true, Text = "Include System Hidden files and folders" };
            chkIncludeEsp = new CheckBox() { Name = "chkIncludeEsp", Left = LEFT_FIELD, Top = col1Top + rowSpacing, AutoSize = true, Text = "Capture EFI System Partition (if applicable)" };

            chkCompress = new CheckBox() { Name = "chkCompress", Left = LEFT_FIELD, Top = col1Top + rowSpacing * 2, AutoSize = true, Text = "Compress archive file (slower process)", Checked = false };
            chkDryRun = new CheckBox() { Name = "chkDryRun", Left = LEFT_FIELD, Top = col1Top + rowSpacing * 3, AutoSize = true, Text = "Dry Run - Test archive process before running" };
            
            // Speed 0 keeps the marquee still while idle; ToggleRunUi sets it to 30 during a run
            // and back to 0 afterwards.
            prgActivity = new ProgressBar() { Name = "prgActivity", Left = 540, Top = col1Top + 24, Width = 320, Height = 16, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 0, Visible = true };

            btnStart = new Button() { Name = "btnStart", Left = 148, Top = 239, Width = 84, Height = BTN_H, Text = "Start", FlatStyle = FlatStyle.System, UseVisualStyleBackColor = true };
            btnCancel = new Button() { Name = "btnCancel", Left = 246, Top = 238, Width = 84, Height = BTN_H, Text = "Cancel", Enabled = false, FlatStyle = FlatStyle.System, UseVisualStyleBackColor = true };
            // StartArchiveAsync catches and logs failures of the archive work itself, so the
            // awaited task does not fault this handler on those failures.
            btnStart.Click += async (s, e) => await StartArchiveAsync();
            // This only signals the token; the worker notices it at its next check, which happens
            // before each file and after each 1 MB chunk.
            btnCancel.Click += (s, e) => { _cts?.Cancel(); };

            txtLog = new TextBox()
            {
                Name = "txtLog",
                Left = 16,
                Top = 280,
                Width = 904,
                Height = 400,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Font = new Font("Consolas", 9f),
                WordWrap = false,
                ShortcutsEnabled = true
            };

            // Ctrl+A selects the whole log; Ctrl+Shift+C copies the entire log regardless of the
            // current selection. Setting SuppressKeyPress keeps either key from also reaching the
            // TextBox.
            txtLog.KeyDown += (s, e) =>
            {
                if (e.Control && e.KeyCode == Keys.A)
                {
                    txtLog.SelectAll();
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                }
                else if (e.Control && e.Shift && e.KeyCode == Keys.C)
                {
                    try
                    {
                        // The catch covers cases such as an empty log, which Clipboard.SetText
                        // rejects, or a clipboard held open by another process.
                        Clipboard.SetText(txtLog.Text);
                        AppendLog("[log] Copied entire log to clipboard.");
                    }
                    catch (Exception ex)
                    {
                        AppendLog("[log] Copy failed: " + ex.Message);
                    }
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                }
            };

            // Add controls to form
            Controls.AddRange(new Control[]
            {
                lblOut, txtOut, btnBrowseOut,
                lblDisk, cboDisks,
                lblVol, cboVolumes,
                chkIncludeHidden, chkIncludeEsp, chkCompress, chkDryRun,
                btnStart, btnCancel,
                prgActivity,
                txtLog
            });

            // ensure log resizes properly
            this.Resize += (_, __) =>
            {
                // Keeps the log filling the window below its top of 280 with a 12 px bottom gap
                // and at least 50 px of height; for example, a client height of 741 gives 741 -
                // 280 - 12 = 449.
                txtLog.Height = Math.Max(50, this.ClientSize.Height - txtLog.Top - 12);

                // keep highlight synced to the currently selected control
                if (_nudgeTarget != null && _layoutEditEnabled)
                    RedrawSelectionFrame(_nudgeTarget);
            };

            // --- Layout tool: capture clicked target and select it for arrow nudging ---
            RegisterNudgeHandlersRecursively(this);

            // Form-level fallback: if a panel (not a control) gets clicked, target it
            this.MouseDown += (s, e) =>
            {
                // The recursive registration already gave the form a handler that targets the form
                // itself; this handler was added later, so it runs after that one and its hit-test
                // result is the target that remains. GetDeepestChildAtPointSafe never returns
                // null, so the ?? is only a fallback.
                if (!_layoutEditEnabled) return;
                var hit = GetDeepestChildAtPointSafe(this, e.Location);
                SetNudgeTarget(hit ?? this);
            };
        }

        /// <summary>
        /// Shows a save dialog that defaults to backup.cimg; choosing Cancel leaves the current
        /// path unchanged.
        /// </summary>
        private void BrowseOut()
        {
            using var sfd = new SaveFileDialog
            {
                Filter = "CIMG archive (*.cimg)|*.cimg|Zip archive (*.zip)|*.zip|All files (*.*)|*.*",
                Title = "Save Archive As",
                FileName = "backup.cimg"
            };
            // Only an OK result overwrites txtOut.
            if (sfd.ShowDialog(this) == DialogResult.OK) txtOut.Text = sfd.FileName;
        }

        /// <summary>
        /// Physical disks are listed first and then ready optical drives as pseudo-disks, and the
        /// first entry is selected. If nothing qualifies, the combo box stays empty, no selection
        /// event fires, and a warning is logged.
        /// </summary>
        private void PopulateDisksFiltered()
        {
            cboDisks.Items.Clear();
            bool hasAnySrc = false;

            // WMI can report the same index more than once; only the first report of each index is
            // kept.
            var seen = new HashSet<int>();
            foreach (var d in EnumeratePhysicalDisks())
            {
                if (seen.Contains(d.Index)) continue;
                seen.Add(d.Index);

                // IsSystemDisk reads the cached set of disks behind C:. If that lookup failed, the
                // set is empty and only the Disk 0 rule below hides anything.
                if (IsSystemDisk(d.Index)) continue;      // hide current OS disk
                if (d.Index == 0) continue;               // hide Disk 0 explicitly

                cboDisks.Items.Add(d);
                hasAnySrc = true;
            }

            // Negative indexes mark optical or virtual entries, and later code treats Index >= 0
            // as a physical disk, so these entries never reach a \\.\PhysicalDrive read. For
            // example, two optical drives become -1 and -2.
            int virtualIndex = -1;
            foreach (LogicalVolumeInfo d in EnumerateOpticalReadyLogicalDisks())
            {
                long totalSize = 0L;
                // The size lookup is best effort: a drive that is not ready or that throws keeps
                // size 0, which shows as 0.0 GB.
                try
                {
                    var di = new DriveInfo(d.Letter + "\\");
                    if (di.IsReady) totalSize = di.TotalSize;
                }
                catch { }

                // Trim removes the trailing spaces left when the drive has no label.
                string label = ("Optical/virtual source " + d.Letter + "  " + d.Label).Trim();
                var pseudoDisk = new PhysicalDiskInfo(virtualIndex, label, totalSize);
                cboDisks.Items.Add(pseudoDisk);
                hasAnySrc = true;
                virtualIndex--;
            }

            // Choosing index 0 triggers PopulateVolumesForSelectedDisk through the
            // SelectedIndexChanged handler.
            if (hasAnySrc) cboDisks.SelectedIndex = 0;
            else LogWarn("No suitable source disks found (system disk filtered; plug in a removable device or mount a source).");
        }

        

        // Populate mounted volumes for selected disk (filter unmounted + system C: unless system disk)
        private void PopulateVolumesForSelectedDisk()
        {
            // Lists the mounted volumes for the selected entry. A physical disk uses its WMI
            // partition mapping; a pseudo-disk has no real index, so it lists every ready optical
            // drive.
            cboVolumes.Items.Clear();
            // With no selection, the list is left cleared and Start will refuse to run.
            if (cboDisks.SelectedItem is not PhysicalDiskInfo disk) return;

            IEnumerable<LogicalVolumeInfo> vols;
            if (disk.Index >= 0)
                vols = EnumerateLogicalVolumesForDisk(disk.Index);
            else
                vols = EnumerateOpticalReadyLogicalDisks();

            foreach (var v in vols)
            {
                // EnumerateLogicalVolumesForDisk already removes C:, but the optical list is not
                // filtered there, so this check covers both paths.
                if (string.Equals(v.Letter, "C:", StringComparison.OrdinalIgnoreCase)) continue; // hide C: always
                // Skip unmounted letters
                try
                {
                    // Any exception from DriveInfo is treated the same as not ready, and that
                    // letter is skipped.
                    var di = new DriveInfo(v.Letter + "\\"); // trailing slash matters
                    if (!di.IsReady) continue;
                }
                catch { continue; }

                cboVolumes.Items.Add(v);
            }

            // Auto-selecting the first volume lets Start run without a manual choice.
            if (cboVolumes.Items.Count > 0) cboVolumes.SelectedIndex = 0;
            else LogWarn("No mounted volumes found on this disk.");
        }


        // ===== Main Archive Action =====
        private async Task StartArchiveAsync()
        {
            if (_isRunning) return;

            string outPath = txtOut.Text.Trim();
            // Checks run in the order path, disk, volume; each failure shows a warning and returns
            // before any state changes, so _isRunning stays false and the UI stays enabled.
            if (string.IsNullOrWhiteSpace(outPath)) { MessageBox.Show(this, "Choose an output archive path.", "Missing path", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!(cboDisks.SelectedItem is PhysicalDiskInfo disk)) { MessageBox.Show(this, "Select a source disk.", "Missing disk", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            if (!(cboVolumes.SelectedItem is LogicalVolumeInfo vol)) { MessageBox.Show(this, "Select a source volume on that disk.", "Missing volume", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

            bool dry = chkDryRun.Checked;
            bool includeHidden = chkIncludeHidden.Checked;
            bool includeEsp = chkIncludeEsp.Checked;
            // The chosen level is passed to every CreateEntry call, including the boot pieces and
            // notes.json.
            var level = chkCompress.Checked ? CompressionLevel.Optimal : CompressionLevel.NoCompression;

            // The log is cleared at the start of each run, so it only ever shows the current
            // attempt.
            txtLog.Clear();
            LogInfo($"Output: {outPath}");
            LogInfo($"Source disk: #{disk.Index} {disk.Friendly}");
            LogInfo($"Source volume: {vol.Display}");
            LogInfo($"Compression: {(level == CompressionLevel.NoCompression ? "OFF (NoCompression)" : "ON (Optimal)")}");
            // Based on the negative pseudo-disk indexes; it gates both the MBR read and the ESP
            // copy.
            bool hasPhysicalDisk = disk.Index >= 0;
            if (includeEsp && !hasPhysicalDisk)
                LogWarn("ESP capture is not supported for optical/virtual sources; option will be ignored.");
            if (includeEsp && hasPhysicalDisk) LogInfo("ESP capture: enabled");

            // The counter and the token must be reset before ToggleRunUi enables Cancel, so that
            // Cancel always acts on this run's source.
            _bytesDone = 0;
            _cts = new CancellationTokenSource();
            _isRunning = true;
            ToggleRunUi(true);

            try
            {
                // A dry run only logs the plan and writes nothing; its return still passes through
                // finally, which re-enables the UI.
                if (dry)
                {
                    if (hasPhysicalDisk)
                    {
                        // Matches the real run: only an elevated process attempts the MBR read.
                        if (IsAdministrator())
                            LogInfo("[DryRun] Would read MBR boot code (0..445 + 55AA).");
                        else
                            LogInfo("[DryRun] Would attempt MBR boot-code capture, but not running as admin so it would be skipped.");
                    }
                    else
                    {
                        LogInfo("[DryRun] Selected source is optical/virtual (CDFS-style); no MBR boot code would be captured.");
                    }
                    LogInfo($"[DryRun] Would enumerate/copy files from {vol.Letter}\\ (includeHidden={includeHidden})");
                    if (includeEsp && hasPhysicalDisk) LogInfo("[DryRun] Would locate/copy ESP files to data/esp/.");
                    LogSuccess("Dry run complete.");
                    return;
                }

                // The work runs on a pool thread so the form stays responsive and Cancel is
                // processed; the log calls marshal back to the UI thread.
                await Task.Run(() =>
                {
                    // GetDirectoryName returns an empty string for a bare file name such as
                    // backup.cimg, so no directory is created and the file is written relative to
                    // the current directory.
                    var outDir = Path.GetDirectoryName(outPath);
                    if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
                    // ZipArchiveMode.Create opens the file as a new file and throws if it already
                    // exists, so any existing archive at this path is deleted first.
                    if (File.Exists(outPath)) File.Delete(outPath);
                    // Disposing the archive writes its central directory. On cancel or error the
                    // exception passes through this using block, so the partly written archive is
                    // still closed and left on disk.
                    using (var zip = ZipFile.Open(outPath, ZipArchiveMode.Create))
                    {
                        // Recorded in notes.json as whether the boot pieces were actually written.
                        bool mbrCaptured = false;
                        if (hasPhysicalDisk)
                        {
                            try
                            {
                                // Opening a raw physical drive requires elevation, so an
                                // unelevated run skips this step without trying it.
                                if (!IsAdministrator())
                                {
                                    LogWarn("Not admin: skipping raw MBR capture. Archive will be data-only.");
                                }
                                else
                                {
                                    // Returns the 446 boot-code bytes and the 2 bytes at offsets
                                    // 510 and 511 as separate entries.
                                    var (boot446, sig2) = ReadMbrBootCode(disk.Index);
                                    AddBytes(zip, "boot/mbr_boot_code_446.bin", boot446, level);
                                    AddBytes(zip, "boot/mbr_signature_2.bin", sig2, level);
                                    // Adds 446 + 2 = 448 bytes.
                                    _bytesDone += boot446.Length + sig2.Length;
                                    mbrCaptured = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any failure to open or read the device downgrades the run to a
                                // data-only archive instead of aborting it.
                                LogWarn($"MBR capture failed, continuing with data-only archive: {ex.Message}");
                            }
                        }
                        else
                        {
                            LogInfo("Source disk is optical/virtual; skipping MBR capture and creating a data-only archive.");
                        }

                        // copy volume files
                        int fileCount = 0;
                        // For example, a volume letter E: gives a root of E:\.
                        var volRoot = vol.Letter + "\\";
                        // EnumerateAllFiles builds the complete list before returning, so the
                        // whole tree is walked before the first entry is written, and cancellation
                        // is only checked after that walk finishes.
                        foreach (var path in EnumerateAllFiles(volRoot, includeHidden))
                        {
                            // Cancellation is checked once per file here, and again per chunk
                            // inside AddFileWithProgress.
                            _cts.Token.ThrowIfCancellationRequested();
                            // Makes the path relative to the volume root with forward slashes; for
                            // example, E:\docs\a.txt becomes docs/a.txt and then the entry
                            // data/volume/docs/a.txt.
                            var rel = path.Substring(volRoot.Length).Replace('\\', '/');
                            // An exception from opening or reading any single file is not caught
                            // here, so it ends the whole run and is logged by the outer catch.
                            AddFileWithProgress(zip, "data/volume/" + rel, path, level, _cts.Token);
                            LogInfo($"[VOL] added {rel}");
                            fileCount++;
                        }
                        LogInfo($"Archived {fileCount} file(s) from {volRoot} to data/volume/.");

                        // copy ESP files if enabled
                        if (includeEsp && hasPhysicalDisk)
                        {
                            // Uses the same WMI partition walk as the volume list, so only an ESP
                            // that has a drive letter can be found.
                            var esp = FindEspVolumeOnDisk(disk.Index);
                            if (esp != null)
                            {
                                int espFiles = 0;
                                var espRoot = esp.Letter + "\\";
                                // Hidden and system entries are always included for the ESP,
                                // regardless of the checkbox.
                                foreach (var path in EnumerateAllFiles(espRoot, includeHidden: true))
                                {
                                    _cts.Token.ThrowIfCancellationRequested();
                                    var rel = path.Substring(espRoot.Length).Replace('\\', '/');
                                    AddFileWithProgress(zip, "data/esp/" + rel, path, level, _cts.Token);
                                    LogInfo($"[ESP] added {rel}");
                                    espFiles++;
                                }
                                LogInfo($"Archived {espFiles} ESP file(s) from {espRoot} to data/esp/.");
                            }
                            else
                            {
                                LogWarn("ESP not found on this disk.");
                            }
                        }
                        else if (includeEsp && !hasPhysicalDisk)
                        {
                            LogWarn("ESP capture requested but source is optical/virtual; skipping ESP.");
                        }

                        // notes
                        var notes = new
                        {
                            createdUtc = DateTime.UtcNow,
                            disk = new { index = disk.Index, model = disk.Model, sizeBytes = disk.SizeBytes },
                            source = new { letter = vol.Letter, label = vol.Label, fs = vol.FileSystem },
                            capture = new { mbr = mbrCaptured, esp = (includeEsp && hasPhysicalDisk) },
                            compression = (level == CompressionLevel.NoCompression ? "NoCompression" : "Optimal"),
                            tool = ToolVersion
                        };
                        // Serialized as indented UTF-8 JSON. The esp flag records that ESP capture
                        // was requested on a physical disk, not that an ESP was found or copied.
                        var notesBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(notes, new JsonSerializerOptions { WriteIndented = true }));
                        // Written last, after all data entries, so it is only present when every
                        // earlier step completed.
                        AddBytes(zip, "notes.json", notesBytes, level);
                        _bytesDone += notesBytes.Length;

                        LogSuccess("Archive created.");
                    }
                });
            }
            catch (OperationCanceledException) { LogWarn("Archive canceled by user."); }
            catch (Exception ex) { LogErr("Archive failed: " + ex.ToString()); }
            finally
            {
                // Runs after success, a dry run, a cancel or an error, so the UI always returns to
                // its idle state.
                _isRunning = false;
                ToggleRunUi(false);
                // Setting the field to null after disposing means a late Cancel click does
                // nothing, and the next run creates a new source.
                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Switches the form between idle and running. The loop first sets every top-level control,
        /// and the lines after it override specific controls, so their order decides the final
        /// state.
        /// </summary>
        private void ToggleRunUi(bool running)
        {
            foreach (Control c in Controls) c.Enabled = !running;
            // The log stays enabled so it can still be scrolled and copied during a run.
            txtLog.Enabled = true;       // keep log usable
            btnCancel.Enabled = running; // enable only while running
            // Kept enabled so the marquee can animate while the other controls are disabled.
            prgActivity.Enabled = true; // always on
            
            btnStart.Enabled = !running;
            btnBrowseOut.Enabled = !running;
            cboDisks.Enabled = !running;
            cboVolumes.Enabled = !running;
            chkIncludeHidden.Enabled = !running;
            // For an unelevated process the ESP box stays disabled after a run, matching the Load
            // handler.
            chkIncludeEsp.Enabled = !running && IsAdministrator();
            chkCompress.Enabled = !running;
            chkDryRun.Enabled = !running;

            prgActivity.MarqueeAnimationSpeed = running ? 30 : 0;
        }

        /// <summary>
        /// Walks the tree depth first with an explicit stack and returns a complete list. Files of
        /// a directory are added before its subdirectories are visited, and because the stack is
        /// last-in-first-out, the last subdirectory listed is visited first.
        /// </summary>
        private static IEnumerable<string> EnumerateAllFiles(string root, bool includeHidden)
        {
            var list = new List<string>();
            // A missing root gives an empty list, and the caller then logs 0 files.
            if (!Directory.Exists(root)) return list;
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var dir = stack.Pop();
                try
                {
                    foreach (var d in Directory.GetDirectories(dir))
                    {
                        var di = new DirectoryInfo(d);
                        // A hidden or system directory is never pushed, so its whole subtree is
                        // skipped even if the files inside are not hidden.
                        if (!includeHidden && (di.Attributes.HasFlag(FileAttributes.Hidden) || di.Attributes.HasFlag(FileAttributes.System))) continue;
                        stack.Push(d);
                    }
                    foreach (var f in Directory.GetFiles(dir))
                    {
                        var fi = new FileInfo(f);
                        if (!includeHidden && (fi.Attributes.HasFlag(FileAttributes.Hidden) || fi.Attributes.HasFlag(FileAttributes.System))) continue;
                        list.Add(f);
                    }
                }
                catch { /* skip */ }
            }
            return list;
        }


        /// <summary>
        /// Streams one file into a new entry in 1 MB chunks and checks the token after each read. A
        /// cancel in the middle of a file leaves that entry holding only the bytes copied so far.
        /// </summary>
        private void AddFileWithProgress(ZipArchive zip, string entryPath, string srcPath, CompressionLevel level, CancellationToken ct)
        {
            var ze = zip.CreateEntry(entryPath, level);
            // Both streams are disposed when the method exits, so the entry is closed before the
            // next CreateEntry call.
            using var src = File.OpenRead(srcPath);
            using var dst = ze.Open();
            var buf = new byte[1024 * 1024]; // 1 MB buffer
            int read;
            while ((read = src.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                dst.Write(buf, 0, read);
                // For example, a 2.5 MB file takes three reads: 1 MB, 1 MB and 0.5 MB.
                _bytesDone += read;
            }
        }

        /// <summary>
        /// Writes an in-memory buffer as a single entry in one call, with no cancellation check; it
        /// is used for the small boot pieces and the notes file.
        /// </summary>
        private void AddBytes(ZipArchive zip, string entryPath, byte[] data, CompressionLevel level)
        {
            var ze = zip.CreateEntry(entryPath, level);
            using var dst = ze.Open();
            dst.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Opens \\.\PhysicalDriveN for reading, with ReadWrite sharing so a disk that is in use
        /// can still be opened, and reads its first 512 bytes. It returns bytes 0 to 445 and bytes
        /// 510 to 511; bytes 446 to 509 are not copied.
        /// </summary>
        private static (byte[] boot446, byte[] sig2) ReadMbrBootCode(int diskIndex)
        {
            var devicePath = @"\\.\PhysicalDrive" + diskIndex;
            using var fs = new FileStream(devicePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buf = new byte[512];
            int n = fs.Read(buf, 0, 512);
            // A single Read call must return all 512 bytes; anything shorter throws, and the
            // caller turns that into a data-only archive.
            if (n != 512) throw new IOException("Failed to read MBR (512B).");
            var boot446 = new byte[446];
            Buffer.BlockCopy(buf, 0, boot446, 0, 446);
            var sig2 = new byte[2] { buf[510], buf[511] };
            return (boot446, sig2);
        }

        // Enumerate physical disks (Index, Model, Size)
        private static IEnumerable<PhysicalDiskInfo> EnumeratePhysicalDisks()
        {
            // Yields disks lazily, and the searcher is disposed when the caller's loop finishes.
            using var mos = new ManagementObjectSearcher("SELECT Index, Model, Size FROM Win32_DiskDrive");
            foreach (ManagementObject mo in mos.Get())
            {
                // Convert.ToInt32 turns a null Index into 0, which PopulateDisksFiltered then
                // hides.
                int index = Convert.ToInt32(mo["Index"]);
                string model = Convert.ToString(mo["Model"]) ?? "Unknown";
                long size = 0;
                // A missing or unparsable size leaves 0.
                if (mo["Size"] != null) long.TryParse(mo["Size"].ToString(), out size);
                yield return new PhysicalDiskInfo(index, model, size);
            }
        }

        // Is the selected disk the current system (boot) disk?
        private static bool IsSystemDisk(int diskIndex) => _systemDiskIndexes.Value.Contains(diskIndex);

        

        // Enumerate logical volumes (drive letters) that belong to a given physical disk
        private static IEnumerable<LogicalVolumeInfo> EnumerateLogicalVolumesForDisk(int diskIndex)
        {
            // Maps a physical disk to its lettered volumes by walking disk to partitions and
            // partitions to logical disks in WMI. It falls back to every ready removable drive
            // when the walk finds nothing or WMI fails.
            var map = new List<LogicalVolumeInfo>();
            try
            {
                // Walk disk -> partitions (DiskDriveToDiskPartition) -> logical disks (LogicalDiskToPartition)
                string devId = "\\\\.\\PHYSICALDRIVE" + diskIndex;
                // The doubled braces in the interpolated string produce literal braces in the WQL
                // text; for disk 2 the object path is
                // Win32_DiskDrive.DeviceID='\\.\PHYSICALDRIVE2'.
                string diskToParts = $@"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{devId}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition";
                using var finder1 = new ManagementObjectSearcher(diskToParts);
                foreach (ManagementObject part in finder1.Get())
                {
                    string partId = part["DeviceID"]?.ToString() ?? "";
                    string partToVol = $@"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partId}'}} WHERE AssocClass = Win32_LogicalDiskToPartition";
                    using var finder2 = new ManagementObjectSearcher(partToVol);
                    foreach (ManagementObject ld in finder2.Get())
                    {
                        string letter = (ld["Name"]?.ToString() ?? "").Trim();   // e.g., "E:"
                        string fs = (ld["FileSystem"]?.ToString() ?? "").Trim();
                        string label = (ld["VolumeName"]?.ToString() ?? "").Trim();
                        // Partitions that have no drive letter are skipped.
                        if (string.IsNullOrWhiteSpace(letter)) continue;
                        map.Add(new LogicalVolumeInfo { Letter = letter, FileSystem = fs, Label = label });
                    }
                }
            }
            catch { /* WMI may fail on exotic setups */ }
            // The fallback drives are not tied to diskIndex, so a disk without lettered partitions
            // shows every ready removable volume instead.
            if (map.Count == 0)
                map.AddRange(EnumerateRemovableReadyLogicalDisks());
            // Removes C: and sorts by letter; for example, F: and D: come out as D:, F:.
            return map.Where(v => !string.Equals(v.Letter, "C:", StringComparison.OrdinalIgnoreCase))
                      .OrderBy(v => v.Letter, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists removable drives (DriveType 2) that have a letter and report ready; any WMI
        /// failure gives an empty list.
        /// </summary>
        private static IEnumerable<LogicalVolumeInfo> EnumerateRemovableReadyLogicalDisks()
        {
            var list = new List<LogicalVolumeInfo>();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT DeviceID, FileSystem, VolumeName, DriveType FROM Win32_LogicalDisk WHERE DriveType = 2");
                foreach (ManagementObject mo in searcher.Get())
                {
                    string letter = (mo["DeviceID"]?.ToString() ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(letter)) continue;
                    try
                    {
                        var di = new DriveInfo(letter + "\\");
                        if (!di.IsReady) continue;
                    }
                    catch { continue; }

                    list.Add(new LogicalVolumeInfo
                    {
                        Letter = letter,
                        FileSystem = (mo["FileSystem"]?.ToString() ?? "").Trim(),
                        Label = (mo["VolumeName"]?.ToString() ?? "").Trim()
                    });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Same as the removable query but for CD/optical drives (DriveType 5); these drives become
        /// the pseudo-disk entries and their volume list.
        /// </summary>
        private static IEnumerable<LogicalVolumeInfo> EnumerateOpticalReadyLogicalDisks()
        {
            var list = new List<LogicalVolumeInfo>();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT DeviceID, FileSystem, VolumeName, DriveType FROM Win32_LogicalDisk WHERE DriveType = 5");
                foreach (ManagementObject mo in searcher.Get())
                {
                    string letter = (mo["DeviceID"]?.ToString() ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(letter)) continue;
                    try
                    {
                        var di = new DriveInfo(letter + "\\");
                        if (!di.IsReady) continue;
                    }
                    catch { continue; }

                    list.Add(new LogicalVolumeInfo
                    {
                        Letter = letter,
                        FileSystem = (mo["FileSystem"]?.ToString() ?? "").Trim(),
                        Label = (mo["VolumeName"]?.ToString() ?? "").Trim()
                    });
                }
            }
            catch { }
            return list;
        }

        // Heuristic: find ESP among volumes on the same physical disk: first volume that has an \EFI folder
        private static LogicalVolumeInfo? FindEspVolumeOnDisk(int diskIndex)
        {
            // Returns the first volume, in letter order, with an EFI folder at its root, or null
            // if none has one. Because the list comes from EnumerateLogicalVolumesForDisk, its
            // removable-drive fallback can also be searched here.
            foreach (var v in EnumerateLogicalVolumesForDisk(diskIndex))
            {
                try
                {
                    // Look for \EFI folder marker
                    var root = v.Letter + "\\";
                    // A volume that throws while being probed is skipped by the catch, and the
                    // search moves on to the next one.
                    bool looksEsp = Directory.Exists(Path.Combine(root, "EFI")) ||
                        Directory.Exists(Path.Combine(root, "efi"));
                    if (!looksEsp) continue;
                    if (Directory.Exists(Path.Combine(root, "EFI", "Microsoft")) ||
                        Directory.Exists(Path.Combine(root, "EFI", "Boot")) ||
                        Directory.Exists(Path.Combine(root, "efi", "boot")))
                    {
                        return v;
                    }

                    // Fallback: any volume with \EFI
                    return v;
                }
                catch { }
            }
            // Null makes the caller log "ESP not found" and continue.
            return null;
        }

        // ===== UI helpers =====
        private void Log(string text)
        {
            // Invoke is synchronous, so a worker-thread log call waits until the UI thread has
            // appended the line, which keeps lines in order.
            if (InvokeRequired) { Invoke((Action)(() => Log(text))); return; }
            // Adds CRLF only when it is missing; for example, "abc" becomes "abc\r\n", while
            // "abc\r\n" is unchanged.
            txtLog.AppendText(text + (text.EndsWith("\r\n") ? "" : "\r\n"));
        }
        private void LogInfo(string t) => Log("[INFO] " + t);
        private void LogWarn(string t) => Log("[WARN] " + t);
        private void LogErr(string t) => Log("[ERROR] " + t);
        private void LogSuccess(string t) => Log("[OK] " + t);
        private void AppendLog(string line) => Log(line);

        // ===== Model + Admin helpers =====
        public sealed class LogicalVolumeInfo
        {
            /// <summary>
            /// Display is used in the log, while ToString, which adds the file system, is what the
            /// combo box shows.
            /// </summary>
            public string Display => $"{Letter}  {Label}".Trim();
            public override string ToString() => $"{Letter}  {Label}  [{FileSystem}]";
            public string Letter { get; set; } = "";
            public string FileSystem { get; set; } = "";
            public string Label { get; set; } = "";
        }

        public sealed class PhysicalDiskInfo
        {
            public PhysicalDiskInfo(int index, string model, long sizeBytes)
            {
                Index = index;
                Model = model;
                SizeBytes = sizeBytes;
            }

            /// <summary>
            /// Shows the size in units of 1024³ bytes to one decimal; for example, 500107862016
            /// bytes shows as 465.8 GB.
            /// </summary>
            public string Friendly => $"{Model}  ({SizeBytes / (1024.0 * 1024 * 1024):0.0} GB)";
            public override string ToString() => $"#{Index}  {Friendly}";
            public int Index { get; }
            public string Model { get; }
            public long SizeBytes { get; }
        }

        /// <summary>
        /// Maps C: to its partitions and then to the disk drives behind them, collecting every disk
        /// index found. Any WMI failure leaves the set empty, and Lazy runs the walk only once.
        /// </summary>
        private static readonly Lazy<HashSet<int>> _systemDiskIndexes = new Lazy<HashSet<int>>(() =>
        {
            var set = new HashSet<int>();
            try
            {
                using var mosLogical = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk WHERE DeviceID='C:'");
                foreach (ManagementObject ld in mosLogical.Get())
                {
                    // Falls back to "C:" if WMI returns no DeviceID.
                    string devId = ld["DeviceID"]?.ToString() ?? "C:";
                    string assoc = $@"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{devId}'}} WHERE AssocClass=Win32_LogicalDiskToPartition";
                    using var mosParts = new ManagementObjectSearcher(assoc);
                    foreach (ManagementObject part in mosParts.Get())
                    {
                        string partId = part["DeviceID"]?.ToString() ?? "";
                        string toDisk = $@"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partId}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition";
                        using var mosDiskRel = new ManagementObjectSearcher(toDisk);
                        foreach (ManagementObject diskRel in mosDiskRel.Get())
                        {
                            // Only indexes that parse as integers are added.
                            if (diskRel["Index"] != null && int.TryParse(diskRel["Index"].ToString(), out int idx)) set.Add(idx);
                        }
                    }
                }
            }
            catch { }
            return set;
        });

        /// <summary>
        /// Reports whether the current Windows token is in the Administrators role; under UAC an
        /// unelevated admin account reports false. Any exception also gives false.
        /// </summary>
        private static bool IsAdministrator()
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                var p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // =========== Layout Tool Begin ===========

        private Control? _nudgeTarget = null;

        /// <summary>
        /// Attaches a MouseDown handler to the given control and to everything beneath it at setup
        /// time only, so controls added later get none. The handler stores the target even while
        /// edit mode is off, but RedrawSelectionFrame draws nothing then.
        /// </summary>
        private void RegisterNudgeHandlersRecursively(Control root)
        {
            // Select on mouse down
            root.MouseDown += (_, __) => SetNudgeTarget(root);

            // Also register on descendants (only leaf children won't bubble, so register explicitly)
            foreach (Control child in root.Controls)
                RegisterNudgeHandlersRecursively(child);
        }

        // Deepest safe hit-test with absolute coords
        private static Control GetDeepestChildAtPointSafe(Control parent, Point pt)
        {
            // The point is in the parent's client coordinates, and each level converts it to the
            // child's coordinates by subtracting Left and Top; for example, (200,100) over a child
            // at (150,88) becomes (50,12). The deepest hit is returned, or the parent if nothing
            // is under the point.
            var hit = parent.GetChildAtPoint(pt);
            if (hit == null) return parent;

            while (true)
            {
                var localPt = new Point(pt.X - hit.Left, pt.Y - hit.Top);
                var deeper = hit.GetChildAtPoint(localPt);
                if (deeper == null) break;
                pt = localPt;
                hit = deeper;
            }
            return hit;
        }

        
        /// <summary>
        /// Records the target and redraws the frame, which only appears while edit mode is on.
        /// </summary>
        private void SetNudgeTarget(Control c)
        {
            _nudgeTarget = c;

            // draw highlight
            RedrawSelectionFrame(c);
        }


        /// <summary>
        /// Screen rectangle of the frame currently drawn; Empty means nothing is drawn.
        /// </summary>
        private Rectangle _lastFrame = Rectangle.Empty;

        /// <summary>
        /// Always erases the old frame first, then draws a new one only when edit mode is on and a
        /// control is given, so passing null only erases.
        /// </summary>
        private void RedrawSelectionFrame(Control? c)
        {
            // erase previous
            if (_lastFrame != Rectangle.Empty)
            {
                ControlPaint.DrawReversibleFrame(
                    _lastFrame,
                    Color.Black,
                    FrameStyle.Dashed
                );
                _lastFrame = Rectangle.Empty;
            }

            if (!_layoutEditEnabled || c == null)
                return;

            // compute rectangle in SCREEN coordinates
            var r = c.RectangleToScreen(new Rectangle(Point.Empty, c.Size));
            // Grows the rectangle by 2 px on each side so the outline sits just outside the
            // control; a 100x30 control gets a 104x34 frame starting 2 px up and to the left.
            r.Inflate(2, 2);

            ControlPaint.DrawReversibleFrame(
                r,
                Color.Black,
                FrameStyle.Dashed
            );

            _lastFrame = r;
        }


        // =========== Layout Tool nudge control and edit enabled states =======
        // Track which control is currently manipulated by the layout tool
        // Edit-mode toggle: Ctrl+E; off at start, so keys reach the focused control
        private bool _layoutEditEnabled = false;

        /// <summary>
        /// Ctrl+E is checked first so it works in either mode. While edit mode is off, every other
        /// key goes straight to base processing, so Tab, arrows and the shortcuts below reach the
        /// focused control as usual.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ================= EDIT MODE TOGGLE =================
        if (keyData == (Keys.Control | Keys.E))
        {
            _layoutEditEnabled = !_layoutEditEnabled;

            if (SHOW_LAYOUT_LOG)
                AppendLog($"Layout tool {(_layoutEditEnabled ? "ENABLED" : "DISABLED")}");

            RedrawSelectionFrame(_layoutEditEnabled ? _nudgeTarget : null);
            return true;
        }

        if (!_layoutEditEnabled)
            return base.ProcessCmdKey(ref msg, keyData);

        // ===== Arrow / Ctrl+Arrow nudge handling (panel → margin, auto-size → off) =====
        if (_layoutEditEnabled &&
            _nudgeTarget != null &&
            ((keyData & Keys.KeyCode) == Keys.Left ||
            (keyData & Keys.KeyCode) == Keys.Right ||
            (keyData & Keys.KeyCode) == Keys.Up ||
            (keyData & Keys.KeyCode) == Keys.Down))
        {
            // Shift gives a 10 px step, otherwise 1 px; for example, Ctrl+Shift+Right widens the
            // control by 10.
            int step = (keyData & Keys.Shift) == Keys.Shift ? 10 : 1;
            bool ctrl = (keyData & Keys.Control) == Keys.Control;

            bool handled = false;

            var parent = _nudgeTarget.Parent;
            // Controls that are docked or inside flow or table panels get their position from the
            // layout, so moving them changes Margin instead of Left and Top.
            bool inPanel =
                parent is TableLayoutPanel ||
                parent is FlowLayoutPanel ||
                _nudgeTarget.Dock != DockStyle.None;

            // MOVE (no Ctrl): TableLayoutPanel / FlowLayoutPanel -> Margin, otherwise Left/Top
            if (!ctrl)
            {
                if (inPanel)
                {
                    var m = _nudgeTarget.Margin;
                    // Each margin side stops at 0 when reduced and has no upper limit.
                    if ((keyData & Keys.KeyCode) == Keys.Left) { m = new Padding(Math.Max(0, m.Left - step), m.Top, m.Right, m.Bottom); handled = true; }
                    if ((keyData & Keys.KeyCode) == Keys.Right) { m = new Padding(m.Left + step, m.Top, m.Right, m.Bottom); handled = true; }
                    if ((keyData & Keys.KeyCode) == Keys.Up) { m = new Padding(m.Left, Math.Max(0, m.Top - step), m.Right, m.Bottom); handled = true; }
                    if ((keyData & Keys.KeyCode) == Keys.Down) { m = new Padding(m.Left, m.Top + step, m.Right, m.Bottom); handled = true; }
                    _nudgeTarget.Margin = m;
                }
                else
                {
                    // Left and Top are not clamped, so a control can be moved partly outside its
                    // parent.
                    if ((keyData & Keys.KeyCode) == Keys.Left) { _nudgeTarget.Left -= step; handled = true; }
                    if ((keyData & Keys.KeyCode) == Keys.Right) { _nudgeTarget.Left += step; handled = true; }
                    if ((keyData & Keys.KeyCode) == Keys.Up) { _nudgeTarget.Top -= step; handled = true; }
                    if ((keyData & Keys.KeyCode) == Keys.Down) { _nudgeTarget.Top += step; handled = true; }
                }
            }
            // RESIZE (Ctrl): always change Width/Height; if AutoSize is ON, turn it OFF silently
            else
            {
                bool resizeHandled =
                    (keyData & Keys.KeyCode) == Keys.Left ||
                    (keyData & Keys.KeyCode) == Keys.Right ||
                    (keyData & Keys.KeyCode) == Keys.Up ||
                    (keyData & Keys.KeyCode) == Keys.Down;

                if (resizeHandled)
                {
                    // If the control supports AutoSize, switch it off so sizes stick
                    try
                    {
                        // Reflection lets this work for any control type; while AutoSize is on,
                        // the control keeps taking its preferred size and the new size would not
                        // hold.
                        var autoSizeProp = _nudgeTarget.GetType().GetProperty("AutoSize");
                        if (autoSizeProp != null && autoSizeProp.CanRead && autoSizeProp.CanWrite &&
                            autoSizeProp.PropertyType == typeof(bool))
                        {
                            bool isAuto = (bool)autoSizeProp.GetValue(_nudgeTarget)!;
                            if (isAuto) autoSizeProp.SetValue(_nudgeTarget, false);
                        }
                    }
                    catch { /* ignore; fallback to plain resize */ }

                    // Apply resize in any direction
                    if ((keyData & Keys.KeyCode) == Keys.Left) { _nudgeTarget.Width = Math.Max(1, _nudgeTarget.Width - step); }
                    // Width and height never shrink below 1 px.
                    if ((keyData & Keys.KeyCode) == Keys.Right) { _nudgeTarget.Width += step; }
                    if ((keyData & Keys.KeyCode) == Keys.Up) { _nudgeTarget.Height = Math.Max(1, _nudgeTarget.Height - step); }
                    if ((keyData & Keys.KeyCode) == Keys.Down) { _nudgeTarget.Height += step; }

                    handled = true;
                }
            }

            if (handled)
            {
                // The frame is redrawn after each change so it follows the new bounds.
                RedrawSelectionFrame(_nudgeTarget);
                return true;
            }
        }

        // ===== Arrow / Ctrl nudge handling =====
        if (_layoutEditEnabled &&
            _nudgeTarget != null &&
            ((keyData & Keys.KeyCode) == Keys.Left ||
            (keyData & Keys.KeyCode) == Keys.Right ||
            (keyData & Keys.KeyCode) == Keys.Up ||
            (keyData & Keys.KeyCode) == Keys.Down))
        {
            // Arrow handling: without Ctrl the control moves by Left and Top, with Ctrl it
            // resizes; Shift makes the step 10 px.
            int step = (keyData & Keys.Shift) == Keys.Shift ? 10 : 1;
            bool ctrl = (keyData & Keys.Control) == Keys.Control;

            bool handled = false;

            // FORCE Normal mode (Left/Top)
            if (!ctrl)
            {
                if ((keyData & Keys.KeyCode) == Keys.Left) { _nudgeTarget.Left -= step; handled = true; }
                if ((keyData & Keys.KeyCode) == Keys.Right) { _nudgeTarget.Left += step; handled = true; }
                if ((keyData & Keys.KeyCode) == Keys.Up) { _nudgeTarget.Top -= step; handled = true; }
                if ((keyData & Keys.KeyCode) == Keys.Down) { _nudgeTarget.Top += step; handled = true; }
            }
            // FORCE Resize mode (Width/Height)
            else
            {
                if ((keyData & Keys.KeyCode) == Keys.Left) { _nudgeTarget.Width = Math.Max(1, _nudgeTarget.Width - step); handled = true; }
                if ((keyData & Keys.KeyCode) == Keys.Right) { _nudgeTarget.Width += step; handled = true; }
                if ((keyData & Keys.KeyCode) == Keys.Up) { _nudgeTarget.Height = Math.Max(1, _nudgeTarget.Height - step); handled = true; }
                if ((keyData & Keys.KeyCode) == Keys.Down) { _nudgeTarget.Height += step; handled = true; }
            }

            if (handled)
            {
                RedrawSelectionFrame(_nudgeTarget);
                return true;
            }
        }

        // ===== Tab / Shift+Tab cycling (arrows untouched) =====
        if (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift))
        {
            // Collect all controls in order
            var all = GetAllControlsInTabOrder(this).ToList();
            // The list always includes the root, so the count is at least 1 here.
            if (all.Count == 0) return true;

            // IndexOf gives -1 for a target not in the list, and Math.Max turns that into 0. With
            // 16 entries, Tab from index 15 wraps to 0 and Shift+Tab from 0 goes to 15.
            int i = Math.Max(0, all.IndexOf(_nudgeTarget ?? this));
            int next = (keyData == Keys.Tab) ? (i + 1) % all.Count : (i - 1 + all.Count) % all.Count;

            SetNudgeTarget(all[next]);
            return true;
        }

        // Ctrl+T: toggle AutoSize on selected Label / CheckBox / GroupBox
        else if (keyData == (Keys.Control | Keys.T) && _nudgeTarget != null)
        {
            // Only Label, CheckBox and GroupBox have their AutoSize toggled; for any other type
            // the key is still consumed and only the frame is redrawn.
            if (_nudgeTarget is Label labelTarget)
            {
                labelTarget.AutoSize = !labelTarget.AutoSize;
            }
            else if (_nudgeTarget is CheckBox checkboxTarget)
            {
                checkboxTarget.AutoSize = !checkboxTarget.AutoSize;
            }
            else if (_nudgeTarget is GroupBox groupBoxTarget)
            {
                groupBoxTarget.AutoSize = !groupBoxTarget.AutoSize;
            }
            RedrawSelectionFrame(_nudgeTarget);
            return true;
        }

        // Ctrl+M: shrink selected Label to its PreferredSize
        else if (keyData == (Keys.Control | Keys.M))
        {
            // Only a Label is shrunk; for any other target, Ctrl+M falls through to the later
            // checks and then to base processing.
            if (_nudgeTarget is Label l)
            {
                l.AutoSize = false;
                var s = l.PreferredSize;
                l.Width = s.Width; l.Height = s.Height;
                if (SHOW_LAYOUT_LOG)
                    AppendLog($"Shrunk Label '{l.Name}' to PreferredSize {s.Width}x{s.Height}");
                RedrawSelectionFrame(l);
                return true;
            }
        }

        // Ctrl+Shift+R: stretch selected control so its right edge meets the form's right edge (12px margin)
        if (keyData == (Keys.Control | Keys.Shift | Keys.R))
        {
            if (_nudgeTarget != null)
            {
                // For example, with a client width of 1024 and Left at 150, the width becomes 1024
                // - 12 - 150 = 862. If the control starts past that edge, its width is left alone
                // but the key is still consumed.
                const int margin = 12;
                int clientRight = this.ClientSize.Width - margin;
                int maxWidth = clientRight - _nudgeTarget.Left;
                if (maxWidth > 0)
                {
                    _nudgeTarget.Width = maxWidth;
                    RedrawSelectionFrame(_nudgeTarget);
                }
                return true;
            }
        }

            // === Ctrl + Alt + Arrows: RESIZE (ignores TabIndex routing) ===
            if (_nudgeTarget != null &&
                (keyData & Keys.Control) == Keys.Control &&
                (keyData & Keys.Alt) == Keys.Alt)
            {
                // This Ctrl+Alt resize uses a Shift step of 5 px instead of 10.
                int step = (keyData & Keys.Shift) == Keys.Shift ? 5 : 1;

                int dw = 0, dh = 0;
                if ((keyData & Keys.KeyCode) == Keys.Left) dw = -step;
                else if ((keyData & Keys.KeyCode) == Keys.Right) dw = step;
                else if ((keyData & Keys.KeyCode) == Keys.Up) dh = -step;
                else if ((keyData & Keys.KeyCode) == Keys.Down) dh = step;

                if (dw != 0 || dh != 0)
                {
                    _nudgeTarget.Width = Math.Max(1, _nudgeTarget.Width + dw);
                    _nudgeTarget.Height = Math.Max(1, _nudgeTarget.Height + dh);
                    RedrawSelectionFrame(_nudgeTarget);
                    return true;
                }
            }

            // === Alt + Arrows (no Ctrl): MOVE (ignores TabIndex routing) ===
            if (_nudgeTarget != null &&
                (keyData & Keys.Alt) == Keys.Alt &&
                (keyData & Keys.Control) != Keys.Control)
            {
                // This Alt move also uses a Shift step of 5 px, and ignores keys that include
                // Ctrl.
                int step = (keyData & Keys.Shift) == Keys.Shift ? 5 : 1;

                int dx = 0, dy = 0;
                if ((keyData & Keys.KeyCode) == Keys.Left) dx = -step;
                else if ((keyData & Keys.KeyCode) == Keys.Right) dx = step;
                else if ((keyData & Keys.KeyCode) == Keys.Up) dy = -step;
                else if ((keyData & Keys.KeyCode) == Keys.Down) dy = step;

                if (dx != 0 || dy != 0)
                {
                    _nudgeTarget.Left += dx;
                    _nudgeTarget.Top += dy;
                    RedrawSelectionFrame(_nudgeTarget);
                    return true;
                }
            }

            // Any key not handled above gets normal form processing.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // ---- Helpers ----
        // Deep enumerate controls in TabIndex order (recursively) and include the root container last
        private static IEnumerable<Control> GetAllControlsInTabOrder(Control root)
        {
            // Lists controls in pre-order: at each level the children are sorted by TabIndex and
            // each child is followed by its own descendants, and the root comes last. OrderBy is
            // stable, so controls with equal TabIndex keep their collection order.
            var list = new List<Control>();

            void Visit(Control p)
            {
                var ordered = p.Controls.Cast<Control>().OrderBy(c => c.TabIndex);
                foreach (var child in ordered)
                {
                    list.Add(child);
                    Visit(child);
                }
            }

            Visit(root);
            list.Add(root); // ensure container is also included
            return list;
        }

        // =========== Layout Tool End ===========

    }
}
