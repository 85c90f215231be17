/*
 * Tests the TESBAServiceConnector detector against RecordingEngine, which stores what the detector
 * hands it by notification id. Each test applies a policy, starts the detector, notifies files and
 * checks the fast and final verdicts or the registration state. The statics that tests change
 * (EPSHelper modes, automation) are reset in the constructor. Dispose releases the gate before
 * stopping, so no final verdict stays blocked.
 */
using Bridge.Common.Configuration;
using Bridge.Entities;
using Bridge.Services.DAF;
using EPNetUtils.Helper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WeldeVel.Emulation.Infrastructure.Cloud;
using Xunit;

namespace WeldeVel.Emulation.Tests
{
    /// <summary>
    /// Records what the detector hands the engine; final verdicts wait while Gate is reset.
    /// </summary>
    internal class RecordingEngine : IDetectionEngine
    {
        public bool Registered;
        public SupportedTypes Types;
        public ConcurrentDictionary<UInt64, Verdict> Fast = new(), Final = new();
        /// <summary>
        /// Starts set, so final verdicts pass through; a test calls Reset to hold them on the
        /// delegate's thread while it cancels or stops.
        /// </summary>
        public ManualResetEventSlim Gate = new(true);

        public void RegisterDetector(IDetector detector) => Registered = true;
        public void UnregisterDetector() => Registered = false;
        public void SetSupportedTypes(SupportedTypes types) => Types = types;
        public void SubmitVerdict(DetectionVerdict verdict) => Fast[verdict.NotificationId] = verdict.Verdict;
        public Action<DetectionVerdict> GetFinalVerdictDelegate() => verdict =>
        {
            // Waits at most 5 s; after a timeout the verdict is still recorded.
            Gate.Wait(5000);
            Final[verdict.NotificationId] = verdict.Verdict;
        };
    }

    public class DetectorTests : IDisposable
    {
        private readonly RecordingEngine _engine = new();
        private readonly TESBAServiceConnector _detector = new();
        /// <summary>
        /// The test assembly serves as a file that NotifiedFilesGetFastThenEmulatedVerdict expects
        /// to be emulated as clean.
        /// </summary>
        private readonly string _clean = typeof(DetectorTests).Assembly.Location;
        /// <summary>
        /// GetTempFileName creates an empty file; the constructor then writes the EICAR string into
        /// it.
        /// </summary>
        private readonly string _eicar = Path.GetTempFileName();

        public DetectorTests()
        {
            EPSHelper.IsVerboseMode = EPSHelper.IsZAARMode = EPSHelper.IsZANGMode = false;
            SettingsProvider.Instance.AutomationEnabled = false;
            File.WriteAllText(_eicar, EmulationService.Eicar);
        }

        public void Dispose()
        {
            // Set before Stop, so a final delegate held on the gate does not sit out its 5 s wait.
            _engine.Gate.Set();
            _detector.Stop();
            File.Delete(_eicar);
        }

        private void Start(bool licenseCheck = true)
        {
            // Extensions pdf, csv and lnk, at most 1000 bytes; the license check flag is passed
            // through.
            PolicyService.ApplyPolicy(true, true, new List<string> { "pdf", "csv", "lnk" }, 1000, licenseCheck);
            _detector.Start(_engine);
        }

        private void Notify(UInt64 id, string path) => _detector.OnNotification(new FileSystemNotification { Id = id, FilePath = path });

        /// <summary>
        /// Returns false when the id has no final verdict within ms milliseconds.
        /// </summary>
        private bool HasFinal(UInt64 id, int ms = 5000) => SpinWait.SpinUntil(() => _engine.Final.ContainsKey(id), ms);

        /// <summary>
        /// With neither verbose mode nor automation, only pdf is expected to remain; either flag is
        /// expected to keep csv and lnk.
        /// </summary>
        [Theory]
        [InlineData(false, false, new[] { "pdf" })]
        [InlineData(true, false, new[] { "pdf", "csv", "lnk" })]
        [InlineData(false, true, new[] { "pdf", "csv", "lnk" })]
        public void StartRegistersPolicyTypesLessCsvAndLnk(bool verbose, bool automation, string[] expected)
        {
            EPSHelper.IsVerboseMode = verbose;
            SettingsProvider.Instance.AutomationEnabled = automation;
            Start();
            Assert.Equal(expected, _engine.Types.EligibleExts);
            Assert.Equal(1000, _engine.Types.MaxFileSize);
        }

        /// <summary>
        /// Each row turns one thing off: te null, monitoring false, or only csv and lnk, which the
        /// default mode is expected to drop, leaving no type.
        /// </summary>
        [Theory]
        [InlineData(null, true, "pdf")]
        [InlineData(true, false, "pdf")]
        [InlineData(true, true, "csv")]
        public void PolicyOffOrNoExtensionLeftUnregisters(bool? te, bool? monitoring, string extension)
        {
            Start();
            PolicyService.ApplyPolicy(te, monitoring, new List<string> { extension, "lnk" }, 1000);
            Assert.False(_engine.Registered);
        }

        /// <summary>
        /// Only id 2 is awaited; ids 1 and 3 are then read directly, so their final verdicts are
        /// expected to be in by then.
        /// </summary>
        [Fact]
        public void NotifiedFilesGetFastThenEmulatedVerdict()
        {
            Start();
            Notify(1, _eicar);
            Notify(2, _clean);
            Notify(3, "missing.pdf");
            Assert.Null(_engine.Fast[1].IsMalicious);
            Assert.True(HasFinal(2));
            Assert.True(_engine.Final[1].IsMalicious);
            Assert.False(_engine.Final[2].IsMalicious);
            Assert.Null(_engine.Final[3].IsMalicious);
        }

        /// <summary>
        /// Either mode is expected to give only the empty fast verdict and no final one.
        /// </summary>
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void ZaOrZoneNgModeSkipsEmulation(bool za, bool zoneNg)
        {
            Start();
            EPSHelper.IsZAARMode = za;
            EPSHelper.IsZANGMode = zoneNg;
            Notify(1, "missing.pdf");
            Assert.Null(_engine.Fast[1].IsMalicious);
            Assert.Empty(_engine.Final);
        }

        /// <summary>
        /// The gate holds the first final verdict, so id 2 is cancelled before its verdict can be
        /// handed over; id 3 arriving shows the flow has moved past it.
        /// </summary>
        [Fact]
        public void CancelledNotificationGetsNoFinalVerdict()
        {
            Start();
            _engine.Gate.Reset();
            Notify(1, _clean);
            Notify(2, _eicar);
            _detector.OnNotificationCancelled(2);
            Notify(3, _clean);
            _engine.Gate.Set();
            Assert.True(HasFinal(3));
            Assert.False(_engine.Final.ContainsKey(2));
        }

        /// <summary>
        /// With the check on, a bad licence is expected to unregister the detector; with it off,
        /// registration stays.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BadLicenseUnregistersWhileChecked(bool check)
        {
            Start(check);
            LicenseService.licenseHolder.CheckLicense();
            Assert.Equal(!check, _engine.Registered);
        }

        /// <summary>
        /// Stop is expected to unregister and drop pending queries, so 500 ms after the gate opens
        /// id 2 still has no final verdict.
        /// </summary>
        [Fact]
        public void StopCancelsPendingEmulation()
        {
            Start();
            _engine.Gate.Reset();
            Notify(1, _clean);
            Notify(2, _eicar);
            _detector.Stop();
            Assert.False(_engine.Registered);
            _engine.Gate.Set();
            Assert.False(HasFinal(2, 500));
        }
    }
}
