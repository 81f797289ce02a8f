/*
 * Holds the settings each REST provider queue reads: API path, queue size, upload-interval bounds
 * and retry flag. A base class lays a policy section over per-queue defaults. Each queue class
 * passes its fixed API path and a size of 100 to that base. Its parameterless constructor gives
 * pure defaults, and its section constructor copies the section. PolicyQueuePolicy has no section
 * constructor, so it always keeps its defaults.
 */
namespace Torritix.Genoa.Agent.Plugin.Common.Policy
{
    /// <summary>
    /// A REST provider queue's policy.
    /// </summary>
    public interface IRestProviderQueuePolicy
    {
        string Api { get; }
        int QueueSize { get; }
        int MinUploadIntervalSeconds { get; }
        int MaxUploadIntervalSeconds { get; }
        bool EnableRetry { get; }
    }

    /// <summary>
    /// A queue's defaults, with what a policy section sets over them.
    /// </summary>
    public abstract class RestProviderQueuePolicy : IRestProviderQueuePolicy
    {
        /// <summary>
        /// With a null section, intervals are 0 and retry is on. With a section, every value-type
        /// setting comes from it, even 0 or false: a section with QueueSize 0 gives 0, not 100.
        /// Only Api falls back by itself, when the section's Api is null.
        /// </summary>
        protected RestProviderQueuePolicy(string api, int queueSize, IRestProviderQueuePolicy section)
        {
            Api = section?.Api ?? api;
            QueueSize = section?.QueueSize ?? queueSize;
            MinUploadIntervalSeconds = section?.MinUploadIntervalSeconds ?? 0;
            MaxUploadIntervalSeconds = section?.MaxUploadIntervalSeconds ?? 0;
            EnableRetry = section?.EnableRetry ?? true;
        }

        public string Api { get; set; }
        public int QueueSize { get; set; }
        public int MinUploadIntervalSeconds { get; set; }
        public int MaxUploadIntervalSeconds { get; set; }
        public bool EnableRetry { get; set; }
    }

    public class PolicyQueuePolicy : RestProviderQueuePolicy
    {
        public PolicyQueuePolicy() : base("api/policy", 100, null)
        {
        }
    }

    public class InventoryQueuePolicy : RestProviderQueuePolicy
    {
        /// <summary>
        /// JsonConvert builds a section through this constructor before setting what the JSON
        /// names, so omitted settings already hold defaults.
        /// </summary>
        public InventoryQueuePolicy() : this(null)
        {
        }

        public InventoryQueuePolicy(InventoryQueuePolicy section) : base("api/inventory", 100, section)
        {
        }
    }

    public class ConnectedDevicesQueuePolicy : RestProviderQueuePolicy
    {
        public ConnectedDevicesQueuePolicy() : this(null)
        {
        }

        public ConnectedDevicesQueuePolicy(ConnectedDevicesQueuePolicy section) : base("api/connected-devices", 100, section)
        {
        }
    }

    public class CrashDumpAnalysisQueuePolicy : RestProviderQueuePolicy
    {
        public CrashDumpAnalysisQueuePolicy() : this(null)
        {
        }

        public CrashDumpAnalysisQueuePolicy(CrashDumpAnalysisQueuePolicy section) : base("api/crash-dump-analysis", 100, section)
        {
        }
    }

    public class ExceptionReportingQueuePolicy : RestProviderQueuePolicy
    {
        public ExceptionReportingQueuePolicy() : this(null)
        {
        }

        public ExceptionReportingQueuePolicy(ExceptionReportingQueuePolicy section) : base("api/exception-reporting", 100, section)
        {
        }
    }
}
