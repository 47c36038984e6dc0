/*
 * Bones that ArmRig drives: an arm chain turns its upper and fore arm toward target directions,
 * a spine bone bends by a rotation; both blend by weight from the animated pose.
 */
using UnityEngine;

namespace KnotLog.Visual.Anim;

internal sealed class ArmChain
{
    private Transform _upper, _fore, _hand;

    public static ArmChain Create(Transform upper, Transform fore, Transform hand)
    {
        if (upper == null || fore == null) return null;
        return new ArmChain { _upper = upper, _fore = fore, _hand = hand };
    }

    /// <summary>Turns each bone so it points along its world-space target, blended by weight.</summary>
    public void Apply(Vector3 upperTarget, Vector3 foreTarget, Vector3 bodyRight, float weight)
    {
        Aim(_upper, _fore.position - _upper.position, upperTarget, weight);
        if (_hand != null) Aim(_fore, _hand.position - _fore.position, foreTarget, weight);
    }

    private static void Aim(Transform bone, Vector3 current, Vector3 target, float weight)
    {
        if (current.sqrMagnitude < 1e-10f || target.sqrMagnitude < 1e-10f) return;
        Quaternion turn = Quaternion.FromToRotation(current, target);
        bone.rotation = Quaternion.Slerp(bone.rotation, turn * bone.rotation, Mathf.Clamp01(weight));
    }
}

internal sealed class SpineBone
{
    private Transform _bone;

    public static SpineBone Create(Transform bone) => bone == null ? null : new SpineBone { _bone = bone };

    /// <summary>Bends the bone by the world-space rotation, scaled by the global weight.</summary>
    public void Apply(Quaternion bend, float global)
    {
        _bone.rotation = Quaternion.Slerp(Quaternion.identity, bend, Mathf.Clamp01(global)) * _bone.rotation;
    }
}
