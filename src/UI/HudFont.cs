/*
 * Font choices for HUD text, numbered explicitly from zero.
 */
namespace KnotLog.UI
{
    internal enum HudFont
    {
        Serif = 0,
        Plain = 1,
        Norse = 2,
    }
}
