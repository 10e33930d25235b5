// Stand-in for Windows' WMI (System.Management), which only Windows has.
// It answers the two queries LameBench makes from Linux's sysfs CPU topology,
// /sys/devices/system/cpu/cpu<N>/topology/ (physical_package_id, core_id).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private const string CPU_ROOT = "/sys/devices/system/cpu";
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// Returns plain dictionaries keyed by property name, whereas System.Management returns a
        /// ManagementObjectCollection of ManagementObject.
        /// </summary>
        public List<Dictionary<string, object>> Get()
        {
            // one logical processor per cpu<N> folder, grouped by its physical package
            var cpus = Directory.GetDirectories(CPU_ROOT)
                .Where(dir => Regex.IsMatch(Path.GetFileName(dir), @"^cpu\d+$"))
                .ToList();
            var packages = cpus.GroupBy(dir => ReadTopology(dir, "physical_package_id")).ToList();

            switch (queryString)
            {
                case "Select * from Win32_ComputerSystem":
                    return new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>
                        {
                            ["NumberOfProcessors"] = packages.Count,
                            ["NumberOfLogicalProcessors"] = cpus.Count
                        }
                    };
                case "Select * from Win32_Processor":
                    return packages.Select(package => new Dictionary<string, object>
                    {
                        ["NumberOfCores"] = package.Select(dir => ReadTopology(dir, "core_id")).Distinct().Count()
                    }).ToList();
                default:
                    // Any other query throws here, unlike WMI, which runs any valid WQL query.
                    throw new NotSupportedException($"The WMI stand-in does not answer: {queryString}");
            }
        }

        private static string ReadTopology(string cpuDir, string name)
        {
            return File.ReadAllText(Path.Combine(cpuDir, "topology", name)).Trim();
        }
    }
}
