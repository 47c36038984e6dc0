/*
 * Components on the procedural props that Props builds: each takes the parts it moves in Setup
 * and turns, scales or shows them from the values the controllers and the remote view give.
 */
using UnityEngine;

namespace KnotLog.Visual
{
    /// <summary>Chip log board: the peg seats in the board (pinned) or pulls out, the bridle follows.</summary>
    public class ChipVisual : MonoBehaviour
    {
        private Transform _board, _peg, _cordL, _cordR, _cordApex, _knot;
        private Vector3 _pegSeated;
        private float _pin = 1f, _pinTarget = 1f;
        private const float PegPull = 0.05f;
        public Transform BridleKnot => _knot;

        public void Setup(Transform board, Transform peg, Transform cordL, Transform cordR, Transform cordApex, Transform knot)
        {
            _board = board; _peg = peg; _cordL = cordL; _cordR = cordR; _cordApex = cordApex; _knot = knot;
            if (_peg != null) _pegSeated = _peg.localPosition;
            Apply();
        }

        public void SetPinned(bool pinned) => SetPinned(pinned, false);

        public void SetPinned(bool pinned, bool instant)
        {
            _pinTarget = pinned ? 1f : 0f;
            if (instant) { _pin = _pinTarget; Apply(); }
        }

        private void Update()
        {
            if (_pin == _pinTarget) return;
            _pin = Mathf.MoveTowards(_pin, _pinTarget, Time.deltaTime * 6f);
            Apply();
        }

        private void Apply()
        {
            if (_peg != null) _peg.localPosition = _pegSeated + Vector3.up * (PegPull * (1f - _pin));
            // The upper cord runs to the peg while pinned; pulled out, the cords hang slack to the knot.
            if (_knot != null && _board != null && _peg != null)
            {
                Vector3 knot = _knot.position;
                Cord(_cordL, _board.TransformPoint(new Vector3(-0.06f, 0f, 0f)), knot);
                Cord(_cordR, _board.TransformPoint(new Vector3(0.06f, 0f, 0f)), knot);
                Cord(_cordApex, Vector3.Lerp(_knot.position + Vector3.down * 0.02f, _peg.position, _pin), knot);
            }
        }

        // A unit cord along +Z stretched from a to b.
        private static void Cord(Transform cord, Vector3 a, Vector3 b)
        {
            if (cord == null) return;
            Vector3 d = b - a;
            cord.position = a;
            if (d.sqrMagnitude > 1e-8f) cord.rotation = Quaternion.LookRotation(d, Vector3.up);
            cord.localScale = new Vector3(1f, 1f, d.magnitude);
        }
    }

    /// <summary>Hand reel: the wound line shrinks as it pays out, the spool turns.</summary>
    public class ReelVisual : MonoBehaviour
    {
        private Transform _spool, _wound, _exit;
        private float _rps;
        public Transform LineExit => _exit;

        public void Setup(Transform spool, Transform wound, Transform drag)
        {
            _spool = spool; _wound = wound; _exit = drag;
        }

        /// <summary>0 = empty spool, 1 = full.</summary>
        public void SetLineFill(float fill)
        {
            if (_wound == null) return;
            float r = Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(fill));
            _wound.localScale = new Vector3(1f, r, r);
            _wound.gameObject.SetActive(fill > 0.001f);
        }

        /// <summary>Revolutions per second.</summary>
        public void SetSpin(float rps) => _rps = rps;

