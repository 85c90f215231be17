using Bridge.Entities;
using EPNetUtils.Helper.Log;
using System;
using System.IO;
using WeldeVel.Emulation.Infrastructure.Cloud;

namespace WeldeVel.Emulation
{
    /// <summary>
    /// The emulation flow of one file: an empty fast verdict at once, then the Emulator's verdict as
    /// the final one, or an empty one when the file can't be read or emulated.
    /// </summary>
    internal static class FileEmulationMachine
    {
        private static SubmitVerdictDelegate _submitVerdict;

        /// <summary>
        /// Keeps the delegate through which every verdict goes.
        /// </summary>
        public static void KickStart(SubmitVerdictDelegate submitVerdict)
        {
            _submitVerdict = submitVerdict;
        }

        /// <summary>
        /// Runs the file's flow; the fast verdict is skipped when it was already given.
        /// </summary>
        public static void CreateEmulateFileMachine(FileSystemNotification notification, bool fastVerdictGiven)
        {
            if (!fastVerdictGiven)
            {
                _submitVerdict(new DetectionVerdict(notification.Id, new Verdict()), true);
            }
            byte[] file;
            try
            {
                file = File.ReadAllBytes(notification.FilePath);
            }
            catch (Exception)
            {
                End(notification, FileStatusEnum.FailedToRead, new Verdict());
                return;
            }
            Emulator.Instance.Emulate(notification.Id, file, verdict =>
                End(notification, verdict == null ? FileStatusEnum.FailedToEmulate : FileStatusEnum.Processed, verdict ?? new Verdict()));
        }

        public static void CancelNotification(UInt64 notificationId)
        {
            Emulator.Instance.Cancel(notificationId);
        }

        private static void End(FileSystemNotification notification, FileStatusEnum status, Verdict verdict)
        {
            CallbackLogManager.Instance.WriteLog(typeof(FileEmulationMachine), LogLevel.Info, "{0}: {1}", notification.FilePath, status);
            _submitVerdict(new DetectionVerdict(notification.Id, verdict), false);
        }
    }
}
