/*
 * Builds the GameObjects for a chip log (board, reel, sandglass), a patent log (register, rotor)
 * and two static bundles, all from meshes generated in code. Each Create method calls Mats.Init,
 * then runs Build helpers into a PartSet, whose indexer gives a MeshBuilder per material and whose
 * Push/Pop stack places parts. Emit then hangs the collected geometry under the given transform.
 * The single instruments pass their key transforms to a visual component's Setup. The bundles call
 * the same Build helpers under pushed transforms, emit one combined object and centre it on its
 * bounds. Shared constants tie the parts together; for example, the register's line exit sits at
 * the far end of the flywheel eye.
 */
using System.Collections.Generic;
using UnityEngine;

namespace KnotLog.Visual
{
    // Procedural models for the log instruments and their carryable bundles.
    // Everything is built in local space from lathed, extruded and primitive parts.
    public static class Props
    {
        // --- fixed dimensions, metres ----------------------------------------------
        internal const float ChipR = 0.30f;          // board radius
        /// <summary>
        /// Besides the board thickness, this value is a peg profile height and the register base
        /// thickness, whose box spans y 0 to 0.025.
        /// </summary>
        internal const float ChipT = 0.025f;         // board thickness
        /// <summary>
        /// BuildChipBoard pushes the sector up by this height, so the board's origin and its two
        /// 45° edges hang from y 0.12 in chip space.
        /// </summary>
        internal const float ChipApexY = 0.12f;      // board sector origin height
        internal const float PegLen = 0.036f;        // peg length
        /// <summary>
        /// Also the height of the spool centre, the arm tops and the iron axle. Rolling the frame
        /// 90° about z in the chip-log bundle moves this point to (-0.195, 0, 0).
        /// </summary>
        internal const float ReelAxleY = 0.195f;     // spool axis above the rest face
        /// <summary>
        /// Flanges are lathed at ±0.07 with thickness 0.012, so each outer face sits at 0.082, the
        /// flangeFace used for the lagging boards and hub.
        /// </summary>
        internal const float FlangeX = 0.07f;        // flange centres out either side
        internal const float FlangeT = 0.012f;       // flange thickness
        internal const float FlangeR = 0.12f;        // flange radius
        internal const float CoreR = 0.034f;         // winding core radius
        /// <summary>
        /// With ArmT, each arm spans x 0.097 to 0.111 on its side. The axle bosses cover exactly
        /// that range, and the iron end caps sit on the outer face at 0.111.
        /// </summary>
        internal const float ArmX = 0.104f;          // arm faces either side of the axis
        internal const float ArmT = 0.014f;          // arm thickness
        /// <summary>
        /// WoundMaxR equals the radial scale that the chip-log bundle applies to BuildWound's coil,
        /// whose radii are near 1.
        /// </summary>
        internal const float WoundMinR = 0.036f, WoundMaxR = 0.104f;
        /// <summary>
        /// Nine turns times eight slices per turn gives the base coil 73 profile points, slice 0
        /// through slice 72 inclusive.
        /// </summary>
        private const int WoundTurns = 9;            // coil turns
        private const int WoundPer = 8;              // profile slices per turn
        internal const float RegAxisY = 0.098f;      // register axis above the base
        /// <summary>
        /// The flywheel eye reaches a further 0.0868 along -z, so the eye ends at about -0.219, the
        /// z of RegLineExit.
        /// </summary>
        internal const float RegFlyZ = -0.132f;      // flywheel position along the axis
        internal const float RegDialZ = 0.005f;      // dial centre
        /// <summary>
        /// Equals RegAxisY plus 0.0505, the inner step of the bezel profile, so the dial face lies
        /// on that step.
        /// </summary>
        internal const float RegDialY = 0.1485f;     // dial face height above the base
        internal const float RegDialR = 0.0372f;     // dial radius

        // Corner of the board where a bridle cord attaches.
        internal static Vector3 ChipCorner(int side)
        {
            // The point lies 0.266 from the sector origin (0, ChipApexY) along a 45° diagonal:
            // 0.266 × 0.7071 ≈ 0.1881 sideways, and 0.12 − 0.1881 ≈ −0.0681 in y. side is −1 or +1
            // for the two corners.
            return new Vector3(side * 0.266f * 0.70710677f, -0.0680904f, 0.0145f);
        }

        // Seat of the retaining peg.
        internal static Vector3 ChipPegSeat => new Vector3(0f, 0.07f, 0.0133f);

        // --- chip and log ------------------------------------------------------------
        public static GameObject CreateChip()
        {
            // Every public Create method calls this first, before any Mats member is read to
            // choose a material or builder.
            Mats.Init();
            var root = new GameObject("KnotLog_Chip");
            var tr = root.transform;

            // One PartSet serves the board, peg and knot. Each Build call is followed by Emit onto
            // its own child, so the three become separate transforms passed to ChipVisual.Setup.
            var set = new PartSet();
            var boardTr = MeshKit.Child(tr, "Board");
            BuildChipBoard(set);
            set.Emit(boardTr, "Board");

            var pegTr = MeshKit.Child(tr, "Peg");
            BuildPeg(set);
            set.Emit(pegTr, "Peg");

            // Three cords: two arms to the board corners plus the apex cord. Unit
            // cylinders, posed by the visual.
            var cordMesh = UnitCordMesh(0.0032f);
            // The three cord parts share one mesh of unit length along z, so a cord's z scale
            // equals its length.
            var cordL = CordPart(tr, "CordL", cordMesh);
            var cordR = CordPart(tr, "CordR", cordMesh);
            var cordApex = CordPart(tr, "CordApex", cordMesh);

            // Bridle knot.
            var knotTr = MeshKit.Child(tr, "BridleKnot", ChipKnotPinned, Quaternion.identity);
            // Built at the knot child's origin, because knotTr already sits at ChipKnotPinned.
            MeshKit.Ellipsoid(set[Mats.Rope], Vector3.zero, new Vector3(0.012f, 0.011f, ArmT), Quaternion.identity, 12, 8);
            set.Emit(knotTr, "Knot");

            var vis = root.AddComponent<ChipVisual>();
            vis.Setup(boardTr, pegTr, cordL, cordR, cordApex, knotTr);
            return root;
        }

