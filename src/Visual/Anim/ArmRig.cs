/*
 * Finds a character's arm and spine bones once through Build, then on each Apply turns a pose
 * sample's body-space targets into world rotations and hands them to the spine bones and arm
 * chains. The body rotation carries sample directions out of body space, and the global weight
 * scales every part, so a zero global weight or a zero arm weight leaves that part untouched.
 */
using UnityEngine;

namespace KnotLog.Visual.Anim;

// Aggregates the limb chains and spine bones of one character into a single driver.
// Views without an animator get an empty rig, which makes the whole thing a no-op
// for them.
internal sealed class ArmRig
{
    public ArmChain Left;
    public ArmChain Right;
    public SpineBone Chest;       // Spine1
    public SpineBone UpperChest;  // Spine2

    /// <summary>
    /// Only the arm chains count, so a rig with spine bones but no arm chain reports invalid.
    /// </summary>
    public bool Valid => Left != null || Right != null;

    public static ArmRig Build(Animator anim)
    {
        var rig = new ArmRig();
        // A null animator yields a rig with every field null, so Valid is false and Apply touches
        // nothing.
        if (anim == null) return rig;

        // Humanoid avatars resolve bones through the avatar mapping; anything that
        // isn't mapped falls back to a search for the bone by name.
        bool human = anim.isHuman && anim.avatar != null;
        Transform Bone(HumanBodyBones id, string name)
        {
            var t = human ? anim.GetBoneTransform(id) : null;
            return t != null ? t : Utils.FindChild(anim.transform, name, Utils.IterativeSearchType.DepthFirst);
        }

        rig.Left = ArmChain.Create(Bone(HumanBodyBones.LeftUpperArm, "LeftArm"),
                                   Bone(HumanBodyBones.LeftLowerArm, "LeftForeArm"),
                                   Bone(HumanBodyBones.LeftHand, "LeftHand"));
        rig.Right = ArmChain.Create(Bone(HumanBodyBones.RightUpperArm, "RightArm"),
                                    Bone(HumanBodyBones.RightLowerArm, "RightForeArm"),
                                    Bone(HumanBodyBones.RightHand, "RightHand"));
        rig.Chest = SpineBone.Create(Bone(HumanBodyBones.Chest, "Spine1"));
        rig.UpperChest = SpineBone.Create(Bone(HumanBodyBones.UpperChest, "Spine2"));
        return rig;
    }

    // Scatter the sample's motion across the spine and the two arms, each scaled
    // by the global weight and the arm's own weight.
    public void Apply(in PoseSample s, Quaternion body, float global)
    {
        // The spine goes first so the arm chains below inherit its bend; with both
        // spine bones present each takes half of it.
        if ((Mathf.Abs(s.Yaw) + Mathf.Abs(s.Pitch)) > 0.01f && global > 0.001f)
        {
            // Example: Yaw 16 and Pitch 7 on a rig with both spine bones bend each bone by 8°
            // about world up and 3.5° about the body's right axis.
            float share = Chest != null && UpperChest != null ? 0.5f : 1f;
            Quaternion bodyBend = Quaternion.AngleAxis(s.Yaw * share, Vector3.up)
                                 * Quaternion.AngleAxis(s.Pitch * share, body * Vector3.right);
            if (Chest != null) Chest.Apply(bodyBend, global);
            if (UpperChest != null) UpperChest.Apply(bodyBend, global);
        }

        // Arm directions are stored in body space, so each is rotated by body here. An arm's
        // effective weight is its own weight times global, e.g. 0.85 × 0.5 = 0.425, and below
        // 0.001 the chain is skipped.
        var bodyRight = body * Vector3.right;
        var lw = s.Left.Weight * global;
        if (Left != null && lw > 0.001f)
            Left.Apply(body * s.Left.Upper, body * s.Left.Fore, bodyRight, lw);
        var rw = s.Right.Weight * global;
        if (Right != null && rw > 0.001f)
            Right.Apply(body * s.Right.Upper, body * s.Right.Fore, bodyRight, rw);
    }
}
