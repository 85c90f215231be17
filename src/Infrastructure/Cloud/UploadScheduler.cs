using Bridge.Entities;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace WeldeVel.Emulation.Infrastructure.Cloud
{
    /// <summary>
    /// A background worker that sends files to the emulation service, one after another; a failed
    /// emulation gives a null verdict.
    /// </summary>
    internal static class UploadScheduler
    {
        private static BlockingCollection<(byte[], Action<Verdict>)> _uploads;

        public static void Initialize()
        {
            var uploads = _uploads = new();
            new Thread(() =>
            {
                foreach (var (file, onVerdict) in uploads.GetConsumingEnumerable())
                {
                    Verdict verdict = null;
                    try
                    {
                        verdict = EmulationService.Emulate(file);
                    }
                    catch (Exception)
                    {
                    }
                    onVerdict(verdict);
                }
            }) { IsBackground = true }.Start();
        }

        public static void Upload(byte[] file, Action<Verdict> onVerdict)
        {
            _uploads.Add((file, onVerdict));
        }

        /// <summary>
        /// The worker ends once the queued files are sent.
        /// </summary>
        public static void Deinitialize()
        {
            _uploads.CompleteAdding();
        }
    }
}
