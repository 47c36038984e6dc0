/*
 * Stores and reads the chip log's and patent log's per-measurement state as keyed values on
 * networked ZDOs. Write methods pass floats and vectors through Q to snap them to fixed steps
 * before setting them. Read methods fill a caller-supplied struct by ref and substitute defaults
 * for keys never written. Each log has its own phase or state key, and its Clear method zeroes
 * only that key. OwnZdo and AnyZdo choose the player's ZDO for writing or reading, while FindShip
 * and ShipId convert between a Ship and the ZDOID stored with each measurement.
 */
using UnityEngine;

namespace KnotLog.Net;

/// <summary>
/// The shared state of the chip log and the patent log, stored as keyed values on ZDOs so that every
/// machine reads the same truth. Values are rounded to fixed steps before they are written.
/// </summary>
public static class NetState
{
    /// <summary>
    /// Keys are hashed from fixed strings with GetStableHashCode, so every machine computes the
    /// same integer for the same name.
    /// </summary>
    private static readonly int Phase = "knotlog_phase".GetStableHashCode();
    private static readonly int Released = "knotlog_rel".GetStableHashCode();
    private static readonly int ChipPos = "knotlog_chip".GetStableHashCode();
    private static readonly int LandPos = "knotlog_land".GetStableHashCode();
    private static readonly int Flight = "knotlog_flight".GetStableHashCode();
    private static readonly int Paid = "knotlog_paid".GetStableHashCode();
    private static readonly int TurnPaid = "knotlog_turn".GetStableHashCode();
    private static readonly int Spacing = "knotlog_spacing".GetStableHashCode();
    private static readonly int Tension = "knotlog_tension".GetStableHashCode();
    private static readonly int HullClear = "knotlog_clear".GetStableHashCode();
    private static readonly int Pinned = "knotlog_pinned".GetStableHashCode();
    /// <summary>
    /// The ship key stays a plain string rather than a hash and is passed by name to Set and
    /// GetZDOID.
    /// </summary>
    private const string Ship = "knotlog_ship";
    private static readonly int GlassLocal = "knotlog_glass".GetStableHashCode();
    private static readonly int GlassYaw = "knotlog_glassyaw".GetStableHashCode();
    private static readonly int GlassProgress = "knotlog_glassp".GetStableHashCode();
    private static readonly int GlassRunning = "knotlog_glassrun".GetStableHashCode();
    private static readonly int GlassTurns = "knotlog_glassturns".GetStableHashCode();
    private static readonly int Knots = "knotlog_knots".GetStableHashCode();
    private static readonly int Halves = "knotlog_halves".GetStableHashCode();
    private static readonly int CallSeq = "knotlog_callseq".GetStableHashCode();
    private static readonly int Call = "knotlog_call".GetStableHashCode();
    private static readonly int CallValue = "knotlog_callv".GetStableHashCode();

    // The patent log's own keys and its own ship, so a chip and a patent log do not read each other's state.
    private static readonly int PState = "knotlog_pstate".GetStableHashCode();
    private const string PShip = "knotlog_pship";
    private static readonly int PRegister = "knotlog_preg".GetStableHashCode();
    private static readonly int PRotor = "knotlog_protor".GetStableHashCode();
    private static readonly int PRps = "knotlog_prps".GetStableHashCode();
    private static readonly int PKnots = "knotlog_pknots".GetStableHashCode();

    /// <summary>The player's own ZDO when this machine owns the player's view; else null.</summary>
    public static ZDO OwnZdo(Player p)
    {
        // Null unless this machine owns the player's view, so the Write methods, which return
        // early on a null ZDO, only write on the owner.
        if (p == null || p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner())
            return null;
        return p.m_nview.GetZDO();
    }

    /// <summary>The player's ZDO whenever the player's view is valid, owned here or not; else null.</summary>
    public static ZDO AnyZdo(Player p)
    {
        // Unlike OwnZdo, ownership is not checked, so remote players' state can be read here.
        if (p == null || p.m_nview == null || !p.m_nview.IsValid())
            return null;
        return p.m_nview.GetZDO();
    }

    /// <summary>
    /// Rounds to the nearest multiple of step: for v = 1.234 and step 0.05, 1.234 / 0.05 = 24.68
    /// rounds to 25, which gives 1.25.
    /// </summary>
    private static float Q(float v, float step)
    {
        return Mathf.Round(v / step) * step;
    }

    private static Vector3 Q(Vector3 v, float step)
    {
        // Each component is snapped on its own with the same step.
        return new Vector3(Q(v.x, step), Q(v.y, step), Q(v.z, step));
    }

