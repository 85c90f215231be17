/*
 * Connects a file-emulation detector to a detection engine. Start stores the engine and starts the
 * emulation machine with a callback that sends each verdict either to the engine's fast path or to
 * its final-verdict delegate. It also sets up the upload and load services and subscribes to
 * policy and license events. Every policy or license change reruns one locked check that either
 * registers the detector, with its eligible extensions and maximum file size, or unregisters it.
 * Stop undoes these subscriptions and shuts the emulator down, and each license change also sends
 * an event log and a telemetry record.
 */
using Bridge.Common.Configuration;
using Bridge.Entities;
using Bridge.Services.DAF;
using Bridge.Services.Telemetry;
using WeldeVel.Emulation.Infrastructure.Cloud;
using EPNetUtils.Core;
using EPNetUtils.Helper;
using EPNetUtils.Helper.Log;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeldeVel.Emulation
{
    /// <summary>
    /// The DetectionEngine is responsible for dealing with file systems notifications:
    /// For each notification:
    /// * It creates a state machine instance, that is responsible for the emulation flow of the specific file.
    /// * It is encharge of deciding the verdict of the file (using the state machines instances).
    /// </summary>
    internal class TESBAServiceConnector : IDetector, IDetectorCancellationAware
    {
        private Type _source = typeof(TESBAServiceConnector);

        private IDetectionEngine EngineInterface;
        /// <summary>
        /// Starts true so the first policy check in Start can register the detector before any
        /// license event arrives. The license handlers set it, and OnTePolicyChanged reads it.
        /// </summary>
        bool _licenseOk = true;
        /// <summary>
        /// OnTePolicyChanged is reached from Start, the policy event and both license handlers, so
        /// this lock keeps their register and unregister decisions from interleaving.
        /// </summary>
        private object _policyUpdateLock = new object();

        private enum TELicenseEventType
        {
            GoodLicense,
            BadLicense
        }

        public void Start(IDetectionEngine engineIFace)
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "TE detector start is called");
            EngineInterface = engineIFace;
            // The callback's firstVerdict flag picks the route: the first verdict goes through
            // SubmitVerdict, and any later one goes to the delegate the engine hands back.
            FileEmulationMachine.KickStart((DetectionVerdict verdict, bool firstVerdict) =>
            {
                if (firstVerdict)
                {
                    EngineInterface.SubmitVerdict(verdict); //fast verdict only
                }
                else
                {
                    EngineInterface.GetFinalVerdictDelegate()(verdict);
                } 
            });
            UploadScheduler.Initialize();
            LoadManager.Instance.Init();
            PolicyService.OnTePolicyChange += this.OnTePolicyChanged;
            LicenseService.licenseHolder.OnBadLicense += this.OnBadLicense;
            LicenseService.licenseHolder.OnGoodLicense += this.OnGoodLicense;
            // Applies the current policy at once instead of waiting for a change event. It must
            // run after EngineInterface is assigned, because the check calls into it.
            OnTePolicyChanged();
        }

        private void OnTePolicyChanged()
        {
            lock (_policyUpdateLock)
            {
                bool isMonitoringEnabled = PolicyService.TEPolicy.Enable_te == true && PolicyService.TEPolicy.FileMonitoring.FileMonitorEnabled == true;
                // A failed license is ignored when the policy turns license checking off, so
                // _licenseOk false with checking disabled still gives true.
                bool isLicenseOk = _licenseOk || !PolicyService.IsTeLicenseCheckEnabled;
                var fileExtensions = PolicyService.FileMonitoringFileExtensions;
                // Unless verbose or automation mode is on, csv and lnk are taken out of the list
                // that is passed to the engine.
                if (!EPSHelper.IsVerboseMode &&
                    !SettingsProvider.Instance.AutomationEnabled)
                {
                    fileExtensions.Remove("csv");
                    fileExtensions.Remove("lnk");
                }
                // All three conditions are needed. For example, a list holding only "csv" in
                // normal mode becomes empty after the removals above, so the detector unregisters.
                if (isMonitoringEnabled && isLicenseOk && fileExtensions.Count() > 0)
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Registering TE detector on TE policy changed");
                    EngineInterface.RegisterDetector(this);
                    EngineInterface.SetSupportedTypes(new SupportedTypes
                    {
                        MaxFileSize = PolicyService.MaxMonitoringFileSize,
                        EligibleExts = fileExtensions
                    });
                }
                else
                {
                    CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "Unregistering TE detector on TE policy changed");
                    EngineInterface.UnregisterDetector();
                }

            }
        }

        public void Stop()
        {
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "TE detector stop is called");
            EngineInterface.UnregisterDetector();
            PolicyService.OnTePolicyChange -= this.OnTePolicyChanged;
            LicenseService.licenseHolder.OnBadLicense -= this.OnBadLicense;
            LicenseService.licenseHolder.OnGoodLicense -= this.OnGoodLicense;
            Emulator.Instance.ShutDown(true); //cancel all pending emulation queries
            UploadScheduler.Deinitialize();

        }

        /// <summary>
        /// While either mode flag is set, no emulation machine is created, and the notification is
        /// answered at once with a verdict built from a default Verdict.
        /// </summary>
        public void OnNotification(FileSystemNotification notification)
        {
            if (!EPSHelper.IsZAARMode && !EPSHelper.IsZANGMode)  //R80.10 HF1 - Stop TE emulation if ZA license or ZoneNG are active
            {
                FileEmulationMachine.CreateEmulateFileMachine(notification, false);
            }
            else
            { EngineInterface.SubmitVerdict(new DetectionVerdict(notification.Id, new Verdict())); }
        }

        public void OnNotificationCancelled(UInt64 notificationId)
        {
            FileEmulationMachine.CancelNotification(notificationId);
        }
        private void OnGoodLicense(string LastGoodLicense, TimeSpan ts)
        {
            // The flag is set before the recheck so that OnTePolicyChanged sees the new license
            // state.
            _licenseOk = true;
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Info, "TE license is good");
            OnTePolicyChanged();
            SmartLogReporter.SendInfoEventLog("Valid_TE_License", "Threat Emulation is enabled due to valid license. ");
            // Convert.ToInt32 rounds the minutes to the nearest whole number, with halves going to
            // even: 90.5 becomes 90 and 91.5 becomes 92.
            PostTELicenseTelemetry(LastGoodLicense, LicenseService.licenseHolder.License, Convert.ToInt32(ts.TotalMinutes), LicenseService.IsLicenseOverriden, TELicenseEventType.GoodLicense);
        }

        private void OnBadLicense(string LastGoodLicense, TimeSpan ts)
        {
            _licenseOk = false;
            CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "TE license is invalid");
            OnTePolicyChanged();
            SmartLogReporter.SendInfoEventLog("Invalid_TE_License", "Threat Emulation is disabled due to invalid license. ");
            // On a bad license, the marker string goes in the old-license slot and the last good
            // license goes in the new-license slot.
            PostTELicenseTelemetry("__NO_TE_LICENSE__", LastGoodLicense, Convert.ToInt32(ts.TotalMinutes), LicenseService.IsLicenseOverriden, TELicenseEventType.BadLicense);
        }

        private void PostTELicenseTelemetry(string OldLicense, string NewLicense, int NumberOfMinutes, bool RegOverride, TELicenseEventType EventType)
        {
            try
            {
                // Convert.ToInt32 turns the override flag into 1 or 0, and the unused slots are
                // filled with empty strings and zeros.
                TelemetryHandler.PostTelemetry(
                        TelemetryTypes.TelemetryInformation.TE_License_Change,
                        OldLicense,
                        NewLicense,
                        EventType.ToString(),
                        "",
                        "",
                        "",
                        "",
                        NumberOfMinutes,
                        Convert.ToInt32(RegOverride),
                        0, 0, 0, 0, 0, 0, 0);
            }
            catch (Exception e)
            {
                // Failures are only logged, so a telemetry error does not escape the license
                // handlers, which have already updated the flag and the registration by this
                // point.
                CallbackLogManager.Instance.WriteLog(_source, LogLevel.Error, "Exception: Sending telemetry {0}", e.ToString());
            }
        }
    }
}