        // --- reel ---------------------------------------------------------------------
        public static GameObject CreateReel()
        {
            Mats.Init();
            var root = new GameObject("KnotLog_Reel");
            var tr = root.transform;

            // The frame is emitted straight onto the root. The Spool child sits at axle height and
            // its geometry is built about its own origin, so rotating that transform turns the
            // spool about the axle.
            var set = new PartSet();
            BuildReelFrame(set);
            set.Emit(tr, "Frame");

            var spool = MeshKit.Child(tr, "Spool", new Vector3(0f, ReelAxleY, 0f), Quaternion.identity);
            BuildReelSpool(set);
            set.Emit(spool, "Spool");

            // Wound is a child of Spool and follows it. BuildWound makes radii near 1, and this
            // method applies no scale to the child.
            var woundTr = MeshKit.Child(spool, "Wound");
            BuildWound(set);
            set.Emit(woundTr, "Wound");

            // LineExit is made at the root origin and has no mesh.
            var dragTr = MeshKit.Child(tr, "LineExit");
            var vis = root.AddComponent<ReelVisual>();
            vis.Setup(spool, woundTr, dragTr);
            return root;
        }

        // --- sandglass -----------------------------------------------------------------
        public static GameObject CreateSandglass()
        {
            Mats.Init();
            var root = new GameObject("KnotLog_Sandglass");
            // Flip is raised 0.15 because the lower plate's profile bottoms out at y −0.15, so the
            // glass stands on the root origin.
            var flip = MeshKit.Child(root.transform, "Flip", new Vector3(0f, 0.15f, 0f), Quaternion.identity);

            var set = new PartSet();
            BuildSandglassFrame(set);
            set.Emit(flip, "Glass");

            // Sand surfaces, filled in by the visual, and the falling stream.
            var top = SandPart(flip, "SandTop", Quaternion.identity);
            // This surface differs from SandTop by a 180° turn about x.
            var topLower = SandPart(flip, "SandTopLower", Quaternion.Euler(180f, 0f, 0f));
            var pile = SandPart(flip, "SandPile", Quaternion.identity);

            var streamMb = new MeshBuilder();
            // A 0.0009-radius cylinder one unit long, pointing down from its origin. It is placed
            // 0.0015 below the waist and created with viz: false.
            MeshKit.Cylinder(streamMb, Vector3.zero, Vector3.down, 0.0009f, 6, false, 1f, 1f);
            var stream = MeshKit.Part(flip, "Stream", streamMb.ToMesh("KnotLog_SandStream"), Mats.Sand, viz: false).transform;
            stream.localPosition = new Vector3(0f, -0.0015f, 0f);

            var vis = root.AddComponent<SandglassVisual>();
            vis.Setup(flip, top, topLower, pile, stream);
            return root;
        }

        // --- register ------------------------------------------------------------------
        public static GameObject CreateRegister()
        {
            Mats.Init();
            var root = new GameObject("KnotLog_Register");
            var tr = root.transform;

            var set = new PartSet();
            BuildRegisterBody(set);
            set.Emit(tr, "Body");

            // The child sits on the register axis at RegFlyZ. BuildFlywheel works about the
            // origin, so the wheel is centred on that axis.
            var flyTr = MeshKit.Child(tr, "Flywheel", new Vector3(0f, RegAxisY, RegFlyZ), Quaternion.identity);
            BuildFlywheel(set);
            set.Emit(flyTr, "Fly");

            // The needle sits 0.0012 above the dial face at RegDialY and starts turned −135° about
            // y.
            var needleTr = MeshKit.Child(tr, "Needle", new Vector3(0f, RegDialY + 0.0012f, RegDialZ), Quaternion.Euler(0f, -135f, 0f));
            BuildNeedle(set);
            set.Emit(needleTr, "Needle");

            // LookRotation(Vector3.back) aims this child's forward along −z. RegLineExit is the
            // far end of the flywheel eye.
            var extTr = MeshKit.Child(tr, "LineExit", RegLineExit, Quaternion.LookRotation(Vector3.back, Vector3.up));
            var vis = root.AddComponent<RegisterVisual>();
            vis.Setup(flyTr, needleTr, extTr);
            return root;
        }

        // --- rotor ----------------------------------------------------------------------
        public static GameObject CreateRotor()
        {
            Mats.Init();
            var root = new GameObject("KnotLog_Rotor");
            // Spin is at the root origin and BuildRotor lathes along z, so rotating Spin about z
            // turns the rotor about its own axis.
            var spin = MeshKit.Child(root.transform, "Spin");

            var set = new PartSet();
            BuildRotor(set);
            set.Emit(spin, "Rotor");

            // RotorEye's z of 0.18 is the eye ring's centre at 0.1725 plus its 0.0075 major
            // radius, the outer end of the towing eye.
            var attach = MeshKit.Child(root.transform, "LineAttach", RotorEye, Quaternion.identity);
            var vis = root.AddComponent<RotorVisual>();
            vis.Setup(spin, attach);
            return root;
        }

        // --- bundles ---------------------------------------------------------------------

