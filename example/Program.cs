/*
 * Runs a detector against the files named on the command line, with the program itself as its host
 * engine, which prints each call it gets. Main applies a policy, loads the detector class by name
 * and starts it with this host. It sends one notification per argument, waits for the final
 * verdicts, runs a licence check and stops the detector. The final-verdict delegate counts down
 * _finals, which is what lets Main stop waiting early.
 */
using Bridge.Common.Configuration;
using Bridge.Entities;
using Bridge.Services.DAF;
using System;
using System.Collections.Generic;
using System.Threading;

namespace WeldeVel.Emulation.Example
{
    /// <summary>
    /// Plays the host's detection engine on the files given, printing each call.
    /// </summary>
    internal class Program : IDetectionEngine
    {
        /// <summary>
        /// Starts at args.Length and drops by one per final verdict, so Wait returns once every
        /// file has one; with no arguments it is already set.
        /// </summary>
        private CountdownEvent _finals;

        public static void Main(string[] args)
        {
            // Applied before Start, so the detector is started with this policy in place: pdf, exe
            // and csv, at most 10,000,000 bytes.
            PolicyService.ApplyPolicy(true, true, new List<string> { "pdf", "exe", "csv" }, 10000000);
            var host = new Program { _finals = new CountdownEvent(args.Length) };
            // The name is "type, assembly"; if it cannot be resolved, GetType gives null and
            // CreateInstance throws.
            var detector = (IDetector)Activator.CreateInstance(Type.GetType("WeldeVel.Emulation.TESBAServiceConnector, Security"));
            detector.Start(host);
            for (int i = 0; i < args.Length; i++)
            {
                // Ids start at 1, so the third argument gets id 3.
                detector.OnNotification(new FileSystemNotification { Id = (UInt64)i + 1, FilePath = args[i] });
            }
            // The result is ignored, so after 30 seconds Main goes on even if some verdicts are
            // missing.
            host._finals.Wait(30000);
            LicenseService.licenseHolder.CheckLicense();
            detector.Stop();
        }

        public void RegisterDetector(IDetector detector) => Console.WriteLine("Host: registered");
        public void UnregisterDetector() => Console.WriteLine("Host: unregistered");
        public void SetSupportedTypes(SupportedTypes types) =>
            Console.WriteLine("Host: types {0}, max {1} bytes", string.Join(" ", types.EligibleExts), types.MaxFileSize);
        public void SubmitVerdict(DetectionVerdict verdict) => Print("fast", verdict);
        /// <summary>
        /// Signal throws once the count is at zero, so each notification must get at most one final
        /// verdict.
        /// </summary>
        public Action<DetectionVerdict> GetFinalVerdictDelegate() => verdict =>
        {
            Print("final", verdict);
            _finals.Signal();
        };

        private static void Print(string kind, DetectionVerdict verdict) =>
            Console.WriteLine("Host: {0} verdict {1}: {2}", kind, verdict.NotificationId,
                verdict.Verdict.IsMalicious switch { null => "empty", true => "malicious", false => "clean" });
    }
}
