/*
 * Processing states for a file, with read, emulation and other failures kept apart from success.
 */
namespace WeldeVel.Emulation
{
    internal enum FileStatusEnum
    {
        NotProcessed    = 0,
        BeingProcessed  = 1,
        FailedToRead    = 2,
        FailedToEmulate = 3,
        OtherFailure    = 4,
        Processed       = 5
    }
}
