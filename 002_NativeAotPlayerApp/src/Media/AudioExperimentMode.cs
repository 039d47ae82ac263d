/*
 * Lists the audio experiment modes; no behaviour is attached here.
 */
namespace NativeAotPlayer.App.Media;

internal enum AudioExperimentMode
{
    Baseline,
    Paced,
    PacedWithHeadroom,
    TempoCompress,
    BufferOnly
}