        public static GameObject CreateChipLogBundle()
        {
            Mats.Init();
            var root = new GameObject("KnotLog_ChipLogBundle");
            // Everything here goes into one PartSet emitted once as "Bundle", so parts are placed
            // by pushed transforms instead of child objects.
            var set = new PartSet();

            // These are three nested pushes. The 90° roll about z lays the reel on its side, the
            // second moves to the axle, and the third scales y and z by 0.104 so the coil reaches
            // WoundMaxR. The three Pops unwind them.
            set.Push(Vector3.zero, Quaternion.Euler(0f, 0f, 90f));
            BuildReelFrame(set);
            set.Push(new Vector3(0f, ReelAxleY, 0f), Quaternion.identity);
            BuildReelSpool(set);
            set.Push(Vector3.zero, Quaternion.identity, new Vector3(1f, WoundMaxR, WoundMaxR));
            BuildWound(set);
            set.Pop(); set.Pop(); set.Pop();

            // Rotating (0, ReelAxleY, 0) by 90° about z gives (−0.195, 0, 0), the rolled spool
            // axis. Later positions are offsets from it.
            var reelFace = new Vector3(-ReelAxleY, 0f, 0f); // spool axis with the reel rolled onto its side
            var c = reelFace + new Vector3(-0.007f, 0.1375f, 0f);

            // Detached chip lying beside the reel.
            var chipRot = Quaternion.Euler(0f, 90f, 0f) * Quaternion.Euler(-90f, 0f, 0f);
            // Kept as a matrix because it is used twice: pushed for the board and peg, and applied
            // by hand to the cord ends after it is popped.
            var boardLM = Matrix4x4.TRS(c, chipRot, Vector3.one);
            set.Push(boardLM);
            BuildChipBoard(set);
            // Nested inside boardLM, so the peg lands at ChipPegSeat in board space.
            set.Push(ChipPegSeat, Quaternion.identity);
            BuildPeg(set);
            set.Pop();
            set.Pop();

            // The three cords from the corners and the peg to the bridle knot.
            var eye = reelFace + new Vector3(0.24f, 0.1355f, 0.03f);
            // The cords are added after the board pushes are popped, so their end points are
            // carried from board space into bundle space with boardLM.
            var cornerNegW = boardLM.MultiplyPoint3x4(ChipCorner(-1));
            var cornerPosW = boardLM.MultiplyPoint3x4(ChipCorner(1));
            // The apex cord starts 0.032 along z from the peg seat, near the peg's end; the peg
            // profile runs to 0.036.
            var apexW = boardLM.MultiplyPoint3x4(ChipPegSeat + new Vector3(0f, 0f, 0.032f));
            // All three cords meet at eye, where the bridle knot ellipsoid is then placed.
            MeshKit.Cylinder(set[Mats.Rope], cornerNegW, eye, 0.0032f, 8, false, 1f, 12f);
            MeshKit.Cylinder(set[Mats.Rope], cornerPosW, eye, 0.0032f, 8, false, 1f, 12f);
            MeshKit.Cylinder(set[Mats.Rope], apexW, eye, 0.0032f, 8, false, 1f, 12f);
            MeshKit.Ellipsoid(set[Mats.Rope], eye, new Vector3(0.012f, 0.011f, ArmT), Quaternion.identity, 12, 8);

            // Slack line from the knot toward the reel, sagging in the middle.
            var slackEnd = reelFace + new Vector3(0.1f, 0.04f, 0.03f);
            // The midpoint of the eye-to-end line, moved 0.012 along x and 0.012 down to give the
            // sag.
            var slackMid = Vector3.Lerp(eye, slackEnd, 0.5f) + new Vector3(0.012f, -0.012f, 0f);
            // The slack is two straight cylinders meeting at slackMid. The sphere of the same
            // 0.007 radius fills the joint between them.
            MeshKit.Cylinder(set[Mats.Rope], eye, slackMid, 0.007f, 10, false, 1f, 6f);
            MeshKit.Cylinder(set[Mats.Rope], slackMid, slackEnd, 0.007f, 10, false, 1f, 6f);
            MeshKit.Sphere(set[Mats.Rope], slackMid, 0.007f, 10, 6);

            // Sandglass beside the reel, turned 20 degrees and scaled down.
            float glassDrop = -0.1167f;
            var glassLoc = reelFace + new Vector3(0f, glassDrop + 0.1125f, -0.18025f);
            // The 20° turn and 0.75 scale apply to the frame, sand and lashing until the Pop
            // below.
            set.Push(glassLoc, Quaternion.Euler(0f, 20f, 0f), Vector3.one * 0.75f);
            BuildSandglassFrame(set);
            var profB = new Vector2[20];
            // The sand lathe is added only when FillProfile returns true; otherwise the bundled
            // glass has no sand mesh.
            if (SandShape.FillProfile(profB, 1f, 0f))
            {
                MeshKit.Lathe(set[Mats.Sand], profB, 20, 3f, 30f, null, false);
            }
            // Lashing around the glass.
            MeshKit.Torus(set[Mats.Rope], new Vector3(0f, -0.01f, 0f), Quaternion.identity,
                0.0722f, 0.0042f, 28, 8, 8f, 1f);
            set.Pop();

            // Two parallel cords run from the glass to the reel, offset ±0.006 at the glass end
            // and ±FlangeT at the reel end. The glass push is already popped, so both ends are in
            // bundle space.
            var hoseExitPos = glassLoc + new Vector3(0f, -0.0075f, 0.05415f);
            var hoseEyePos = reelFace + new Vector3(0f, -0.0075f, -0.102f);
            MeshKit.Cylinder(set[Mats.Rope], hoseExitPos + Vector3.up * 0.006f, hoseEyePos + Vector3.up * FlangeT, 0.0042f, 8, false, 1f, 12f);
            MeshKit.Cylinder(set[Mats.Rope], hoseExitPos - Vector3.up * 0.006f, hoseEyePos - Vector3.up * FlangeT, 0.0042f, 8, false, 1f, 12f);

            set.Emit(root.transform, "Bundle");
            // Runs after Emit, so the whole bundle, including the hand-placed cords, is centred.
            MeshKit.CenterOnBounds(root);
            return root;
        }

        public static GameObject CreatePatentLogBundle()
        {
            Mats.Init();
            var root = new GameObject("KnotLog_PatentLogBundle");
            var set = new PartSet();

            // Instrument body at rest.
            BuildRegisterBody(set);
            // The flywheel is placed at its register position but rolled 18° about z. The needle
            // below uses the same pose as in CreateRegister.
            set.Push(new Vector3(0f, RegAxisY, RegFlyZ), Quaternion.Euler(0f, 0f, 18f));
            BuildFlywheel(set);
            set.Pop();
            set.Push(new Vector3(0f, RegDialY + 0.0012f, RegDialZ), Quaternion.Euler(0f, -135f, 0f));
            BuildNeedle(set);
            set.Pop();

            // Coiled line beside it: five slightly tilted turns.
            var c = new Vector3(0.175f, 0f, -0.02f);
            // Each turn gets its own radius and a 41° yaw step, so the turns do not coincide.
            float[] radii = { 0.06f, 0.073f, 0.086f, 0.066f, 0.08f };
            for (int i = 0; i < radii.Length; i++)
            {
                // The three lower turns lie flat; the two upper ones ride on top.
                float lift = i < 3 ? 0.0062f : 0.01674f;
                // The sin and cos terms keep the tilts within ±2.5° about x and ±2° about z.
                var rot = Quaternion.Euler(2.5f * Mathf.Sin(i * 1.7f), i * 41f, 2f * Mathf.Cos(i * 2.3f));
                // For the lower turns, lift equals the 0.0062 tube radius, so they rest on y 0.
                MeshKit.Torus(set[Mats.Line],
                    c + new Vector3(0.002f * i, lift, -0.002f * i),
                    rot, radii[i], 0.0062f, 36, 8, 14f, 1f);
            }

            // Rotor lying on top of the coil.
            float housingTop = 0.02294f;
            var rotorPos = c + new Vector3(0f, housingTop + 0.0296982f, 0.035f);
            var rotorRot = Quaternion.Euler(0f, 0f, 14f);
            // The rotor is rolled 14° about z. The same rotorRot later locates its eye.
            set.Push(rotorPos, rotorRot);
            BuildRotor(set);
            set.Pop();

            // The line from the register to the coil, and from the coil to the rotor eye.
            var exitPos = RegLineExit;
            var gripPos = new Vector3(0.05f, 0.035f, -0.235f);
            // Its y of 0.0124 is twice the tube radius, the top of the lower coil turns.
            var logPos = c + new Vector3(-0.075f, 0.0062f * 2f, -0.045f);
            MeshKit.Cylinder(set[Mats.Line], exitPos, gripPos, 0.0062f, 10, false, 1f, 14f);
            MeshKit.Cylinder(set[Mats.Line], gripPos, logPos, 0.0062f, 10, false, 1f, 14f);
            // Fills the joint at gripPos between the two line segments.
            MeshKit.Sphere(set[Mats.Line], gripPos, 0.0062f, 10, 6);
            // RotorEye is rotated by the rotor's pushed rotation and added to its position, so
            // this segment ends on the rotor's towing eye.
            var eyePos = rotorPos + rotorRot * RotorEye;
            var eyeOver = c + new Vector3(0.02f, housingTop, 0.08f);
            MeshKit.Cylinder(set[Mats.Line], eyeOver, eyePos, 0.00558f, 10, false, 1f, 14f);

            set.Emit(root.transform, "Bundle");
            MeshKit.CenterOnBounds(root);
            return root;
        }

