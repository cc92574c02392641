/*
 * Named reduction levels, declared from HighQuality through Balanced to Smallest.
 */
namespace ObreVia.Engine.Reduce;

public enum ReducePreset
{
    HighQuality,

    Balanced,

    Smallest,
}
