// Stand-in for the cloud emulation service: a file is malicious when it holds the EICAR anti-virus
// test string, clean otherwise.
using Bridge.Entities;
using System.Text;

namespace WeldeVel.Emulation.Infrastructure.Cloud
{
    internal static class EmulationService
    {
        internal const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        public static Verdict Emulate(byte[] file) => new Verdict { IsMalicious = Encoding.Latin1.GetString(file).Contains(Eicar) };
    }
}