        // --- part builders ------------------------------------------------------------------

        // Log chip: wooden sector board with a lead strip on the rim, iron studs on
        // both faces, a socket boss for the peg and rope eyes at the corners.
        internal static void BuildChipBoard(PartSet s)
        {
            // Only the sector, lead strip and studs use this push. The socket and rope eyes after
            // the Pop use chip coordinates directly, because ChipCorner already includes the apex
            // height.
            s.Push(new Vector3(0f, ChipApexY, 0f), Quaternion.identity);
            MeshKit.Sector(s[Mats.Wood], 0f, ChipR, -45f, 45f, ChipT, 28, 1.6f);
            // The lead strip covers radius 0.284 to 0.304 over ±38°. It is 0.032 thick against the
            // board's 0.025.
            MeshKit.Sector(s[Mats.Lead], 0.284f, 0.304f, -38f, 38f, 0.032f, 24, 6f);
            for (int i = -1; i <= 1; i++)
            {
                // i = −1, 0, 1 gives studs at −25°, 0° and 25° on radius 0.2935, inside the lead
                // strip band. Each position gets one stud per face, at z ±0.016.
                Vector3 risePoint = MeshKit.SectorDir(i * 25f * Mathf.Deg2Rad) * 0.2935f;
                for (int side = -1; side <= 1; side += 2)
                {
                    MeshKit.Ellipsoid(s[Mats.Iron], risePoint + new Vector3(0f, 0f, side * 0.016f),
                        new Vector3(0.0042f, 0.0042f, 0.0016f), Quaternion.identity, 10, 5);
                }
            }
            s.Pop();
            // Socket boss the peg sits in.
            var socket = new List<Vector2>
            {
                new Vector2(0.0085f, -0.0005f),
                new Vector2(0.0085f, 0.0028f),
                new Vector2(0.0074f, 0.0038f),
                new Vector2(0.005f, 0.0038f),
                new Vector2(0.0046f, 0.003f),
                new Vector2(0.0046f, 0.0008f),
                new Vector2(0.0046f, 0.0008f),
                new Vector2(0f, 0.0008f)
            };
            // Lathed about z at (0, 0.07, 0.0125), just behind ChipPegSeat at z 0.0133.
            MeshKit.LatheZ(s[Mats.DarkWood], new Vector3(0f, 0.07f, 0.0125f), socket, 16, 1f, 30f, false);
            // Rope eyes at the corners.
            for (int side = -1; side <= 1; side += 2)
            {
                // Placed at the same points where the bridle cords start.
                MeshKit.Ellipsoid(s[Mats.Rope], ChipCorner(side), new Vector3(0.0068f, 0.0068f, 0.005f), Quaternion.identity, 10, 6);
            }
        }

        // Retaining peg, lathed about z.
        internal static void BuildPeg(PartSet s)
        {
            // The profile runs along z from 0 to 0.036, PegLen's value. FlangeT, ChipT and CoreR
            // here only supply the heights 0.012, 0.025 and 0.034.
            var pegProfile = new List<Vector2>
            {
                new Vector2(0f, 0f),
                new Vector2(0.0028f, 0f),
                new Vector2(0.0036f, 0.002f),
                new Vector2(0.0042f, FlangeT),
                new Vector2(0.0043f, ChipT),
                new Vector2(0.006f, 0.027f),
                new Vector2(0.006f, 0.030f),
                new Vector2(0.0045f, 0.031f),
                new Vector2(0.0045f, 0.033f),
                new Vector2(0.0052f, CoreR),
                new Vector2(0.004f, PegLen),
                new Vector2(0f, PegLen)
            };
            MeshKit.LatheZ(s[Mats.DarkWood], Vector3.zero, pegProfile, 12, 1f, 3f, capEnd: true);
        }

        // Unit cylinder for the chip cords: 8 slices, open ends, unit length along z.
        private static Mesh UnitCordMesh(float radius)
        {
            var mb = new MeshBuilder();
            // Runs from the origin to (0, 0, 1), matching the z-scale posing of the cords.
            MeshKit.Cylinder(mb, Vector3.zero, new Vector3(0f, 0f, 1f), radius, 8, false, 1f, 4f);
            return mb.ToMesh("KnotLog_Cord");
        }

        private static Transform CordPart(Transform parent, string name, Mesh mesh)
        {
            // Every cord part uses the Rope material and is created with viz: true.
            return MeshKit.Part(parent, name, mesh, Mats.Rope, viz: true).transform;
        }

