// Stand-in for Windows' System.Management (WMI), which cannot be had off Windows. It holds only the
// members that ArchiveWizardForm calls, and answers its WQL queries from this machine's /sys/block
// and /proc/mounts: disks as Win32_DiskDrive, their partitions as Win32_DiskPartition, mounts as
// Win32_LogicalDisk (the root mount "/" as C:), joined by the two association classes.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(string className, Dictionary<string, object> properties)
        {
            ClassName = className;
            _properties = properties;
        }

        internal string ClassName { get; }

        /// <summary>
        /// A property that is not set gives null in this stub, while the real ManagementBaseObject
        /// indexer throws ManagementException ("Not found").
        /// </summary>
        public object? this[string propertyName] => _properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) => _objects = objects;

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        /// <summary>
        /// Disposing does nothing here; the real collection releases the WMI objects it holds.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query) => _query = query;

        public ManagementObjectCollection Get() => new ManagementObjectCollection(new Machine().Query(_query));

        public void Dispose() { }
    }

    /// <summary>This machine's disks, partitions and mounts, read afresh for each query.</summary>
    internal sealed class Machine
    {
        private readonly List<ManagementObject> _objects = new List<ManagementObject>();
        private readonly List<(string assocClass, ManagementObject a, ManagementObject b)> _links = new List<(string, ManagementObject, ManagementObject)>();

        internal Machine()
        {
            var devices = Directory.GetDirectories("/sys/block").Select(Path.GetFileName).ToList();
            // Windows shows a mounted image as a DVD drive, so a read-only device counts as a CD too.
            bool IsCd(string dev) => dev.StartsWith("sr") || Sys(dev, "ro") == "1";

            // Each block device and partition, by its /dev name, to the device that holds it.
            var partitionsOf = devices.ToDictionary(d => d, d => Partitions(d).ToList());
            var owner = new Dictionary<string, string>();
            var partitionObjects = new Dictionary<string, ManagementObject>();
            foreach (string dev in devices)
            {
                owner[dev] = dev;
                foreach (string part in partitionsOf[dev]) owner[part] = dev;
            }

            var disks = devices.Where(d => long.TryParse(Sys(d, "size"), out long n) && n > 0 && !IsCd(d))
                               .OrderBy(d => d.StartsWith("loop") ? 1 : 0).ThenBy(d => d, StringComparer.Ordinal).ToList();
            for (int index = 0; index < disks.Count; index++)
            {
                string dev = disks[index];
                var disk = Add("Win32_DiskDrive", new Dictionary<string, object>
                {
                    ["Index"] = index,
                    ["DeviceID"] = @"\\.\PHYSICALDRIVE" + index,
                    ["Model"] = Sys(dev, "device/model") is string model && model != "" ? model : dev,
                    ["Size"] = long.Parse(Sys(dev, "size")) * 512
                });
                // A disk with no partition table is its own single partition.
                var parts = partitionsOf[dev].DefaultIfEmpty(dev).ToList();
                for (int p = 0; p < parts.Count; p++)
                {
                    var partition = Add("Win32_DiskPartition", new Dictionary<string, object> { ["DeviceID"] = $"Disk #{index}, Partition #{p}" });
                    _links.Add(("Win32_DiskDriveToDiskPartition", disk, partition));
                    partitionObjects[parts[p]] = partition;
                }
            }

            foreach (string line in File.ReadAllLines("/proc/mounts"))
            {
                string[] f = line.Split(' ');
                if (f.Length < 3 || !f[0].StartsWith("/dev/")) continue;
                string dev = f[0].Substring("/dev/".Length);
                if (!owner.TryGetValue(dev, out string holder)) continue;
                string name = f[1] == "/" ? "C:" : f[1].Replace("\\040", " ");
                var volume = Add("Win32_LogicalDisk", new Dictionary<string, object>
                {
                    ["Name"] = name,
                    ["DeviceID"] = name,
                    ["FileSystem"] = f[2],
                    ["VolumeName"] = Label(f[0]),
                    ["DriveType"] = IsCd(holder) ? 5u : Sys(holder, "removable") == "1" ? 2u : 3u
                });
                if (partitionObjects.TryGetValue(dev, out var partition)) _links.Add(("Win32_LogicalDiskToPartition", partition, volume));
            }
        }

        /// <summary>
        /// Answers "SELECT … FROM Class [WHERE Property = value]" and
        /// "ASSOCIATORS OF {Class.DeviceID='id'} WHERE AssocClass = Link".
        /// </summary>
        internal List<ManagementObject> Query(string query)
        {
            // Only this ASSOCIATORS OF form is matched, with the source picked by DeviceID alone;
            // further WHERE keys that WMI accepts, such as ResultClass or Role, are not read.
            var assoc = Regex.Match(query, @"ASSOCIATORS\s+OF\s+\{(\w+)\.DeviceID='([^']*)'\}\s+WHERE\s+AssocClass\s*=\s*(\w+)", RegexOptions.IgnoreCase);
            if (assoc.Success)
            {
                bool Is(ManagementObject o) => o.ClassName.Equals(assoc.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(o["DeviceID"] as string, assoc.Groups[2].Value, StringComparison.OrdinalIgnoreCase);
                return _links.Where(l => l.assocClass.Equals(assoc.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
                             .SelectMany(l => Is(l.a) ? new[] { l.b } : Is(l.b) ? new[] { l.a } : new ManagementObject[0])
                             .ToList();
            }

            // Only one equality test in WHERE is understood, where real WQL also takes AND, OR and
            // LIKE. The selected property list is ignored, so every property comes back.
            var select = Regex.Match(query, @"FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?\s*)?$", RegexOptions.IgnoreCase);
            // A query that neither pattern matches throws ArgumentException here, whereas WMI
            // reports an invalid query as ManagementException when the results are read.
            if (!select.Success) throw new ArgumentException("Unsupported query: " + query);
            return _objects.Where(o => o.ClassName.Equals(select.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                                       && (!select.Groups[2].Success || string.Equals(Convert.ToString(o[select.Groups[2].Value]), select.Groups[3].Value, StringComparison.OrdinalIgnoreCase)))
                           .ToList();
        }

        private ManagementObject Add(string className, Dictionary<string, object> properties)
        {
            var o = new ManagementObject(className, properties);
            _objects.Add(o);
            return o;
        }

        private static string Sys(string dev, string file)
        {
            string path = Path.Combine("/sys/block", dev, file);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        // Partition subfolders of a device, in partition order.
        private static IEnumerable<string> Partitions(string dev) =>
            Directory.GetDirectories(Path.Combine("/sys/block", dev))
                     .Where(d => File.Exists(Path.Combine(d, "partition")))
                     .OrderBy(d => int.Parse(File.ReadAllText(Path.Combine(d, "partition")).Trim()))
                     .Select(Path.GetFileName);

        private static string Label(string devicePath)
        {
            try
            {
                using var blkid = Process.Start(new ProcessStartInfo("blkid", "-s LABEL -o value " + devicePath)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                string label = blkid.StandardOutput.ReadToEnd().Trim();
                blkid.WaitForExit();
                return label;
            }
            catch (Exception) { return ""; }
        }
    }
}
