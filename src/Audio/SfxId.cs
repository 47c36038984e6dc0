/*
 * Names the add-on's sound cues. Each has an explicit integer value, so reordering the members
 * keeps every number unchanged.
 */
namespace KnotLog.Audio
{
    public enum SfxId
    {
        Throw = 0,
        Splash = 1,
        KnotTick = 2,
        HalfMarkTick = 3,
        StrayMark = 4,
        GlassTurn = 5,
        GlassEmpty = 6,
        RatchetClick = 7,
        PinPop = 8,
        Bell = 9,
        RegisterTick = 10,
        Deploy = 11,
        LineRunOut = 12,
        Pickup = 13,
        ManualCount = 14,
        HaulLoop = 15,
        SkimLoop = 16,
        RotorLoop = 17,
    }
}