        // Log reel frame: two wooden arms with axle bosses and iron end caps, a base
        // bar, a turned handle and the iron axle.
        // Frame-local: axis along X, up along +Y.
        internal static void BuildReelFrame(PartSet s)
        {
            // 0.195 − 0.044 = 0.151. Centred at 0.044 + 0.0755 = 0.1195, each arm runs from y
            // 0.044 up to the axle height.
            float armHt = ReelAxleY - 0.044f;
            var drag = new List<Vector2>
            {
                new Vector2(0.0066f, 0f),
                new Vector2(0.011f, 0f),
                new Vector2(0.011f, 0.0022f),
                new Vector2(0.0095f, 0.0034f),
                new Vector2(0.0068f, 0.0046f),
                new Vector2(0.0035f, 0.0054f),
                new Vector2(0f, 0.0057f)
            };
            // Each side builds an arm, its axle boss and an end cap. The base bar after the loop
            // spans y 0.044 to 0.066 and x ±0.111, flush with the arm bottoms and outer faces.
            for (int side = -1; side <= 1; side += 2)
            {
                MeshKit.Box(s[Mats.Wood], new Vector3(side * ArmX, 0.044f + armHt * 0.5f, 0f),
                    new Vector3(ArmT, armHt, 0.032f), Quaternion.identity, 2f);
                MeshKit.Cylinder(s[Mats.Wood], new Vector3(side * 0.097f, ReelAxleY, 0f),
                    new Vector3(side * 0.111f, ReelAxleY, 0f), 0.019f, 24, true, 1f, 2f);
                // End cap lathed about x, mirrored on the -X side.
                s.Push(new Vector3(side * 0.111f, ReelAxleY, 0f), side > 0 ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f));
                // The push sets the cap on the arm's outer face. On the −X side the 180° yaw turns
                // the profile, so the cap extends away from the arm on both sides.
                MeshKit.LatheX(s[Mats.Iron], Vector3.zero, drag, 16, 1f, 1f);
                s.Pop();
            }
            // Base bar and turned handle.
            MeshKit.Box(s[Mats.Wood], new Vector3(0f, 0.055f, 0f), new Vector3(0.222f, 0.022f, 0.036f), Quaternion.identity, 2f);
            var crown = new List<Vector2>
            {
                new Vector2(0f, -0.105f),
                new Vector2(0.012f, -0.105f),
                new Vector2(0.019f, -0.101f),
                new Vector2(0.0225f, -0.094f),
                new Vector2(0.022f, -0.087f),
                new Vector2(0.018f, -0.081f),
                new Vector2(0.0165f, -0.074f),
                new Vector2(0.0172f, -0.058f),
                new Vector2(0.0184f, -0.038f),
                new Vector2(0.0182f, -0.018f),
                new Vector2(0.0168f, 0.002f),
                new Vector2(0.0156f, 0.016f),
                new Vector2(0.016f, 0.02f),
                new Vector2(0.019f, 0.024f),
                new Vector2(0.0205f, 0.029f),
                new Vector2(0.0205f, 0.037f),
                new Vector2(0.0185f, 0.041f),
                new Vector2(0.0175f, 0.044f),
                new Vector2(0f, 0.044f)
            };
            MeshKit.Lathe(s[Mats.DarkWood], crown, 24, 1f, 2.5f, null, capEnd: true);
            // Iron axle through both arms.
            MeshKit.Cylinder(s[Mats.Iron], new Vector3(-0.117f, ReelAxleY, 0f),
                new Vector3(0.117f, ReelAxleY, 0f), 0.0065f, 12, true, 1f, 1f);
        }

