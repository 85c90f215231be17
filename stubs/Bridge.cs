// Stand-in for the host detection engine's Bridge libraries that the detector is handed or calls.
using Bridge.Entities;
using System;
using System.Collections.Generic;

namespace Bridge.Entities
{
    /// <summary>
    /// What a file was found to be; a new Verdict, IsMalicious null, means nothing was found.
    /// </summary>
    public class Verdict
    {
        public bool? IsMalicious;
    }

    public record DetectionVerdict(UInt64 NotificationId, Verdict Verdict);

    public class FileSystemNotification
    {
        public UInt64 Id;
        public string FilePath;
    }

    public class SupportedTypes
    {
        public long MaxFileSize;
        public IEnumerable<string> EligibleExts;
    }
}

namespace Bridge.Services.DAF
{
    public interface IDetector
    {
        void Start(IDetectionEngine engineIFace);
        void Stop();
        void OnNotification(FileSystemNotification notification);
    }

    public interface IDetectorCancellationAware
    {
        void OnNotificationCancelled(UInt64 notificationId);
    }

    public interface IDetectionEngine
    {
        void RegisterDetector(IDetector detector);
        void UnregisterDetector();
        void SetSupportedTypes(SupportedTypes types);
        void SubmitVerdict(DetectionVerdict verdict);
        Action<DetectionVerdict> GetFinalVerdictDelegate();
    }
}

namespace Bridge.Common.Configuration
{
    public class TePolicy
    {
        public bool? Enable_te;
        public FileMonitoringPolicy FileMonitoring = new();
    }

    public class FileMonitoringPolicy
    {
        public bool? FileMonitorEnabled;
    }

    public static class PolicyService
    {
        public static TePolicy TEPolicy = new();
        public static bool IsTeLicenseCheckEnabled { get; private set; } = true;
        public static List<string> FileMonitoringFileExtensions = new();
        public static long MaxMonitoringFileSize;
        public static event Action OnTePolicyChange;

        /// <summary>
        /// Stores a new policy, as the host does.
        /// </summary>
        public static void ApplyPolicy(bool? enableTe, bool? fileMonitorEnabled, List<string> extensions, long maxFileSize, bool teLicenseCheck = true)
        {
            TEPolicy.Enable_te = enableTe;
            TEPolicy.FileMonitoring.FileMonitorEnabled = fileMonitorEnabled;
            FileMonitoringFileExtensions = extensions;
            MaxMonitoringFileSize = maxFileSize;
            IsTeLicenseCheckEnabled = teLicenseCheck;
            OnTePolicyChange?.Invoke();
        }
    }

    /// <summary>
    /// Stands in for the licence server, so it always refuses: nothing raises OnGoodLicense.
    /// </summary>
    public class LicenseHolder
    {
        public event Action<string, TimeSpan> OnGoodLicense;
        public event Action<string, TimeSpan> OnBadLicense;
        public string License = "";

        public void CheckLicense() => OnBadLicense?.Invoke("", TimeSpan.Zero);
    }

    public static class LicenseService
    {
        public static LicenseHolder licenseHolder = new();
        public static bool IsLicenseOverriden => false;
    }

    public class SettingsProvider
    {
        public static SettingsProvider Instance = new();
        public bool AutomationEnabled;
    }
}

namespace Bridge.Services.Telemetry
{
    public class TelemetryTypes
    {
        public enum TelemetryInformation { TE_License_Change }
    }

    public static class TelemetryHandler
    {
        public static void PostTelemetry(TelemetryTypes.TelemetryInformation type, params object[] fields) =>
            Console.WriteLine("Telemetry {0}: {1}", type, string.Join(", ", fields));
    }
}
