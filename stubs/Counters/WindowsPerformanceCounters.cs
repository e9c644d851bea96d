// Stand-in for Windows' Memory and LogicalDisk performance counter categories, which Mono lacks
// (it reads them as 0). The host calls it before the manager starts: it publishes given values
// under Windows' category, counter and instance names as Mono custom counters. Mono keeps one
// value per counter of a custom category, whatever the instance name, so every disk reads the
// values published last.
using System.Diagnostics;

namespace Stubs
{
    public static class WindowsPerformanceCounters
    {
        /// <summary>
        /// The LogicalDisk counters that DiskPerformanceMonitor reads, in the order that
        /// PublishLogicalDisk takes their values.
        /// </summary>
        public static readonly string[] LogicalDiskCounters =
        {
            "Avg. Disk Bytes/Read", "Avg. Disk Bytes/Write", "Avg. Disk Read Queue Length",
            "Avg. Disk Write Queue Length", "Avg. Disk sec/Read", "Avg. Disk sec/Write"
        };

        public static void PublishAvailableMBytes(long availableMBytes)
        {
            Publish("Memory", PerformanceCounterCategoryType.SingleInstance, new string[] { "Available MBytes" }, "", availableMBytes);
        }

        public static void PublishLogicalDisk(string instanceName, params long[] values)
        {
            Publish("LogicalDisk", PerformanceCounterCategoryType.MultiInstance, LogicalDiskCounters, instanceName, values);
        }

        /// <summary>
        /// A category is created once, with all of its counters; each value is then written to the
        /// counter's instance.
        /// </summary>
        private static void Publish(string category, PerformanceCounterCategoryType type, string[] counters, string instanceName, params long[] values)
        {
            if (!PerformanceCounterCategory.Exists(category))
            {
                CounterCreationDataCollection creationData = new CounterCreationDataCollection();
                foreach (string counter in counters)
                    creationData.Add(new CounterCreationData(counter, counter, PerformanceCounterType.NumberOfItems64));
                PerformanceCounterCategory.Create(category, category, type, creationData);
            }

            for (int i = 0; i < counters.Length; i++)
            {
                using (PerformanceCounter counter = new PerformanceCounter(category, counters[i], instanceName, false))
                {
                    counter.RawValue = values[i];
                }
            }
        }
    }
}
