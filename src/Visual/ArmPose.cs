/*
 * Arm poses for the player model; None is the default zero value.
 */
namespace KnotLog.Visual
{
    public enum ArmPose { None, HoldReel, Throw, Haul, Stream }
}
