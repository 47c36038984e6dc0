/*
 * Holds shared enumerations for counting mode, log phase, how a reading ended and which log
 * produced it. Every value is an explicit integer.
 */
namespace KnotLog.Core
{
    public enum CountingMode
    {
        Automatic = 0,
        Manual = 1,
    }

    public enum LogPhase
    {
        Idle = 0,
        Throwing = 1,
        Stray = 2,
        Timing = 3,
        Stopped = 4,
        Hauling = 5,
        Done = 6,
    }

    public enum LogResultKind
    {
        Normal = 0,
        LineRanOut = 1,
        NoWay = 2,
        Aborted = 3,
    }

    public enum LogSource
    {
        ChipLog = 0,
        PatentLog = 1,
    }
}