        private void Update()
        {
            if (_spool != null && _rps != 0f) _spool.localRotation *= Quaternion.AngleAxis(_rps * 360f * Time.deltaTime, Vector3.right);
        }
    }

    /// <summary>Sandglass: sand runs from the top bulb to the pile; PlayFlip turns the glass over.</summary>
    public class SandglassVisual : MonoBehaviour
    {
        private const int ProfilePoints = 20;
        private Transform _flip, _stream;
        private MeshFilter _top, _topLower, _pile;
        private float _flipT = 1f, _flipDuration, _shown = -1f, _built = -1f;
        public bool IsFlipping => _flipT < 1f;

        /// <summary>
        /// top: the sand turning over with the frame during a flip; topLower: the sand resting in
        /// the upper bulb against the waist; pile: the sand run down into the lower bulb.
        /// </summary>
        public void Setup(Transform flip, MeshFilter top, MeshFilter topLower, MeshFilter pile, Transform stream)
        {
            _flip = flip; _top = top; _topLower = topLower; _pile = pile; _stream = stream;
            SetProgress(0f, false);
        }

        /// <summary>Turns the glass over; the sand that lay in the pile turns with it and is on top at the end.</summary>
        public void PlayFlip(float duration)
        {
            _flipDuration = Mathf.Max(0.01f, duration);
            _flipT = 0f;
            Fill(_top, Mathf.Max(0f, _shown), 0f);
            _built = -1f;
            Fill(_pile, 0f, 0f);
            Fill(_topLower, 0f, 0f);
            if (_stream != null) _stream.gameObject.SetActive(false);
        }

        /// <summary>t: 0 all sand on top, 1 all run down; the stream shows while running.</summary>
        public void SetProgress(float t, bool running)
        {
            t = Mathf.Clamp01(t);
            _shown = t;
            if (_stream != null) _stream.gameObject.SetActive(running && t < 1f);
            // Callers push progress every frame; the sand meshes are rebuilt only when the level
            // moves by a visible step.
            float level = Mathf.Round(t * 200f) / 200f;
            if (level == _built) return;
            _built = level;
            Fill(_top, 0f, 0f);
            Fill(_topLower, 1f, level);
            Fill(_pile, level, 0f);
        }

        private static void Fill(MeshFilter part, float top, float bottom)
        {
            if (part == null) return;
            var profile = new Vector2[ProfilePoints];
            var r = part.GetComponent<MeshRenderer>();
            bool any = SandShape.FillProfile(profile, top, bottom);
            if (any)
            {
                var mb = new MeshBuilder();
                MeshKit.Lathe(mb, profile, 20, 3f, 30f);
                part.sharedMesh = mb.ToMesh("KnotLog_Sand");
            }
            if (r != null) r.enabled = any;
        }

        private void Update()
        {
            if (_flip == null || !IsFlipping) return;
            _flipT = Mathf.Min(1f, _flipT + Time.deltaTime / _flipDuration);
            // The glass is the same both ways up, so a finished turn sets the frame back to rest
            // and the turned sand becomes the top sand.
            _flip.localRotation = Quaternion.AngleAxis(_flipT >= 1f ? 0f : Mathf.SmoothStep(0f, 180f, _flipT), Vector3.right);
            if (_flipT >= 1f) SetProgress(1f - Mathf.Max(0f, _shown), false);
        }
    }

    /// <summary>Patent log register: the flywheel turns with the rotor, the needle shows the knots.</summary>
    public class RegisterVisual : MonoBehaviour
    {
        /// <summary>Needle angle at 0 knots and degrees per knot on the dial.</summary>
        public const float NeedleZero = -135f, DegreesPerKnot = 27f;
        private Transform _fly, _needle, _exit;
        private float _rps;
        public Transform LineExit => _exit;

        public void Setup(Transform flywheel, Transform needle, Transform ext)
        {
            _fly = flywheel; _needle = needle; _exit = ext;
        }

        public void SetFlywheel(float rps) => _rps = rps;

        public void SetDial(float knots)
        {
            if (_needle != null) _needle.localRotation = Quaternion.Euler(0f, NeedleZero + Mathf.Clamp(knots, 0f, 10f) * DegreesPerKnot, 0f);
        }

        private void Update()
        {
            if (_fly != null && _rps != 0f) _fly.localRotation *= Quaternion.AngleAxis(_rps * 360f * Time.deltaTime, Vector3.forward);
        }
    }

    /// <summary>Patent log rotor: spins about its tow axis.</summary>
    public class RotorVisual : MonoBehaviour
    {
        private Transform _spin, _attach;
        private float _rps;
        public Transform LineAttach => _attach;

        public void Setup(Transform spin, Transform attach)
        {
            _spin = spin; _attach = attach;
        }

        public void SetSpin(float rps) => _rps = rps;

        private void Update()
        {
            if (_spin != null && _rps != 0f) _spin.localRotation *= Quaternion.AngleAxis(_rps * 360f * Time.deltaTime, Vector3.forward);
        }
    }
}
