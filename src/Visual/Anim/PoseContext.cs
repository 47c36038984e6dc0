/*
 * Groups per-frame timing and phase values into one struct for pose calculations.
 */
namespace KnotLog.Visual.Anim
{
    internal struct PoseContext
    {
        public float Time;
        public float ThrowT;
        public bool ThrowLeftAloft;
        public float HaulPhase;
        public float StreamPhase;
        public float Twitch;
    }
}
