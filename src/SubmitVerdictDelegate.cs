/*
 * Callback signature for handing on a detection verdict, with a flag marking whether it is the
 * first.
 */
using Bridge.Entities;

namespace WeldeVel.Emulation
{
    public delegate void SubmitVerdictDelegate(DetectionVerdict verdict, bool firstVerdict);
}