        // Spool: a flange on each side with a rim lip, crossed lagging boards, a hub
        // with four iron rivets, and the winding core between the flanges.
        internal static void BuildReelSpool(PartSet s)
        {
            // The flange reaches FlangeR (0.12) with a rim lip; its thickness runs from 0 to
            // FlangeT along x.
            var flangeProfile = new List<Vector2>
            {
                new Vector2(0f, 0f),
                new Vector2(0.116f, 0f),
                new Vector2(0.116f, 0f),
                new Vector2(FlangeR, 0.003f),
                new Vector2(FlangeR, 0.009f),
                new Vector2(0.116f, FlangeT),
                new Vector2(0.116f, FlangeT),
                new Vector2(0f, FlangeT)
            };
            // The hub profile rises 0.0135 along x from the flange's outer face and narrows from
            // radius 0.024 to the axis.
            var hubProfile = new List<Vector2>
            {
                new Vector2(0.024f, 0f),
                new Vector2(0.024f, 0.009f),
                new Vector2(0.021f, FlangeT),
                new Vector2(FlangeT, 0.0132f),
                new Vector2(0f, 0.0135f)
            };
            for (int side = -1; side <= 1; side += 2)
            {
                // The −X side reuses the same profiles under a 180° yaw, so flanges, boards, hubs
                // and rivets are mirrored at ±FlangeX.
                s.Push(Vector3.zero, side > 0 ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f));
                // Lathed from x 0.07, so the flange spans 0.070 to 0.082.
                MeshKit.LatheX(s[Mats.Wood], new Vector3(FlangeX, 0f, 0f), flangeProfile, 40, MeshKit.Tiles(FlangeR, 2f), 2f);

                // Crossed lagging boards on the outer face of the flange.
                const float flangeFace = 0.082f;
                // flangeFace (0.082) is FlangeX + FlangeT, the flange's outer face, so this 0.008
                // board spans 0.082 to 0.090. The crossing board is 0.0078 thick at 0.0862 and
                // turned 90° about x.
                MeshKit.Box(s[Mats.Wood], new Vector3(flangeFace + 0.004f, 0f, 0f), new Vector3(0.008f, 0.21f, 0.022f), Quaternion.identity, 2f);
                MeshKit.Box(s[Mats.Wood], new Vector3(flangeFace + 0.0042f, 0f, 0f), new Vector3(0.0078f, 0.21f, 0.022f), Quaternion.Euler(90f, 0f, 0f), 2f);

                // Hub and its four iron rivets.
                MeshKit.LatheX(s[Mats.DarkWood], new Vector3(flangeFace, 0f, 0f), hubProfile, 20, 1f, 4f);
                for (int k = 0; k < 4; k++)
                {
                    // k = 0 to 3 places rivets at 0°, 90°, 180° and 270° on radius 0.09, on the
                    // board faces at x 0.0901.
                    float ang = k * Mathf.PI / 2f;
                    MeshKit.Ellipsoid(s[Mats.Iron],
                        new Vector3(flangeFace + 0.0081f, Mathf.Cos(ang) * 0.09f, Mathf.Sin(ang) * 0.09f),
                        new Vector3(0.0022f, 0.0048f, 0.0048f), Quaternion.identity, 10, 5);
                }
                s.Pop();
            }
            // The winding core runs between the flanges' inner faces at ±FlangeX.
            MeshKit.Cylinder(s[Mats.Wood], new Vector3(-FlangeX, 0f, 0f), new Vector3(FlangeX, 0f, 0f), CoreR, 24, false, 1f, 2f);
        }

        // Wound line: a ribbed coil across the full width, with three darker bands.
        internal static void BuildWound(PartSet s)
        {
            // The base coil covers all nine turns. The bands at turns 2–3, 5–6 and 7–8 use scale
            // 1.008, so they lie just outside it.
            WoundProfile(s[Mats.Rope], 0, WoundTurns, 1f);
            WoundProfile(s[Mats.RopeDark], 2, 3, 1.008f);
            WoundProfile(s[Mats.RopeDark], 5, 6, 1.008f);
            WoundProfile(s[Mats.RopeDark], 7, 8, 1.008f);
        }

        /// <summary>
        /// Each slice yields (radius, x): x moves linearly across the spool and the radius dips at
        /// whole turns. At slice 4, turns is 0.5, x = −0.07 + 0.14 × 0.5 / 9 ≈ −0.0622 and r =
        /// scale × 1.0. At slice 8, sin is 0, so r = 0.955 × scale.
        /// </summary>
        private static void WoundProfile(MeshBuilder mb, int fromTurn, int toTurn, float scale)
        {
            var profile = new List<Vector2>();
            // The bounds are inclusive, so turns 2 to 3 give slices 16 through 24, nine points.
            for (int slice = fromTurn * WoundPer; slice <= toTurn * WoundPer; slice++)
            {
                float turns = slice / (float)WoundPer;
                float x = -FlangeX + 2f * FlangeX * turns / WoundTurns;
                float r = scale * (0.955f + 0.045f * Mathf.Sqrt(Mathf.Abs(Mathf.Sin(Mathf.PI * turns))));
                profile.Add(new Vector2(r, x));
            }
            // Radii are near 1. The chip-log bundle scales y and z by 0.104 to bring them to spool
            // size.
            MeshKit.LatheX(mb, Vector3.zero, profile, 36, 10f, 25f);
        }

        // Sandglass: two wooden end plates with a rope ring, three turned posts each,
        // and the glass bulbs (inner and outer surface), mirrored top and bottom;
        // a rope ring at the waist.
        // Frame-local: axis Y, waist at the origin.
        internal static void BuildSandglassFrame(PartSet s)
        {
            // The plate spans y −0.15 to −0.128. The posts start on its top face at −0.128.
            var plate = new List<Vector2>
            {
                new Vector2(0f, -0.15f),
                new Vector2(0.068f, -0.15f),
                new Vector2(0.068f, -0.15f),
                new Vector2(0.073f, -0.1485f),
                new Vector2(0.075f, -0.145f),
                new Vector2(0.075f, -0.14f),
                new Vector2(0.0725f, -0.1385f),
                new Vector2(0.0725f, -0.1375f),
                new Vector2(0.0738f, -0.136f),
                new Vector2(0.0738f, -0.132f),
                new Vector2(0.0712f, -0.1292f),
                new Vector2(0.066f, -0.128f),
                new Vector2(0.066f, -0.128f),
                new Vector2(0f, -0.128f)
            };
            // Each post rises from the plate top to y 0, the waist, where the mirrored half's post
            // meets it.
            var post = new List<Vector2>
            {
                new Vector2(0f, -0.128f),
                new Vector2(0.0105f, -0.128f),
                new Vector2(0.0105f, -0.1215f),
                new Vector2(0.0088f, -0.1185f),
                new Vector2(0.0068f, -0.113f),
                new Vector2(0.0074f, -0.108f),
                new Vector2(0.009f, -0.1045f),
                new Vector2(0.0074f, -0.1005f),
                new Vector2(0.0064f, -0.096f),
                new Vector2(0.0058f, -0.065f),
                new Vector2(0.0055f, -0.032f),
                new Vector2(0.006f, -0.015f),
                new Vector2(0.0072f, -0.008f),
                new Vector2(0.0088f, -0.0035f),
                new Vector2(0.009f, -0.0012f),
                new Vector2(0.009f, 0f)
            };
            // Begins with a base disc out to 80% of the glass radius at −0.126, then samples the
            // glass from the bottom up to the waist.
            var outer = new List<Vector2>
            {
                new Vector2(0f, -0.126f),
                new Vector2(SandShape.OuterR(0.126f) * 0.8f, -0.126f)
            };
            const int glassSteps = 22;
            // 22 steps give 23 points: i = 0 is at localY 0.126 and i = 22 at 0.
            for (int i = 0; i <= glassSteps; i++)
            {
                float localY = 0.126f * (1f - i / (float)glassSteps);
                outer.Add(new Vector2(SandShape.OuterR(localY), -localY));
            }
            var inner = new List<Vector2>();
            // Runs the other way, from the waist (i = 22 gives y 0) down to −0.1244, then closes
            // inward to the axis. It ends 0.0006 short of the outer surface's depth.
            for (int i = glassSteps; i >= 0; i--)
            {
                float localY = 0.1244f * (1f - i / (float)glassSteps);
                inner.Add(new Vector2(SandShape.InnerR(localY), -localY));
            }
            inner.Add(new Vector2(SandShape.InnerR(0.1244f) * 0.8f, -0.1244f));
            inner.Add(new Vector2(0f, -0.1244f));

            for (int half = 0; half < 2; half++)
            {
                // The second half is the first rotated 180° about x, so the plates sit at y ±0.15
                // and the bulbs mirror each other.
                s.Push(Vector3.zero, half == 0 ? Quaternion.identity : Quaternion.Euler(180f, 0f, 0f));
                MeshKit.Lathe(s[Mats.Wood], plate, 40, MeshKit.Tiles(0.075f, 2f), 2f, null, false);
                // The ring sits at y −0.125, 0.0024 beyond the glass's outer radius at the base
                // and just above the plate top at −0.128.
                MeshKit.Torus(s[Mats.DarkWood], new Vector3(0f, -0.125f, 0f), Quaternion.identity,
                    SandShape.OuterR(0.126f) + 0.0024f, 0.0032f, 28, 8, 3f, 1f);
                for (int k = 0; k < 3; k++)
                {
                    float ang = k * 120f * Mathf.Deg2Rad;
                    // Three posts at 120° on radius 0.062, inside the plate's flat top radius of
                    // 0.066.
                    s.Push(new Vector3(Mathf.Cos(ang) * 0.062f, 0f, Mathf.Sin(ang) * 0.062f), Quaternion.identity);
                    MeshKit.Lathe(s[Mats.DarkWood], post, 14, 1f, 3f, null, true);
                    s.Pop();
                }
                MeshKit.Lathe(s[Mats.Glass], inner, 32, 1f, 1f, null, false);
                MeshKit.Lathe(s[Mats.Glass], outer, 32, 1f, 1f, null, false);
                s.Pop();
            }

            // Rope ring at the waist.
            MeshKit.Torus(s[Mats.Rope], Vector3.zero, Quaternion.identity, 0.0071f, 0.0027f, 18, 8, 4f, 1f);
        }

        // An empty, hidden sand surface; the visual fills its mesh.
        private static MeshFilter SandPart(Transform flip, string name, Quaternion rot)
        {
            var r = MeshKit.Part(flip, name, null, Mats.Sand, viz: true);
            var tr = r.transform;
            tr.localRotation = rot;
            r.enabled = false;
            return r.GetComponent<MeshFilter>();
        }

        // Register: brass body lathed about z, gear housing at the back, dial bezel,
        // dial face and glass, wooden base and two iron mounting brackets.
        internal static void BuildRegisterBody(PartSet s)
        {
            // The cup runs along z from −0.11 to 0.092 with a lip at each end. The loop below adds
            // a quarter-circle dome.
            var cup = new List<Vector2>
            {
                new Vector2(0f, -0.11f),
                new Vector2(0.036f, -0.11f),
                new Vector2(0.041f, -0.108f),
                new Vector2(0.044f, -0.104f),
                new Vector2(0.0475f, -0.101f),
                new Vector2(0.0475f, -0.093f),
                new Vector2(0.045f, -0.09f),
                new Vector2(0.045f, 0.078f),
                new Vector2(0.0475f, 0.081f),
                new Vector2(0.0475f, 0.089f),
                new Vector2(0.044f, 0.092f)
            };
            // i = 1 to 8 gives angles π/16 to π/2, with radius 0.044 cos a and z 0.092 + 0.04 sin
            // a. i = 8 lands on the axis at z 0.132.
            for (int i = 1; i <= 8; i++)
            {
                float a = i / 8f * Mathf.PI * 0.5f;
                cup.Add(new Vector2(0.044f * Mathf.Cos(a), 0.092f + 0.04f * Mathf.Sin(a)));
            }
            MeshKit.LatheZ(s[Mats.Brass], new Vector3(0f, RegAxisY, 0f), cup, 40, 2f, 4f);
            // Shaft housing toward the flywheel.
            var housing = new List<Vector2>
            {
                new Vector2(0f, -0.122f),
                new Vector2(0.011f, -0.122f),
                new Vector2(0.013f, -0.119f),
                new Vector2(0.013f, -0.109f)
            };
            // The housing spans z −0.122 to −0.109, behind the cup's end at −0.11.
            MeshKit.LatheZ(s[Mats.Brass], new Vector3(0f, RegAxisY, 0f), housing, 20, 1f, 4f);
            // Dial bezel, face and glass.
            // Profile heights 0 to 0.0555 are relative to the axis height after the push to
            // RegDialZ. The inner step at (RegDialR, 0.0505) is where the dial face lies.
            var dial = new List<Vector2>
            {
                new Vector2(0.041f, 0f),
                new Vector2(0.041f, 0.044f),
                new Vector2(0.0445f, 0.0465f),
                new Vector2(0.0445f, 0.052f),
                new Vector2(0.0425f, 0.0555f),
                new Vector2(0.0385f, 0.0555f),
                new Vector2(RegDialR, 0.052f),
                new Vector2(RegDialR, 0.0505f)
            };
            s.Push(new Vector3(0f, RegAxisY, RegDialZ), Quaternion.identity);
            MeshKit.Lathe(s[Mats.Brass], dial, 40, 2f, 4f);
            s.Pop();
            MeshKit.Disc(s[Mats.DialFace], new Vector3(0f, RegDialY, RegDialZ), RegDialR, 48, 0.43f, 180f);
            // The glass lies 0.0042 above the face at 0.1527. Its radius of 0.0385 matches the
            // bezel lip's inner radius, whose top is at 0.098 + 0.0555 = 0.1535.
            MeshKit.Disc(s[Mats.Glass], new Vector3(0f, RegDialY + 0.0042f, RegDialZ), 0.0385f, 40, 0.5f, 0f);
            // The base spans y 0 to 0.025 and z −0.08 to 0.09, that is, 0.005 ± 0.085.
            MeshKit.Box(s[Mats.DarkWood], new Vector3(0f, 0.0125f, RegDialZ), new Vector3(0.085f, ChipT, 0.17f), Quaternion.identity, 3f);
            // Iron bands around the body, each on a bracket bolted to the base.
            var guard = new List<Vector2>
            {
                new Vector2(0.0452f, -0.007f),
                new Vector2(0.0495f, -0.007f),
                new Vector2(0.0495f, -0.007f), new Vector2(0.0495f, 0.007f),
                new Vector2(0.0495f, 0.007f), new Vector2(0.0452f, 0.007f)
            };
            for (int side = -1; side <= 1; side += 2)
            {
                // yo is a z offset: the bands sit at z ±0.055 along the body.
                float yo = side * 0.055f;
                MeshKit.LatheZ(s[Mats.Iron], new Vector3(0f, RegAxisY, yo), guard, 40, 2f, 6f);
                var armH = 0.057f;
                // The bracket runs from the base top at ChipT (0.025) to armH (0.057), giving
                // centre 0.041 and height 0.032.
                MeshKit.Box(s[Mats.Iron], new Vector3(0f, (ChipT + armH) * 0.5f, yo),
                    new Vector3(0.03f, armH - ChipT, ArmT), Quaternion.identity, 6f);
                // The foot plate spans y 0.025 to 0.029 on the base top. The bolt heads sit on its
                // top at x ±0.0215.
                MeshKit.Box(s[Mats.Iron], new Vector3(0f, 0.027f, yo), new Vector3(0.056f, 0.004f, 0.032f), Quaternion.identity, 6f);
                for (int t = -1; t <= 1; t += 2)
                {
                    MeshKit.Ellipsoid(s[Mats.Iron], new Vector3(t * 0.0215f, 0.027f + 0.002f, yo),
                        new Vector3(0.0045f, 0.0026f, 0.0045f), Quaternion.identity, 12, 6);
                }
            }
        }

        // Flywheel: hub, rim torus, six tapered spokes, two weights and a shaft with
        // an eye at its end.
        internal static void BuildFlywheel(PartSet s)
        {
            // Every flywheel part goes into this one Brass builder.
            var m = s[Mats.Brass];
            var boss = new List<Vector2>
            {
                new Vector2(0f, -0.014f),
                new Vector2(0.009f, -0.014f),
                new Vector2(FlangeT, -0.011f),
                new Vector2(FlangeT, 0.006f),
                new Vector2(0.010f, 0.009f),
                new Vector2(0f, 0.009f)
            };
            MeshKit.LatheZ(m, Vector3.zero, boss, 20, 1f, 4f);
            // The rim's centre radius is 0.064 with a 0.0055 tube, so its inner edge is 0.0585.
            // The spokes, from 0.010 to 0.060, run into it.
            MeshKit.Torus(m, Vector3.zero, MeshKit.AlongZ, 0.064f, 0.0055f, 48, 10, 4f, 1f);
            for (int i = 0; i < 6; i++)
            {
                // Spokes sit every 60°. The two weights at x ±0.036 lie on spokes i = 0 and i = 3.
                float ang = i * Mathf.PI * 2f / 6f;
                var dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                MeshKit.Cylinder(m, dir * 0.010f, dir * 0.060f, 0.0042f, 0.0032f, 10, false, false, 1f, 1f, false);
            }
            // Weights on the spokes, shaft and eye.
            MeshKit.Sphere(m, new Vector3(0.036f, 0f, 0f), 0.0075f, 14, 8);
            MeshKit.Sphere(m, new Vector3(-0.036f, 0f, 0f), 0.0075f, 14, 8);
            // The shaft ends at z −0.0715. The eye's centre at −0.079 with major radius 0.0078
            // puts its near edge at −0.0712, at the shaft end, and its far edge at −0.0868.
            MeshKit.Cylinder(m, new Vector3(0f, 0f, -0.012f), new Vector3(0f, 0f, -0.0715f), 0.0045f, 0.004f, 12, false, true, 1f, 1f, false);
            MeshKit.Torus(m, new Vector3(0f, 0f, -0.079f), MeshKit.AlongX, 0.0078f, 0.0021f, 20, 8, 1f, 1f);
        }

        // Needle: a flat iron pointer extruded from its outline, with a brass cap
        // over the pivot.
        internal static void BuildNeedle(PartSet s)
        {
            // The outline is symmetric about x 0, from the tip at −0.031 to the tail at 0.009. It
            // is extruded 0.001 thick.
            var yoke = new Vector2[]
            {
                new Vector2(0f, -0.031f),
                new Vector2(0.0011f, -0.004f),
                new Vector2(0.0019f, 0f),
                new Vector2(0.0014f, 0.009f),
                new Vector2(-0.0014f, 0.009f),
                new Vector2(-0.0019f, 0f),
                new Vector2(-0.0011f, -0.004f)
            };
            MeshKit.ExtrudeXZ(s[Mats.Iron], yoke, 0f, 0.001f, 20f);
            var bowl = new List<Vector2>
            {
                new Vector2(0.0034f, -0.0002f),
                new Vector2(0.0034f, 0.0012f),
                new Vector2(0.0026f, 0.0022f),
                new Vector2(0f, 0.0026f)
            };
            // The pivot cap is lathed at the needle's origin and stands 0.0026 high.
            MeshKit.Lathe(s[Mats.Brass], bowl, 16, 1f, 1f);
        }

        // Rotor: lathed brass body along z, a ring around the body, four helical
        // fins at the tail and the towing eye at the nose.
        internal static void BuildRotor(PartSet s)
        {
            // The body runs along z from the tail at −0.19 to the nose at 0.1665 and is widest,
            // 0.025, near z 0.02.
            var body = new List<Vector2>
            {
                new Vector2(0f, -0.19f),
                new Vector2(0.004f, -0.19f),
                new Vector2(0.007f, -0.186f),
                new Vector2(0.012f, -0.162f),
                new Vector2(0.0175f, -0.122f),
                new Vector2(0.0215f, -0.075f),
                new Vector2(0.0245f, -0.025f),
                new Vector2(0.025f, 0.02f),
                new Vector2(0.0248f, 0.055f),
                new Vector2(0.0238f, 0.08f),
                new Vector2(0.0212f, 0.104f),
                new Vector2(0.017f, 0.126f),
                new Vector2(0.0115f, 0.143f),
                new Vector2(0.0068f, 0.153f),
                new Vector2(0.0046f, 0.157f),
                new Vector2(0.0046f, 0.163f),
                new Vector2(0.0058f, 0.1645f),
                new Vector2(0.004f, 0.1665f),
                new Vector2(0f, 0.1665f)
            };
            MeshKit.LatheZ(s[Mats.Brass], Vector3.zero, body, 32, 2f, 6f, false);
            // The ring at z −0.02 has radius 0.0252, just over the body radius of about 0.0245 to
            // 0.025 there.
            MeshKit.Torus(s[Mats.Brass], new Vector3(0f, 0f, -0.02f), MeshKit.AlongZ, 0.0252f, 0.0016f, 32, 6, 1f, 1f);
            for (int fin = 0; fin < 4; fin++)
            {
                // Four fins 90° apart, starting at 15°, run along the tail from z −0.172 to
                // −0.078.
                MeshKit.HelicalFin(s[Mats.Brass], -0.172f, -0.078f, 0.005f, 0.042f, 0.03f, fin * 90f + 15f, 32f, 0.0022f, 10, 10f);
            }
            // The eye ring's centre at 0.1725 is past the nose at 0.1665; its outer end at 0.18 is
            // RotorEye.
            MeshKit.Torus(s[Mats.Brass], new Vector3(0f, 0f, 0.1725f), MeshKit.AlongX, 0.0075f, 0.0021f, 20, 8, 1f, 1f);
        }

        /// <summary>
        /// The bridle knot rests 0.35 along +z from the chip root; CreateChip puts BridleKnot here.
        /// </summary>
        internal static readonly Vector3 ChipKnotPinned = new Vector3(0f, 0f, 0.35f);
        /// <summary>
        /// Used for the register's LineExit child and as the start of the line in the patent-log
        /// bundle.
        /// </summary>
        internal static readonly Vector3 RegLineExit = new Vector3(0f, RegAxisY, -0.219f);
        /// <summary>
        /// Used for the rotor's LineAttach child and, rotated by rotorRot, for the bundled line's
        /// end.
        /// </summary>
        internal static readonly Vector3 RotorEye = new Vector3(0f, 0f, 0.18f);
    }
}
