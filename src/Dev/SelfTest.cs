/*
 * Runs a developer self test when the KNOTLOG_SELFTEST environment variable names an output
 * folder: TryStart attaches the component, and Run waits for the main menu and ObjectDB, renders
 * props and icons to PNG, drives the HUD through scripted sessions with screenshots and poses the
 * menu preview character. With KNOTLOG_SELFTEST_WORLD=1 it skips the poses and instead loads a
 * test world, puts a pushed ship on open sea and plays the chip log and patent log through,
 * logging readings against the known push speed. With KNOTLOG_SELFTEST_PLAY=1 it only prepares
 * that scene and leaves it to the player. Every step appends to _report, which OnLog also feeds
 * with Unity errors, and outside play mode the report goes to report.txt before the game quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Managers;
using KnotLog.Core;
using KnotLog.Gameplay;
using KnotLog.Net;
using KnotLog.UI;
using KnotLog.Visual;
using UnityEngine;
using UnityEngine.UI;

namespace KnotLog.Dev
{
    /// <summary>
    /// Dev-only self test: with the environment variable KNOTLOG_SELFTEST set to an output folder, props, icons
    /// and HUD states are rendered to PNG a few seconds after game start, a report is written, then the game quits.
    /// </summary>
    public class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Output folder taken from the environment variable; every PNG and report.txt is written
        /// under it, so Start creates it first.
        /// </summary>
        private string _out;
        /// <summary>
        /// Collects one line per finished step, failure, shot and Unity error; written to
        /// report.txt at the end of Run (twice in world mode).
        /// </summary>
        private readonly List<string> _report = new List<string>();
        /// <summary>
        /// Menu preview character posed by Poses; LateUpdate reads it every frame while _posing is
        /// set.
        /// </summary>
        private Player _preview;
        /// <summary>
        /// Reel prop created in Poses and carried in the preview character's left hand by
        /// LateUpdate until Poses destroys it.
        /// </summary>
        private GameObject _reel;
        /// <summary>
        /// Gate for LateUpdate: true only between the start and end of the pose sequence, and
        /// cleared again at the start of WorldTest.
        /// </summary>
        private bool _posing;

        /// <summary>
        /// Entry point: does nothing unless the variable holds a non-empty path, so a normal game
        /// start never adds the component.
        /// </summary>
        public static void TryStart(GameObject host)
        {
            string dir = Environment.GetEnvironmentVariable("KNOTLOG_SELFTEST");
            if (string.IsNullOrEmpty(dir)) return;
            // Keeps the game running when its window loses focus, so the unattended test does not
            // stall in the background.
            Application.runInBackground = true;
            var c = host.AddComponent<SelfTest>();
            // Set right after AddComponent; Start runs on a later frame and relies on _out already
            // being filled.
            c._out = dir;
        }

        private void Start()
        {
            // CreateDirectory succeeds when the folder already exists, so a rerun reuses the same
            // folder and overwrites its files.
            Directory.CreateDirectory(_out);
            // Hooked before any step runs so errors logged by the mod itself while rendering or
            // playing land in the report too.
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        /// <summary>
        /// Only Error and Exception entries are kept, each with its stack trace on the following
        /// lines; warnings and plain logs are ignored.
        /// </summary>
        private void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception)
                _report.Add($"[{type}] {condition}\n{stackTrace}");
        }

        /// <summary>
        /// Main sequence. Steps run in a fixed order and each is wrapped by Step or Safe, so one
        /// failing step is reported and the rest still run.
        /// </summary>
        private IEnumerator Run()
        {
            // wait until the menu (and ObjectDB with our prefabs) is ready
            float timeout = Time.realtimeSinceStartup + 600f;
            // Polls once per frame for up to 600 s of real time; after the timeout it carries on
            // anyway, and later steps report what is missing.
            while ((FejdStartup.instance == null || ObjectDB.instance == null) && Time.realtimeSinceStartup < timeout)
                yield return null;
            // Extra 4 s settle time after the menu and ObjectDB exist, before anything is
            // rendered.
            yield return new WaitForSecondsRealtime(4f);

            // Play mode leaves the scene to a human: the log hook is removed, no report is written
            // and the game is not quit.
            if (Environment.GetEnvironmentVariable("KNOTLOG_SELFTEST_PLAY") == "1")
            {
                Application.logMessageReceived -= OnLog;
                yield return StartCoroutine(Safe(PlayMode()));
                yield break;
            }

            // Reports whether both item prefabs are in ObjectDB, as two booleans; a null ObjectDB
            // reads as false rather than throwing.
            _report.Add("items registered: chip=" + (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(Items.ChipLogPrefab) != null)
                + " patent=" + (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(Items.PatentLogPrefab) != null));

            // Synchronous steps go through Step; the HUD and pose steps span several frames and go
            // through Safe instead.
            Step("props", RenderProps);
            Step("icons", SaveIcons);
            yield return StartCoroutine(Safe(HudStates()));
            // World mode skips the menu poses, since WorldTest leaves the menu for a loaded world
            // anyway.
            if (Environment.GetEnvironmentVariable("KNOTLOG_SELFTEST_WORLD") != "1")
                yield return StartCoroutine(Safe(Poses()));
            // Written once before the world test so everything gathered so far is on disk even if
            // the world load stalls or the game ends during it.
            File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
            if (Environment.GetEnvironmentVariable("KNOTLOG_SELFTEST_WORLD") == "1")
                yield return StartCoroutine(Safe(WorldTest()));
            // Second write replaces the first with the full report, including the world lines.
            File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
            Application.logMessageReceived -= OnLog;
            // Short real-time pause after the last write before quitting.
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        /// <summary>
        /// Runs a synchronous step and records either "ok: name" or the full exception text;
        /// exceptions never leave this method.
        /// </summary>
        private void Step(string name, Action a)
        {
            try { a(); _report.Add("ok: " + name); }
            catch (Exception e) { _report.Add($"FAILED {name}: {e}"); }
        }

        // runs a coroutine and reports an exception instead of letting it end the whole run
        private IEnumerator Safe(IEnumerator inner)
        {
            // Steps the inner enumerator by hand. C# forbids a yield return inside a try that has
            // a catch, so Current is stored inside the try and yielded after it. Only exceptions
            // thrown by inner's own MoveNext are caught here; whatever inner yields (waits or
            // nested enumerators) is handed to Unity to run.
            while (true)
            {
                object current;
                try
                {
                    // A normal end of inner ends this wrapper too.
                    if (!inner.MoveNext()) yield break;
                    current = inner.Current;
                }
                catch (Exception e)
                {
                    // The failure is recorded and the wrapper ends, so the caller's yield return
                    // finishes and Run moves on to its next step.
                    _report.Add("step failed: " + e);
                    yield break;
                }
                yield return current;
            }
        }

        /// <summary>
        /// Creates a fresh prop for every image, since Render destroys whatever object it is given.
        /// State setters are applied only when the visual component is present, so a prop without
        /// one is still rendered in its default state.
        /// </summary>
        private void RenderProps()
        {
            // Material setup runs before the first prop is built.
            Mats.Init();
            Render("chip_pinned", Props.CreateChip(), RenderManager.IsometricRotation);
            Render("chip_side", Props.CreateChip(), Quaternion.Euler(0f, 90f, 0f));
            // unpinned: show it flat too
            var cf = Props.CreateChip();
            var cv = cf.GetComponent<ChipVisual>();
            // The same chip prop as above, switched to its unpinned state before rendering; drawn
            // from 1.5 times the default distance.
            if (cv != null) cv.SetPinned(false);
            Render("chip_flat", cf, RenderManager.IsometricRotation, 1.5f);
            var reel = Props.CreateReel();
            Render("reel_full", reel, RenderManager.IsometricRotation);
            var reel2 = Props.CreateReel();
            var rv2 = reel2.GetComponent<ReelVisual>();
            // Line fill set to 0.3 so the reel shows a partly emptied state next to the full one.
            if (rv2 != null) rv2.SetLineFill(0.3f);
            Render("reel_low", reel2, Quaternion.Euler(0f, 90f, 0f));
            var sg = Props.CreateSandglass();
            var sv = sg.GetComponent<SandglassVisual>();
            // Sandglass shown part-way at 0.35 with the second argument true, against a copy at 1
            // with false for the emptied-top image.
            if (sv != null) sv.SetProgress(0.35f, true);
            Render("sandglass_running", sg, Quaternion.Euler(10f, 20f, 0f));
            var sg2 = Props.CreateSandglass();
            var sv2 = sg2.GetComponent<SandglassVisual>();
            if (sv2 != null) sv2.SetProgress(1f, false);
            Render("sandglass_empty_top", sg2, Quaternion.Euler(10f, 20f, 0f));
            var reg = Props.CreateRegister();
            var rv = reg.GetComponent<RegisterVisual>();
            // Dial set to 7.5 so the register image shows a non-zero reading; the second register
            // is left at its default and viewed from above.
            if (rv != null) rv.SetDial(7.5f);
            Render("register", reg, RenderManager.IsometricRotation);
            Render("register_top", Props.CreateRegister(), Quaternion.Euler(60f, 0f, 0f));
            Render("rotor", Props.CreateRotor(), Quaternion.Euler(0f, 90f, 0f));
            Render("bundle_chiplog", Props.CreateChipLogBundle(), RenderManager.IsometricRotation);
            Render("bundle_patentlog", Props.CreatePatentLogBundle(), RenderManager.IsometricRotation);
        }

        /// <summary>
        /// Renders one object to a 512x512 sprite and saves it as prop_&lt;name&gt;.png. The object
        /// is always destroyed in the finally block, whether rendering succeeds, returns null or
        /// throws, so callers must not reuse it.
        /// </summary>
        private void Render(string name, GameObject go, Quaternion rot, float distance = 1f)
        {
            try
            {
                // run Update for a number of frames so moving parts are caught mid-motion, not at frame 0
                foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>())
                {
                    // Update is looked up by reflection on each MonoBehaviour of the prop, public
                    // or not, and called 60 times by hand, since the prop is never active in a
                    // scene long enough for Unity to call it.
                    var update = mb.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (update == null) continue;
                    // The first exception from a component's Update stops the loop for that
                    // component only; the other components still get their 60 calls.
                    for (int f = 0; f < 60; f++) { try { update.Invoke(mb, null); } catch { break; } }
                }
                // UseCache false forces a new render for every call; the same prefab is rendered
                // several times here in different states and would otherwise risk reusing an
                // earlier picture.
                var sprite = RenderManager.Instance.Render(new RenderManager.RenderRequest(go)
                {
                    Rotation = rot,
                    Width = 512,
                    Height = 512,
                    DistanceMultiplier = distance,
                    ParticleSimulationTime = -1f,
                    UseCache = false
                });
                // A null sprite is reported by name and nothing is saved for that prop.
                if (sprite == null) { _report.Add("render null: " + name); return; }
                SavePng(sprite.texture, Path.Combine(_out, "prop_" + name + ".png"));
            }
            finally { UnityEngine.Object.DestroyImmediate(go); }
        }

        /// <summary>
        /// Saves each item icon sprite if it exists; a missing icon is silently skipped and leaves
        /// no line in the report.
        /// </summary>
        private void SaveIcons()
        {
            if (Items.ChipLogIcon != null) SavePng(Items.ChipLogIcon.texture, Path.Combine(_out, "icon_chiplog.png"));
            if (Items.PatentLogIcon != null) SavePng(Items.PatentLogIcon.texture, Path.Combine(_out, "icon_patentlog.png"));
        }

        /// <summary>
        /// Copies any texture into a readable Texture2D: Blit draws it into a temporary ARGB32
        /// render texture, ReadPixels reads from the active render texture, and the previous active
        /// one is restored so other rendering is not left pointing at the temporary.
        /// </summary>
        private static void SavePng(Texture tex, string path)
        {
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var t2 = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            t2.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            t2.Apply();
            RenderTexture.active = prev;
            // The temporary texture goes back to the pool as soon as its pixels are read.
            RenderTexture.ReleaseTemporary(rt);
            // texture write API differs between unity versions; use the encoder in reflection
            File.WriteAllBytes(path, EncodePng(t2));
            // The CPU copy is only needed for encoding and is destroyed once the bytes are on
            // disk.
            UnityEngine.Object.Destroy(t2);
        }

        /// <summary>
        /// Looks up ImageConversion.EncodeToPNG by reflection. When the type or method cannot be
        /// found it returns an empty array, so the PNG file is written with zero bytes instead of
        /// the call throwing.
        /// </summary>
        private static byte[] EncodePng(Texture2D tex)
        {
            var enc = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
            return enc != null ? (byte[])enc.Invoke(null, new object[] { tex }) : new byte[0];
        }

        /// <summary>
        /// Builds a private overlay canvas, redirects the HUD onto it through LogHud.ParentOverride
        /// and feeds the HUD views from scripted LogSession objects, taking a screenshot of each
        /// state. The override and canvas are reset at the end so later HUD use goes to its normal
        /// parent.
        /// </summary>
        private IEnumerator HudStates()
        {
            // HUD on its own overlay canvas
            var canvasGo = new GameObject("KnotLog_TestCanvas", typeof(Canvas), typeof(CanvasScaler));
            var c = canvasGo.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 5000 draws this canvas above the other overlay canvases so the
            // screenshots show the HUD unobscured.
            c.sortingOrder = 5000;
            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales with screen size from a 1920x1080 reference, so the HUD has the same layout
            // in the shots whatever the window size.
            scaler.referenceResolution = new Vector2(1920, 1080);
            LogHud.ParentOverride = canvasGo.transform;

            // Session objects are driven by hand here; Tick takes a time step and a second value,
            // and the session's own rules decide the phase and knot count.
            var settings = new LogSessionSettings { LineLength = 300 };
            var view = new ChipLogView();
            var s = new LogSession(settings);
            s.Begin();
            s.ChipLanded(4);
            s.Tick(1.0, 7.0);
            // Holds the first state on screen for 1.2 s of real time so the HUD's animations
            // settle before the shot.
            yield return DriveHud(s.FillView(view), 1.2f);
            yield return Shot("hud_1_stray");

            s.Tick(0.1, 10.5);
            double d = 10.5;
            // 160 ticks of 0.1 each are 16 time units; d grows by 0.344648 per tick, 55.14368 over
            // the loop, from 10.5 to about 65.64.
            for (int i = 0; i < 160; i++)
            {
                d += 0.344648;
                int before = s.KnotsPassed;
                s.Tick(0.1, d);
                // A pulse is triggered only on the tick where the knot count changes, as a live
                // count would show it.
                if (s.KnotsPassed != before) LogHud.PulseKnot(s.KnotsPassed, false);
                LogHud.UpdateChipLog(s.FillView(view));
                LogHud.Tick(0.1f);
            }
            // The static logbook is shared with the real controller; its entries at this point are
            // passed to the HUD as they stand.
            LogHud.SetLogbook(ChipLogController.Logbook.Entries);
            yield return DriveHud(s.FillView(view), 0.4f);
            yield return Shot("hud_2_counting");

            LogHud.ShowCall(Lang.T("knotlog_call_turn"));
            yield return DriveHud(s.FillView(view), 0.25f);
            yield return Shot("hud_3_call");

            // Keeps ticking with the same step until the session leaves Timing; there is no
            // timeout, so this depends on the session's own end rule.
            while (s.Phase == LogPhase.Timing) { d += 0.344648; s.Tick(0.1, d); }
            var result = s.Result;
            result.Stamp = "Day 12, 14:30";
            ChipLogController.Logbook.Add(new LogbookEntry { Stamp = "Day 12, 14:02", Knots = 4.25, Source = LogSource.ChipLog });
            ChipLogController.Logbook.Add(new LogbookEntry { Stamp = "Day 12, 14:20", Knots = 7.9, Source = LogSource.PatentLog });
            // Three entries are added to the shared static logbook; WorldTest clears it before
            // each of its measurements so its readings start at index 0.
            ChipLogController.Logbook.Add(new LogbookEntry { Stamp = result.Stamp, Knots = result.Knots, Source = LogSource.ChipLog });
            LogHud.ShowResult(result);
            LogHud.SetLogbook(ChipLogController.Logbook.Entries);
            yield return DriveHud(s.FillView(view), 1.0f);
            yield return Shot("hud_4_result");
            // Passing null clears the chip log view before the patent log panel is shown alone.
            LogHud.UpdateChipLog(null);

            var pv = new PatentLogView { Knots = 8.4f, TripMiles = 12.37, TotalMiles = 104.2, Deployment = 1f, RotorRevolutionsPerSecond = 4.2f };
            // 40 frames with a 0.05 step each, 2 time units in all, let the patent log panel's
            // animation run before the shot.
            for (int i = 0; i < 40; i++) { LogHud.UpdatePatentLog(pv); LogHud.Tick(0.05f); yield return null; }
            yield return Shot("hud_5_patent");

            // the by-hand panel: line flowing, count advancing
            var manual = new LogSession(new LogSessionSettings { Mode = CountingMode.Manual });
            manual.Begin();
            manual.ChipLanded(11.0);
            manual.Tick(5.0, 40.0);
            manual.CountKnot();
            manual.CountKnot();
            yield return DriveHud(manual.FillView(new ChipLogView()), 1.0f);
            yield return Shot("hud_6_manual");

            // Order matters: the HUD is torn down while its override parent still exists, then the
            // override is cleared, then the canvas goes.
            LogHud.Destroy();
            LogHud.ParentOverride = null;
            UnityEngine.Object.Destroy(canvasGo);
        }

        /// <summary>
        /// Feeds the same view every frame for the given real-time span, ticking the HUD with
        /// unscaled delta time so game time scale has no effect.
        /// </summary>
        private IEnumerator DriveHud(ChipLogView v, float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end)
            {
                LogHud.UpdateChipLog(v);
                LogHud.Tick(Time.unscaledDeltaTime);
                yield return null;
            }
        }

        /// <summary>
        /// Waits for the end of the frame so the HUD has been drawn, then asks Unity for a
        /// full-screen capture; the two following frames give the capture time to finish before the
        /// step counts as done.
        /// </summary>
        private IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
            // Report entry marks the request; the file itself is written by Unity's capture.
            _report.Add("shot: " + name);
        }

        /// <summary>
        /// Poses the menu preview character with the mod's arm poses while holding the reel, taking
        /// a screenshot per pose. It ends early with a report line when the menu or a preview
        /// character is missing.
        /// </summary>
        private IEnumerator Poses()
        {
            var fs = FejdStartup.instance;
            if (fs == null) yield break;
            // Character selection is opened so the menu creates a preview player; 3 s are allowed
            // for it to appear.
            fs.ShowCharacterSelection();
            yield return new WaitForSecondsRealtime(3f);
            _preview = fs.GetPreviewPlayer();
            if (_preview == null) { _report.Add("no preview character (no profile?)"); yield break; }
            var arms = ArmPoseDriver.Get(_preview);
            _reel = Props.CreateReel();
            // From here LateUpdate applies the poses and moves the reel each frame.
            _posing = true;

            arms.SetPose(ArmPose.HoldReel, 0.2f);
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("pose_1_holdreel");

            bool released = false;
            // The callback only sets a flag; the throw takes 2.4 as its argument, and the shots at
            // 0.55 s and 1.15 s after its start catch the windup and the release.
            arms.PlayThrow(2.4f, () => released = true);
            yield return new WaitForSecondsRealtime(0.55f);
            yield return Shot("pose_2_windup");
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Shot("pose_3_release");
            yield return new WaitForSecondsRealtime(1.6f);
            // Reports whether the release callback ran within about 2.75 s of real time plus the
            // shot frames.
            _report.Add("throw released: " + released);

            arms.SetPose(ArmPose.Haul, 0.2f);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Shot("pose_4_haul");
            arms.SetPose(ArmPose.Stream, 0.2f);
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Shot("pose_5_stream");
            // Pose None is shot last to show the arms back without a mod pose.
            arms.SetPose(ArmPose.None, 0.2f);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Shot("pose_6_none");

            // Cleared before the reel is destroyed so LateUpdate stops moving it.
            _posing = false;
            UnityEngine.Object.Destroy(_reel);
        }

        /// <summary>
        /// Runs after animation in the frame, so ApplyAll sets the arm bones after the animator has
        /// written them and the pose is not overwritten before rendering.
        /// </summary>
        private void LateUpdate()
        {
            if (!_posing || _preview == null) return;
            ArmPoseDriver.ApplyAll();
            // keep the reel in the left hand
            var drv = _preview.GetComponent<ArmPoseDriver>();
            if (drv != null && drv.LeftHand != null && _reel != null)
            {
                // The reel's rotation takes only the character's yaw: its forward is flattened
                // onto the horizontal plane before LookRotation.
                var fwd = Vector3.ProjectOnPlane(_preview.transform.forward, Vector3.up).normalized;
                _reel.transform.SetPositionAndRotation(drv.LeftHand.position, Quaternion.LookRotation(fwd, Vector3.up));
            }
        }

        // ----- play mode: a fresh world with a ship at sea and the logs on the hotbar, ready for a hands-on test -----

        private IEnumerator PlayMode()
        {
            // a clean profile and world of the test's own, so a player's saved game is never overwritten
            var fs = FejdStartup.instance;
            // Same profile, world and server setup as WorldTest, followed by a ship at sea and the
            // two log items on the hotbar; no report is written here.
            if (fs == null) yield break;
            // profile.Save writes the "knotlogtester" profile, and SetProfile then makes the game
            // load it.
            var profile = new PlayerProfile("knotlogtester", FileHelpers.FileSource.Local);
            profile.SetName("Logger");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("knotlogtester", FileHelpers.FileSource.Local);
            var world = World.GetCreateWorld("KnotLogTest", FileHelpers.FileSource.Local);
            fs.m_world = world;
            fs.m_startingWorld = true;
            // Hosts the world locally before the scene change so the game starts as a server with
            // this world.
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            fs.TransitionToMainScene();

            float timeout = Time.realtimeSinceStartup + 300f;
            // Waits up to 300 s of real time for the local player, the network scene and the end
            // of any teleport; if the player never appears the method ends quietly.
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting())
                   && Time.realtimeSinceStartup < timeout) yield return null;
            var p = Player.m_localPlayer;
            if (p == null) yield break;
            yield return new WaitForSecondsRealtime(4f);

            if (!FindOcean(p.transform.position, out var sea, out float heading))
            {
                p.Message(MessageHud.MessageType.Center, "KnotLog: no open sea found", 0, null, false);
                yield break;
            }
            // Teleported 3 m above the water level at the chosen spot, then given up to 120 s to
            // finish the teleport and 3 s to settle.
            p.TeleportTo(sea + Vector3.up * 3f, Quaternion.identity, true);
            yield return new WaitForSecondsRealtime(1.0f);
            timeout = Time.realtimeSinceStartup + 120f;
            while (p.IsTeleporting() && Time.realtimeSinceStartup < timeout) yield return null;
            yield return new WaitForSecondsRealtime(3f);

            var shipPrefab = ZNetScene.instance.GetPrefab("VikingShip");
            // Karve is used when the VikingShip prefab cannot be found.
            if (shipPrefab == null) shipPrefab = ZNetScene.instance.GetPrefab("Karve");
            var hullBase = new Vector3(p.transform.position.x, ZoneSystem.instance.m_waterLevel, p.transform.position.z);
            // The hull is placed at water level under the player, turned to the heading FindOcean
            // found with open water ahead.
            var shipGo = UnityEngine.Object.Instantiate(shipPrefab, hullBase, Quaternion.Euler(0f, heading, 0f));
            var ship = shipGo.GetComponent<Ship>();
            yield return new WaitForSecondsRealtime(3f);

            // step onto the deck a little forward of the stern
            var spot = ship.transform.TransformPoint(ShipUtil.AftHullEndLocal(ship)) + ship.transform.forward * 2.2f + Vector3.up * 4f;
            if (ShipUtil.RaycastShip(ship, spot, 8f, out var deckHit)) spot = deckHit.point + Vector3.up * 0.15f;
            p.transform.position = spot;
            // Both the transform and the rigidbody position are set, and velocity zeroed, so
            // physics does not move the player back or carry leftover speed from the teleport.
            p.m_body.position = spot;
            p.m_body.linearVelocity = Vector3.zero;
            // The player faces astern, where the chip log is thrown.
            p.SetLookDir(-ship.transform.forward, 0f);

            // Slots 1 and 2 of the hotbar row; the on-screen message then lists the keys for the
            // hands-on test.
            var inventory = p.GetInventory();
            PutOnHotbar(inventory, Items.ChipLogPrefab, 1);
            PutOnHotbar(inventory, Items.PatentLogPrefab, 2);
            yield return new WaitForSecondsRealtime(1.0f);
            p.Message(MessageHud.MessageType.Center, "KnotLog: [2] / [L] Logge   [3] Patentlog   [J] Glas wechseln\nAn das Ruder (E) und Segel setzen (W) – dann zurück ans Heck und loggen!", 0, null, false);
            KnotLogPlugin.Log.LogInfo("KnotLog play mode ready: ship " + shipPrefab.name + " at " + ship.transform.position);
        }

        // adds the item to the given hotbar slot (or anywhere when that slot is taken), unless the player already has one
        private static void PutOnHotbar(Inventory inv, string prefab, int slot)
        {
            // Looks for an existing item by its name token, picked from the prefab name; any other
            // prefab name is looked up with the patent log token. Nothing is added when the
            // inventory is null or the player already carries one.
            if (inv == null || Items.Find(Player.m_localPlayer, prefab == Items.ChipLogPrefab ? Items.ChipLogToken : Items.PatentLogToken) != null)
                return;
            if (inv.GetItemAt(slot, 0) == null)
            {
                // Placed at the given column in row 0; when that spot is occupied the item goes
                // wherever the inventory puts it instead.
                inv.AddItem(prefab, 1, 1, 0, 0L, "", new Vector2i(slot, 0), false, false, true);
                return;
            }
            inv.AddItem(prefab, 1, 1, 0, 0L, "", false, false);
        }

        // ----- full world test on a fresh world: the report says what the player would see with every number behind it -----

        private IEnumerator WorldTest()
        {
            // Full scripted play on a fresh world: load, find open sea, spawn and push a Karve at
            // a known speed, then run the chip log, the result card and hints, the patent log and
            // the short glass, comparing each reading with the push speed. Missing prerequisites
            // end the test with a report line; later phases report what they reached and carry on.
            var fs = FejdStartup.instance;
            if (fs == null) { _report.Add("world: no FejdStartup"); yield break; }
            // Stops any leftover pose handling in LateUpdate, since the menu preview is gone once
            // the world loads.
            _posing = false;
            var profile = new PlayerProfile("knotlogtester", FileHelpers.FileSource.Local);
            profile.SetName("Logger");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("knotlogtester", FileHelpers.FileSource.Local);
            var world = World.GetCreateWorld("KnotLogTest", FileHelpers.FileSource.Local);
            fs.m_world = world;
            fs.m_startingWorld = true;
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            fs.TransitionToMainScene();
            // World name and seed go into the report so a run can be repeated on the same map.
            _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);

            float timeout = Time.realtimeSinceStartup + 300f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting())
                   && Time.realtimeSinceStartup < timeout) yield return null;
            var p = Player.m_localPlayer;
            if (p == null) { _report.Add("world: player never spawned"); yield break; }
            // Six seconds of real time after spawn for terrain and water before the ocean search
            // samples the world generator.
            yield return new WaitForSecondsRealtime(6f);  // terrain and water ready
            _report.Add("world: spawned at " + p.transform.position);

            // deep open water and a heading with open sea ahead
            if (!FindOcean(p.transform.position, out var sea, out float heading))
            { _report.Add("world: no ocean found"); yield break; }
            // Heading is logged in whole degrees; it is the yaw the ship is later spawned with.
            _report.Add("world: ocean at " + sea + " heading " + heading.ToString("0"));
            p.TeleportTo(sea + Vector3.up * 3f, Quaternion.identity, true);
            yield return new WaitForSecondsRealtime(1.0f);
            timeout = Time.realtimeSinceStartup + 120f;
            while (p.IsTeleporting() && Time.realtimeSinceStartup < timeout) yield return null;
            yield return new WaitForSecondsRealtime(4f);

            // fixed daylight and clear weather, then a karve on the water
            if (EnvMan.instance != null)
            {
                // Debug time of day and environment are forced so every screenshot has the same
                // light and weather.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.42f;
                EnvMan.instance.m_debugEnv = "Clear";
            }
            var prefab = ZNetScene.instance.GetPrefab("Karve");
            // Hull placed 4 m along world z from the player, at water level, facing the open-sea
            // heading.
            var hullBase = new Vector3(p.transform.position.x, ZoneSystem.instance.m_waterLevel, p.transform.position.z + 4f);
            var shipGo = UnityEngine.Object.Instantiate(prefab, hullBase, Quaternion.Euler(0f, heading, 0f));
            var ship = shipGo.GetComponent<Ship>();
            // Field assignment only; no other shown code reads _testShip.
            _testShip = ship;
            yield return new WaitForSecondsRealtime(3f);

            // step onto the deck near the stern
            var spot = ship.transform.TransformPoint(new Vector3(0.6f, 2.5f, -3f));
            if (ShipUtil.RaycastShip(ship, spot, 5f, out var deckHit)) spot = deckHit.point + Vector3.up * 0.1f;
            p.transform.position = spot;
            p.m_body.position = spot;
            p.m_body.linearVelocity = Vector3.zero;
            p.SetLookDir(-ship.transform.forward, 0f);
            // the pusher holds the hull still first, then drives it at the test speed
            var pusher = shipGo.AddComponent<ShipPusher>();
            // Speed 0 cancels horizontal drift for the first 3 s while the player settles on deck;
            // the on-ship check is then reported before the ship moves.
            pusher.Speed = 0f;
            yield return new WaitForSecondsRealtime(3f);
            _report.Add("world: on ship = " + (ShipUtil.GetPlayerShip(p) == ship)
                        + " at lengthwise " + ShipUtil.LengthwisePosition(ship, p.transform.position).ToString("0.00"));
            _report.Add("world: hull end local " + ShipUtil.AftHullEndLocal(ship) + " float collider stern local "
                        + ship.transform.InverseTransformPoint(ShipUtil.SternPoint(ship, 0f)));
            // 4 m/s is the true speed every chip log and first patent log reading is compared
            // with; 8 s let the hull reach it before the measured speed is logged.
            pusher.Speed = TestSpeed;
            yield return new WaitForSecondsRealtime(8f);
            _report.Add("world: ship speed " + ship.GetSpeed().ToString("0.00") + " m/s");

            // a mirrored human standing next to the player (shows how a remote player's log looks)
            var mirror = SpawnMirror(p, ship);
            var inventory = p.GetInventory();
            // Items are added straight to the inventory, anywhere; their tooltips are written to
            // the report as the player would read them.
            var chipLog = inventory.AddItem(Items.ChipLogPrefab, 1, 1, 0, 0L, "", false, false);
            var patentLog = inventory.AddItem(Items.PatentLogPrefab, 1, 1, 0, 0L, "", false, false);
            _report.Add("world: items added chip=" + (chipLog != null) + " patent=" + (patentLog != null));
            if (chipLog != null)
                _report.Add("world: TOOLTIP chip log:\n" + ItemDrop.ItemData.GetTooltip(chipLog, 1, false, 0f, -1, false));
            if (patentLog != null)
                _report.Add("world: TOOLTIP patent log:\n" + ItemDrop.ItemData.GetTooltip(patentLog, 1, false, 0f, -1, false));
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Shot("h1_idle_at_stern");

            // the whole sequence: throw the chip, wait for the knots, haul the reel, look at the card
            ChipLogController.Logbook.Clear();
            // Using the item goes through the game's normal item path; without the item the
            // controller is started directly.
            if (chipLog != null) p.UseItem(null, chipLog, false);
            else ChipLogController.Instance.OnUse();
            _report.Add("world: chip log active = " + ChipLogController.Instance.IsActive);
            yield return new WaitForSecondsRealtime(0.35f);
            yield return Views("w1_windup", p, ship);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Views("w2_flight", p, ship);
            // Each WaitPhase waits for the next phase with its own timeout and reports whether it
            // was reached, then the test continues either way.
            yield return WaitPhase(LogPhase.Stray, 5f);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Views("w3_stray", p, ship);
            yield return Shot("h2_stray");
            yield return WaitPhase(LogPhase.Timing, 30f);
            // Extra 14 s inside Timing so the w4 shots show the line running out mid-measurement.
            yield return new WaitForSecondsRealtime(14f);
            yield return Views("w4_timing", p, ship);
            yield return WaitPhase(LogPhase.Stopped, 40f);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Views("w5_stop", p, ship);
            yield return Shot("w5_stop_screen");
            yield return WaitPhase(LogPhase.Hauling, 10f);
            yield return new WaitForSecondsRealtime(2.0f);
            yield return Shot("h3_hauling");
            yield return Views("w6_haul", p, ship);
            timeout = Time.realtimeSinceStartup + 60f;
            float lastStem = 0f;
            // While hauling, a stem shot is taken at most every 1.2 s; every shot writes the same
            // file name, so the last one before the log finishes is what remains.
            while (ChipLogController.Instance.IsActive && Time.realtimeSinceStartup < timeout)
            {
                if (ChipLogController.Instance.Phase == LogPhase.Hauling && Time.realtimeSinceStartup - lastStem > 1.2f)
                { lastStem = Time.realtimeSinceStartup; yield return CamShot("w7_haul_end", StemView(p, ship)); }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("w8_result_screen");

            // the result card fades after the configured time while the logbook stays, and the count key recalls it
            timeout = Time.realtimeSinceStartup + 40f;
            while (!LogHud.ResultFading && Time.realtimeSinceStartup < timeout) yield return null;
            _report.Add($"world: RESULT fading = {LogHud.ResultFading} after {Time.unscaledTime - LogHud.ResultShownAt:0.0} s (config {Cfg.ResultSeconds.Value:0} s)");
            yield return new WaitForSecondsRealtime(0.3f);
            _report.Add("world: RESULT hint while fading = " + Flat(LogKeyHints.ShownText));
            yield return new WaitForSecondsRealtime(1.2f);
            _report.Add("world: RESULT logbook still up while the card fades = " + LogHud.LogbookShown);
            yield return Shot("r1_result_fading");
            // Count key pressed while the card fades; the report shows whether that brought the
            // card back.
            KnotLogPlugin.OnCountPressed(ChipLogController.Instance);
            _report.Add($"world: RESULT after count key while fading: shown = {LogHud.ResultShown}, fading = {LogHud.ResultFading}");
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("r2_result_recalled");
            yield return new WaitForSecondsRealtime(Cfg.ResultRecallSeconds.Value + 2.5f);
            // The label time is the real wait since the count key: 1 s before the r2 shot plus
            // ResultRecallSeconds + 2.5, i.e. ResultRecallSeconds + 3.5.
            _report.Add($"world: RESULT {Cfg.ResultRecallSeconds.Value + 3.5f:0.0} s after recall: shown = {LogHud.ResultShown}, fading = {LogHud.ResultFading}");
            yield return new WaitForSecondsRealtime(5f);
            _report.Add($"world: RESULT after the fade: shown = {LogHud.ResultShown}, fading = {LogHud.ResultFading}, hint bar = {Flat(LogKeyHints.ShownText)}");
            yield return Shot("r3_result_gone");
            // Pressed again once the card is gone, to check what the count key does when there is
            // no card left to recall.
            KnotLogPlugin.OnCountPressed(ChipLogController.Instance);  // nothing left to recall
            _report.Add("world: RESULT count key after it was gone: shown = " + LogHud.ResultShown);
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("r4_result_again");

            if (mirror != null) { UnityEngine.Object.Destroy(mirror.gameObject); _report.Add("world: mirror removed"); }
            if (ChipLogController.Logbook.Entries.Count > 0)
            {
                double kn = ChipLogController.Logbook.Entries[0].Knots;
                double truth = LogMath.MetersPerSecondToKnots(TestSpeed);
                // Error is the relative difference in percent: a reading of 7.6 kn against a true
                // 8.0 kn would print -5.0%.
                _report.Add($"world: CHIP LOG READING {kn:0.00} kn, true {truth:0.00} kn, error {(kn - truth) / truth * 100:0.0}% kind {ChipLogController.Logbook.Entries[0].Kind}");
            }
            else _report.Add("world: no chip log reading");

            // a second measurement while the player walks along the deck
            yield return new WaitForSecondsRealtime(1f);
            ChipLogController.Logbook.Clear();
            // A new measurement starts right after the first; the count key is pressed during
            // Timing and the report expects the old result card to stay hidden.
            ChipLogController.Instance.OnUse();
            yield return WaitPhase(LogPhase.Timing, 30f);
            KnotLogPlugin.OnCountPressed(ChipLogController.Instance);
            _report.Add($"world: RESULT count key during a new measurement: shown = {LogHud.ResultShown} (must be False)");
            // DeckWalker moves the player forward during Timing to test a reading taken while
            // walking; it is destroyed once Timing ends or 45 s pass.
            var walker = p.gameObject.AddComponent<DeckWalker>();
            walker.Ship = ship;
            timeout = Time.realtimeSinceStartup + 45f;
            while (ChipLogController.Instance.Phase == LogPhase.Timing && Time.realtimeSinceStartup < timeout) yield return null;
            UnityEngine.Object.Destroy(walker);
            while (ChipLogController.Instance.IsActive && Time.realtimeSinceStartup < timeout + 40f) yield return null;
            if (ChipLogController.Logbook.Entries.Count > 0)
                _report.Add($"world: READING WHILE WALKING {ChipLogController.Logbook.Entries[0].Knots:0.00} kn (true {LogMath.MetersPerSecondToKnots(TestSpeed):0.00})");

            // patent log: back at the stern, stream it from the item
            var board = ship.transform.TransformPoint(new Vector3(0.6f, 2.5f, -3f));
            if (ShipUtil.RaycastShip(ship, board, 5f, out var deckHit2)) board = deckHit2.point + Vector3.up * 0.1f;
            p.transform.position = board;
            p.m_body.position = board;
            yield return new WaitForSecondsRealtime(2f);
            if (patentLog != null) p.UseItem(null, patentLog, false);
            _report.Add("world: patent deployed = " + PatentLogController.Instance.IsDeployed);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return Views("w9_patent_streaming", p, ship);
            yield return Shot("h4_patent_new");
            // the hint must not count as looked at while facing forward, but must when looking at the register
            yield return new WaitForSecondsRealtime(9f);
            _report.Add("world: HINT looked at while facing forward (must be False) = "
                + PatentLogController.Instance.IsLookedAt(p, 10f, 12f));
            yield return Shot("h5_patent_faded");
            float toReg = Time.realtimeSinceStartup + 3f;
            bool lookedAtReg = false;
            while (Time.realtimeSinceStartup < toReg)
            {
                // The register is found by object name every frame; the camera, or the player's
                // eye when there is no main camera, is turned to it for 3 s.
                var reg = GameObject.Find("KnotLog_Register");
                if (reg != null)
                {
                    var camPos = Utils.GetMainCamera() != null ? Utils.GetMainCamera().transform.position : p.m_eye.position;
                    var dir = (reg.transform.position - camPos).normalized;
                    p.SetLookDir(dir, 0f);
                    // Pitch from the vertical part of the unit direction: dir.y = -0.5 gives asin
                    // -30°, so m_lookPitch = 30. The clamp keeps rounding from pushing Asin
                    // outside [-1, 1].
                    p.m_lookPitch = -Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
                    p.UpdateEyeRotation();
                }
                // ORed over all frames, so one frame counted as looked at is enough for True.
                lookedAtReg |= PatentLogController.Instance.IsLookedAt(p, 10f, 12f);
                yield return null;
            }
            _report.Add("world: HINT recall by looking at the register = " + lookedAtReg);
            yield return Shot("h6_patent_lookedat");
            // look forward again
            var q = Vector3.ProjectOnPlane(ship.transform.forward, Vector3.up);
            p.SetLookDir(q.normalized, 0f);
            p.m_lookPitch = 0f;
            p.UpdateEyeRotation();
            _report.Add("world: HINT still looked at after looking away = "
                + PatentLogController.Instance.IsLookedAt(p, 10f, 12f));
            yield return new WaitForSecondsRealtime(3f);
            yield return Shot("h7_patent_lookaway");
            yield return new WaitForSecondsRealtime(8f);
            yield return Views("w10_patent_out", p, ship);
            yield return Shot("w10_patent_screen");
            _report.Add($"world: PATENT LOG {PatentLogController.Instance.ShownKnots:0.00} kn (true {LogMath.MetersPerSecondToKnots(TestSpeed):0.00})");

            // slow the boat to 1 m/s and read the patent log again
            pusher.Speed = 1.0f;
            yield return new WaitForSecondsRealtime(15f);
            _report.Add($"world: PATENT LOG after slowing to 1 m/s: {PatentLogController.Instance.ShownKnots:0.00} kn "
                        + $"(true {LogMath.MetersPerSecondToKnots(1.0):0.00})");
            // Reads the total from the item's custom data while the log is still out; "-" when the
            // key is missing or there is no item.
            string totalWhileOut = patentLog != null && patentLog.m_customData.TryGetValue(PatentLogController.TotalKey, out var flushed) ? flushed : "-";
            _report.Add("world: patent item total while out (flushed) = " + totalWhileOut);

            // haul it in again; the item keeps its total
            if (patentLog != null) p.UseItem(null, patentLog, false);
            yield return new WaitForSecondsRealtime(4f);
            string totalAfterHaul = patentLog != null && patentLog.m_customData.TryGetValue(PatentLogController.TotalKey, out var hauled) ? hauled : "-";
            _report.Add("world: patent deployed after haul = " + PatentLogController.Instance.IsDeployed + ", total " + totalAfterHaul + " nm");

            // the short glass at a higher speed
            pusher.Speed = 9.0f;
            yield return new WaitForSecondsRealtime(6.0f);
            ChipLogController.Logbook.Clear();
            ChipLogController.Instance.OnGlassKey();
            ChipLogController.Instance.OnUse();
            float shortGlassTimeout = Time.realtimeSinceStartup + 90f;
            while (ChipLogController.Instance.IsActive && Time.realtimeSinceStartup < shortGlassTimeout)
            {
                // lastStem now serves as a one-shot flag: the views fire once Timing is reached
                // and more than 6 s have passed since its last haul timestamp, then -1 blocks any
                // repeat.
                if (ChipLogController.Instance.Phase == LogPhase.Timing && lastStem >= 0f && Time.realtimeSinceStartup - lastStem > 6f)
                { lastStem = -1f; yield return Views("w11_shortglass", p, ship); }
                yield return null;
            }
            if (ChipLogController.Logbook.Entries.Count > 0)
                _report.Add($"world: SHORT GLASS READING {ChipLogController.Logbook.Entries[0].Knots:0.00} kn, true {LogMath.MetersPerSecondToKnots(9.0):0.00} kn, kind {ChipLogController.Logbook.Entries[0].Kind}");
            else _report.Add("world: no short glass reading (on ship = " + (ShipUtil.GetPlayerShip(p) == ship) + ")");
            yield return Shot("w12_shortglass_screen");
        }

        // a network-less copy of the player prefab beside the player, showing the player's log as a remote view
        private Mirror SpawnMirror(Player p, Ship ship)
        {
            // Spawns a copy of the player prefab 1.4 m to the ship's right, with its network view
            // init disabled, and wires it to show the player's log. Any exception is reported and
            // null returned.
            try
            {
                var prefab = ZNetScene.instance.GetPrefab("Player");
                // The flag is reset in finally so later spawns in the game initialise their
                // network views normally even if Instantiate throws.
                ZNetView.m_forceDisableInit = true;
                GameObject go;
                try
                {
                    go = UnityEngine.Object.Instantiate(prefab, p.transform.position + ship.transform.right * 1.4f, p.transform.rotation);
                }
                finally { ZNetView.m_forceDisableInit = false; }
                var body = go.GetComponent<Rigidbody>();
                // Rigidbody removed and colliders disabled, so the copy neither falls nor pushes
                // the player or ship; Mirror places it each frame instead.
                if (body != null) UnityEngine.Object.Destroy(body);
                foreach (var col in go.GetComponentsInChildren<Collider>()) col.enabled = false;
                // Animators set to the Normal update mode.
                foreach (var anim in go.GetComponentsInChildren<Animator>()) anim.updateMode = AnimatorUpdateMode.Normal;
                // RemoteLogView reads its data from the real player's ZDO, so the copy shows what
                // another client would see of this player's log.
                go.AddComponent<RemoteLogView>().SourceOverride = p.m_nview.GetZDO();
                var mirror = go.AddComponent<Mirror>();
                mirror.Leader = p;
                mirror.Ship = ship;
                _report.Add("world: mirror spawned");
                return mirror;
            }
            catch (Exception e)
            {
                _report.Add("world: mirror failed " + e);
                return null;
            }
        }

        // keeps the mirrored human beside the leader, across the ship
        private class Mirror : MonoBehaviour
        {
            public Player Leader;
            public Ship Ship;
            private void LateUpdate()
            {
                // Each frame after movement the copy is set 1.4 m along the ship's right from the
                // leader, with the leader's rotation.
                if (Leader == null || Ship == null) return;
                transform.SetPositionAndRotation(Leader.transform.position + Ship.transform.right * 1.4f, Leader.transform.rotation);
            }
        }

        // pushes the hull along its own heading at a set speed, without yawing
        private class ShipPusher : MonoBehaviour
        {
            /// <summary>
            /// Horizontal speed to hold in m/s; 0 holds the hull still horizontally. WorldTest
            /// changes it between phases.
            /// </summary>
            public float Speed;
            private Rigidbody _body;
            private void Awake() { _body = GetComponent<Rigidbody>(); }
            /// <summary>
            /// Each physics step replaces the horizontal velocity with Speed along the flattened
            /// forward while keeping the vertical part, so buoyancy still works, and zeroes yaw
            /// rate so the heading stays fixed. Without a Rigidbody it does nothing.
            /// </summary>
            private void FixedUpdate()
            {
                if (_body == null) return;
                var fwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                var v = _body.linearVelocity;
                var target = fwd * Speed;
                _body.linearVelocity = new Vector3(target.x, v.y, target.z);
                _body.angularVelocity = new Vector3(_body.angularVelocity.x, 0f, _body.angularVelocity.z);
            }
        }

        // walks forward along the deck for six seconds during a timing round
        private class DeckWalker : MonoBehaviour
        {
            public Ship Ship;
            private float _t;
            /// <summary>
            /// Moves the transform directly by 1 m per second of fixed time; after 6 s of fixed
            /// time it stops moving, about 6 m in all, but stays attached until destroyed.
            /// </summary>
            private void FixedUpdate()
            {
                if (Ship == null) return;
                _t += Time.fixedDeltaTime;
                if (_t > 6f) return;
                transform.position += Ship.transform.forward * (1f * Time.fixedDeltaTime);
            }
        }

        private const float TestSpeed = 4f;
        private Ship _testShip;

        /// <summary>
        /// Takes the three in-world views of the same moment, one after another, each named with
        /// the given prefix.
        /// </summary>
        private IEnumerator Views(string name, Player p, Ship ship)
        {
            yield return CamShot(name + "_astern", AsternView(p, ship));
            yield return CamShot(name + "_side", SideView(p));
            yield return CamShot(name + "_close", CloseView(p, ship));
        }

        /// <summary>
        /// Camera 4.5 m forward of the player, 3.2 m up and 1.2 m to the ship's right, looking at a
        /// water-level point 14 m astern where the chip and line are.
        /// </summary>
        private static Pose AsternView(Player p, Ship ship)
        {
            var aft = Vector3.ProjectOnPlane(-ship.transform.forward, Vector3.up).normalized;
            var eye = p.transform.position - aft * 4.5f + Vector3.up * 3.2f + ship.transform.right * 1.2f;
            var look = p.transform.position + aft * 14f;
            look.y = ZoneSystem.instance.m_waterLevel;
            return new Pose(eye, Quaternion.LookRotation(look - eye));
        }

        /// <summary>
        /// Camera 3.2 m to the player's right, 1.2 m ahead and 1.5 m up, aimed at a point 1.4 m
        /// above the player's feet.
        /// </summary>
        private static Pose SideView(Player p)
        {
            var fwd = p.transform.forward;
            var eye = p.transform.position + p.transform.right * 3.2f + fwd * 1.2f + Vector3.up * 1.5f;
            return new Pose(eye, Quaternion.LookRotation(p.transform.position + Vector3.up * 1.4f - eye));
        }

        /// <summary>
        /// Camera 9 m astern of the aft hull end and 4 m to the side, 1.6 m above water, aimed at a
        /// point 3 m astern 0.8 m above water.
        /// </summary>
        private static Pose CloseView(Player p, Ship ship)
        {
            var aft = Vector3.ProjectOnPlane(-ship.transform.forward, Vector3.up).normalized;
            var stern = ship.transform.TransformPoint(ShipUtil.AftHullEndLocal(ship));
            var eye = stern + aft * 9f + ship.transform.right * 4f;
            eye.y = ZoneSystem.instance.m_waterLevel + 1.6f;
            var look = stern + aft * 3f;
            look.y = ZoneSystem.instance.m_waterLevel + 0.8f;
            return new Pose(eye, Quaternion.LookRotation(look - eye));
        }

        /// <summary>
        /// Camera 3.5 m astern and 3.5 m to the side of the aft hull end, 1.2 m up, looking at the
        /// player 0.8 m above the feet.
        /// </summary>
        private static Pose StemView(Player p, Ship ship)
        {
            var aft = Vector3.ProjectOnPlane(-ship.transform.forward, Vector3.up).normalized;
            var stern = ship.transform.TransformPoint(ShipUtil.AftHullEndLocal(ship));
            var eye = stern + aft * 3.5f + ship.transform.right * 3.5f + Vector3.up * 1.2f;
            return new Pose(eye, Quaternion.LookRotation(p.transform.position + Vector3.up * 0.8f - eye));
        }

        // in-world shots render through a throwaway copy of the main camera into a render texture
        private IEnumerator CamShot(string name, Pose pose)
        {
            // Waits for the end of the frame, then renders a 1280x720 image through a disabled
            // copy of the main camera placed at the pose, so the game view itself is not moved.
            yield return new WaitForEndOfFrame();
            var src = Utils.GetMainCamera();
            if (src == null) { _report.Add("camshot: no main camera"); yield break; }
            var go = new GameObject("KnotLog_TestCam");
            var cam = go.AddComponent<Camera>();
            cam.CopyFrom(src);
            // Disabled so the copy renders only on the explicit Render call below.
            cam.enabled = false;
            cam.fieldOfView = 60f;
            go.transform.SetPositionAndRotation(pose.position, pose.rotation);
            var rt = RenderTexture.GetTemporary(1280, 720, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            try
            {
                cam.Render();
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                // RGB24 drops alpha; pixels are read from the render texture made active just
                // before.
                var tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1280, 720), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                File.WriteAllBytes(Path.Combine(_out, name + ".png"), EncodePng(tex));
                UnityEngine.Object.Destroy(tex);
                _report.Add("camshot: " + name);
            }
            catch (Exception e) { _report.Add("camshot failed " + name + ": " + e.Message); }
            finally
            {
                // Cleanup runs on success and failure: the target is detached before the temporary
                // texture is released, then the camera object is destroyed.
                cam.targetTexture = null;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// Keeps multi-line HUD text on one report line by replacing each newline with '|'; null is
        /// written as the text "null".
        /// </summary>
        private static string Flat(string s) { return s == null ? "null" : s.Replace('\n', '|'); }

        /// <summary>
        /// Waits until the controller reaches the phase or the real-time limit passes, and ends
        /// early if the controller is null; the report line says whether the phase was reached.
        /// </summary>
        private IEnumerator WaitPhase(LogPhase phase, float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (ChipLogController.Instance != null && ChipLogController.Instance.Phase != phase && Time.realtimeSinceStartup < end)
                yield return null;
            _report.Add($"world: phase {phase} reached = {ChipLogController.Instance != null && ChipLogController.Instance.Phase == phase}");
        }

        /// <summary>Searches ocean heights around the spawn point and returns a deep-water spot + a heading with open sea ahead.</summary>
        private static bool FindOcean(Vector3 from, out Vector3 sea, out float heading)
        {
            // Outputs are zero when nothing is found or there is no world generator.
            sea = Vector3.zero; heading = 0f;
            var wg = WorldGenerator.instance;
            if (wg == null) return false;
            float water = ZoneSystem.instance.m_waterLevel;
            const float clear = 12f;  // depth required along 1.5 km ahead
            // Searches rings from 200 m to 5900 m in 100 m steps, 36 points per ring at 10° apart,
            // so the nearest suitable spot is returned first.
            for (float r = 200f; r < 6000f; r += 100f)
                for (int a = 0; a < 36; a++)
                {
                    float ang = a * 10f * Mathf.Deg2Rad;
                    float sx = from.x + Mathf.Cos(ang) * r;
                    float sz = from.z + Mathf.Sin(ang) * r;
                    // A spot must first pass the 5x5 depth grid before any headings are tried.
                    if (!Deep(wg, sx, sz, water)) continue;
                    // 24 headings 15° apart; for each, 30 samples every 50 m from 50 m to 1500 m
                    // must all lie more than 12 m below water. The first heading that passes is
                    // returned with the spot.
                    for (int h = 0; h < 24; h++)
                    {
                        float hd = h * 15f;
                        // The heading is a yaw in degrees applied to forward, the same form used
                        // as Quaternion.Euler(0, heading, 0) when the ship is spawned, so the ship
                        // faces the checked open water.
                        var dir = Quaternion.Euler(0f, hd, 0f) * Vector3.forward;
                        bool okAhead = true;
                        for (float f = 50f; f <= 1500f && okAhead; f += 50f)
                            okAhead = wg.GetHeight(sx + dir.x * f, sz + dir.z * f) < water - clear;
                        if (okAhead) { sea = new Vector3(sx, water, sz); heading = hd; return true; }
                    }
                }
            return false;
        }

        // a 5x5 grid over 100 m must all be deep
        private static bool Deep(WorldGenerator wg, float x, float z, float water)
        {
            // 25 samples 25 m apart cover a 100 m square centred on the point; each must be
            // strictly more than 15 m below the water level, and the first shallower one fails the
            // spot.
            const float need = 15f;
            for (int i = -2; i <= 2; i++)
                for (int j = -2; j <= 2; j++)
                    if (wg.GetHeight(x + i * 25f, z + j * 25f) >= water - need) return false;
            return true;
        }
    }
}
