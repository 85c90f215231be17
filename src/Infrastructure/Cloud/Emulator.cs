/*
 * Keeps a callback per query id until that query's verdict arrives from the upload queue. A
 * callback runs only if its entry is still present, and TryRemove lets it run at most once. Cancel
 * and ShutDown(true) remove entries, so later verdicts for them are dropped while the upload
 * itself still goes ahead.
 */
using Bridge.Entities;
using System;
using System.Collections.Concurrent;

namespace WeldeVel.Emulation.Infrastructure.Cloud
{
    /// <summary>
    /// Keeps the emulation queries pending; a cancelled one gives no verdict.
    /// </summary>
    internal class Emulator
    {
        private readonly ConcurrentDictionary<UInt64, Action<Verdict>> _pending = new();

        public static Emulator Instance { get; } = new();

        public void Emulate(UInt64 queryId, byte[] file, Action<Verdict> onVerdict)
        {
            // A second Emulate with the same id replaces the callback, so the first upload's
            // verdict goes to the second callback.
            _pending[queryId] = onVerdict;
            UploadScheduler.Upload(file, verdict =>
            {
                if (_pending.TryRemove(queryId, out Action<Verdict> pending))
                {
                    pending(verdict);
                }
            });
        }

        public void Cancel(UInt64 queryId)
        {
            _pending.TryRemove(queryId, out _);
        }

        public void ShutDown(bool cancelPending)
        {
            if (cancelPending)
            {
                _pending.Clear();
            }
        }
    }
}
