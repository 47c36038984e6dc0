/*
 * Plain value structs that hold a snapshot of each log's state in fields of simple types. Nothing
 * in these structs ties their int fields to the enums.
 */
using UnityEngine;

namespace KnotLog.Net
{
    public struct ChipNet
    {
        public int Phase;
        public bool Released;
        public Vector3 ChipPos;
        public Vector3 LandPos;
        public float FlightSeconds;
        public float PaidOut;
        public float TurnPaid;
        public float Spacing;
        public float Tension;
        public float HullClear;
        public bool Pinned;
        /// <summary>
        /// ZDOID is the game's network object id, so this field identifies the ship by id rather
        /// than by object reference.
        /// </summary>
        public ZDOID Ship;
        public Vector3 GlassLocal;
        public float GlassYaw;
        public float GlassProgress;
        public bool GlassRunning;
        public int GlassTurns;
        public int Knots;
        public int Halves;
        public int CallSeq;
        public int Call;
        public float CallValue;
    }

    public enum NetCall
    {
        None = 0,
        Heave = 1,
        Turn = 2,
        Stop = 3,
        LineOut = 4,
        NoWay = 5,
        Reading = 6,
    }

    public struct PatentNet
    {
        public int State;
        public ZDOID Ship;
        public Vector3 RegisterLocal;
        public Vector3 RotorPos;
        public float Rps;
        public float Knots;
    }
}