    public static void WriteChip(ZDO z, ref ChipNet s)
    {
        if (z == null) return;
        // Integer and boolean fields go out unrounded, with booleans stored as 1 or 0.
        z.Set(Phase, s.Phase);
        z.Set(Released, s.Released ? 1 : 0);
        z.Set(ChipPos, Q(s.ChipPos, 0.02f));
        z.Set(LandPos, Q(s.LandPos, 0.02f));
        z.Set(Flight, Q(s.FlightSeconds, 0.01f));
        z.Set(Paid, Q(s.PaidOut, 0.05f));
        z.Set(TurnPaid, Q(s.TurnPaid, 0.05f));
        z.Set(Spacing, Q(s.Spacing, 0.01f));
        z.Set(Tension, Q(s.Tension, 0.05f));
        z.Set(HullClear, Q(s.HullClear, 0.05f));
        z.Set(Pinned, s.Pinned ? 1 : 0);
        z.Set(NetState.Ship, s.Ship);
        z.Set(GlassLocal, Q(s.GlassLocal, 0.01f));
        // A step of 1 keeps the glass yaw to whole units.
        z.Set(GlassYaw, Q(s.GlassYaw, 1f));
        // The finest step in the chip state, so progress moves in increments of 0.005.
        z.Set(GlassProgress, Q(s.GlassProgress, 0.005f));
        z.Set(GlassRunning, s.GlassRunning ? 1 : 0);
        z.Set(GlassTurns, s.GlassTurns);
        z.Set(Knots, s.Knots);
        z.Set(Halves, s.Halves);
        z.Set(CallSeq, s.CallSeq);
        z.Set(Call, s.Call);
        z.Set(CallValue, Q(s.CallValue, 0.01f));
    }

    public static void ClearChip(ZDO z)
    {
        if (z == null) return;
        // Only the phase is reset, and the other keys keep their last values. Readers are expected
        // to check ReadChipPhase, where zero means no measurement.
        z.Set(Phase, 0);
    }

    public static int ReadChipPhase(ZDO z)
    {
        // A null ZDO reads as phase 0, the same as a cleared one.
        return z == null ? 0 : z.GetInt(Phase, 0);
    }

    /// <summary>
    /// No null check is made here, unlike the write and phase methods. Keys never written fall back
    /// to defaults, such as 0.8 flight seconds, 10 for the turn, 14.4 spacing, Pinned true and
    /// glass progress 1.
    /// </summary>
    public static void ReadChip(ZDO z, ref ChipNet s)
    {
        s.Phase = z.GetInt(Phase, 0);
        s.Released = z.GetInt(Released, 0) != 0;
        s.ChipPos = z.GetVec3(ChipPos, Vector3.zero);
        s.LandPos = z.GetVec3(LandPos, Vector3.zero);
        s.FlightSeconds = z.GetFloat(Flight, 0.8f);
        s.PaidOut = z.GetFloat(Paid, 0f);
        s.TurnPaid = z.GetFloat(TurnPaid, 10f);
        s.Spacing = z.GetFloat(Spacing, 14.4f);
        s.Tension = z.GetFloat(Tension, 0f);
        s.HullClear = z.GetFloat(HullClear, 0f);
        s.Pinned = z.GetInt(Pinned, 1) != 0;
        s.Ship = z.GetZDOID(NetState.Ship);
        s.GlassLocal = z.GetVec3(GlassLocal, Vector3.zero);
        s.GlassYaw = z.GetFloat(GlassYaw, 0f);
        s.GlassProgress = z.GetFloat(GlassProgress, 1f);
        s.GlassRunning = z.GetInt(GlassRunning, 0) != 0;
        s.GlassTurns = z.GetInt(GlassTurns, 0);
        s.Knots = z.GetInt(Knots, 0);
        s.Halves = z.GetInt(Halves, 0);
        s.CallSeq = z.GetInt(CallSeq, 0);
        s.Call = z.GetInt(Call, 0);
        s.CallValue = z.GetFloat(CallValue, 0f);
    }

    public static void WritePatent(ZDO z, ref PatentNet s)
    {
        // Rotor position and register are rounded like the chip's positions. Rps and knots use
        // 0.05 steps, so a speed of 6.43 knots is stored as 6.45.
        if (z == null) return;
        z.Set(PState, s.State);
        z.Set(PShip, s.Ship);
        z.Set(PRegister, Q(s.RegisterLocal, 0.01f));
        z.Set(PRotor, Q(s.RotorPos, 0.02f));
        z.Set(PRps, Q(s.Rps, 0.05f));
        z.Set(PKnots, Q(s.Knots, 0.05f));
    }

    public static void ClearPatent(ZDO z)
    {
        if (z == null) return;
        z.Set(PState, 0);
    }

    public static int ReadPatentState(ZDO z)
    {
        return z == null ? 0 : z.GetInt(PState, 0);
    }

    /// <summary>
    /// Like ReadChip, this expects a non-null ZDO. Unwritten keys read as zero vectors and zero
    /// speeds.
    /// </summary>
    public static void ReadPatent(ZDO z, ref PatentNet s)
    {
        s.State = z.GetInt(PState, 0);
        s.Ship = z.GetZDOID(PShip);
        s.RegisterLocal = z.GetVec3(PRegister, Vector3.zero);
        s.RotorPos = z.GetVec3(PRotor, Vector3.zero);
        s.Rps = z.GetFloat(PRps, 0f);
        s.Knots = z.GetFloat(PKnots, 0f);
    }

    public static Ship FindShip(ZDOID id)
    {
        // An empty id or an absent scene yields null rather than a lookup.
        if (id == ZDOID.None || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(id);
        return go != null ? go.GetComponent<Ship>() : null;
    }

    public static ZDOID ShipId(Ship ship)
    {
        // An invalid ship gives ZDOID.None, which FindShip turns back into null.
        if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid()) return ZDOID.None;
        return ship.m_nview.GetZDO().m_uid;
    }
}
