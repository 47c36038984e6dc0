/*
 * Synthesizes every sound once, on first use of Available or on an explicit Init, and keeps the
 * variants of each sound id in a jagged array. One-shots run through a fixed pool of AudioSources
 * under a hidden object that survives scene loads, and a per-sound cap limits how many copies of
 * one sound overlap. Volume goes through the game's SFX mixer group once a lookup finds it; until
 * then it is scaled by the game's SFX volume. A continuous sound gets its own source and an
 * SfxLoop component that eases volume and pitch each frame and removes itself after a fade-out.
 * Vanilla effect prefabs are found by name, cached, cloned and destroyed after a lifetime, and
 * small seeded RNG and filter structs serve sample generation.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace KnotLog.Audio
{
    /// <summary>
    /// All sounds of the mod. Every clip is synthesized once at plugin start (no assets) and
    /// played through a pool of pre-made 3D AudioSources parented under a hidden GameObject.
    /// The game's AudioMan is never asked for a clip, and there is no per-play instantiation.
    /// </summary>
    public static class Sfx
    {
        /// <summary>
        /// Hard limit on simultaneous one-shots: once all 24 voices are busy, Acquire reuses the
        /// oldest one.
        /// </summary>
        private const int PoolSize = 24;

        /// <summary>
        /// Playback settings for one sound; an entry's position in Defs is its SfxId value, so Defs
        /// must follow the enum order.
        /// </summary>
        private struct Def
        {
            /// <summary>
            /// Gain scales volume, Jitter is the fractional random pitch spread either way, and
            /// MinDist/MaxDist set the rolloff and the range used by RangeFade.
            /// </summary>
            public float Gain, Jitter, MinDist, MaxDist;
            /// <summary>
            /// Most busy voices one sound id may hold; beyond that its oldest voice is restarted
            /// instead of taking another.
            /// </summary>
            public int Cap;
            /// <summary>
            /// Unity AudioSource priority, where lower numbers are dropped last; 128 is the
            /// default.
            /// </summary>
            public int Priority;
            public Def(float gain, float jitter, int cap, float minDist, float maxDist, int priority = 128)
            {
                Gain = gain; Jitter = jitter; Cap = cap; MinDist = minDist; MaxDist = maxDist; Priority = priority;
            }
        }

        // Tuned once, then frozen: changing a number here changes the sound of the game.
        private static readonly Def[] Defs =
        {
            new Def(0.80f, 0.06f, 2, 3f, 25f),    // Throw
            new Def(0.90f, 0.06f, 3, 4f, 35f),    // Splash
            new Def(0.85f, 0.05f, 3, 2.5f, 22f, 110),  // KnotTick
            new Def(0.75f, 0.05f, 3, 2.5f, 18f, 115),  // HalfMarkTick
            new Def(0.85f, 0.04f, 2, 2.5f, 22f, 110),  // StrayMark
            new Def(0.85f, 0.02f, 2, 2.5f, 22f, 110),  // GlassTurn
            new Def(0.90f, 0.02f, 2, 3f, 25f, 110),    // GlassEmpty
            new Def(0.50f, 0.04f, 4, 2f, 16f, 140),// RatchetClick
            new Def(0.80f, 0.04f, 2, 2.5f, 20f),  // PinPop
            new Def(0.55f, 0.004f, 2, 6f, 60f, 100),   // Bell
            new Def(0.45f, 0.03f, 2, 1.5f, 12f, 150),  // RegisterTick
            new Def(0.85f, 0.04f, 2, 4f, 35f),    // Deploy
            new Def(0.90f, 0.04f, 2, 3f, 30f),    // LineRunOut
            new Def(0.80f, 0.05f, 2, 2f, 20f),    // Pickup
            new Def(0.60f, 0.04f, 3, 1f, 10f, 100),    // ManualCount
            new Def(0.70f, 0f, 4, 3f, 25f, 120),       // HaulLoop
            new Def(0.60f, 0f, 4, 4f, 30f, 120),       // SkimLoop
            new Def(0.55f, 0f, 4, 3f, 20f, 120),       // RotorLoop
        };

        /// <summary>
        /// _initDone is set before any work, so Init runs once even if it fails; _disabled then
        /// keeps Available false and everything silent.
        /// </summary>
        private static bool _initDone, _disabled;
        /// <summary>
        /// Indexed [sound id][variant]; a slot stays null when that variant failed to render or
        /// upload.
        /// </summary>
        private static AudioClip[][] _clips;
        /// <summary>
        /// Last variant played per sound, -1 before the first play, so PickClip can avoid repeats.
        /// </summary>
        private static int[] _lastVariant;

        private static GameObject _root;
        private static Voice[] _voices;
        private static AudioMixerGroup _group;
        /// <summary>
        /// Unscaled time before which Group does not search again.
        /// </summary>
        private static float _nextGroupSearch;
        private static bool _groupLogged;

        /// <summary>
        /// Bookkeeping for one pooled source: the sound it last played, the object it tracks, and
        /// its start and estimated end in unscaled time.
        /// </summary>
        private sealed class Voice
        {
            public AudioSource Src;
            public Transform Tf;
            public Transform Follow;
            public SfxId Id;
            public float Start;
            /// <summary>
            /// Estimated end of playback; Acquire also treats the voice as busy until this time,
            /// even if the source does not report isPlaying.
            /// </summary>
            public float End;
        }

        public static bool Available
        {
            get
            {
                if (!_initDone) Init();
                // Also false while AudioMan.instance is missing, so nothing plays before the
                // game's audio manager exists.
                return !_disabled && AudioMan.instance != null;
            }
        }

        public static void Init()
        {
            if (_initDone) return;
            _initDone = true;
            try
            {
                // With no graphics device (a headless run), no clips are made and every play
                // returns early.
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                {
                    _disabled = true;
                    return;
                }
                int rate = AudioSettings.outputSampleRate;
                // Out-of-range output rates fall back: 48000 is kept, while 0 or 192000 becomes
                // 44100.
                if (rate < 22050 || rate > 96000) rate = 44100;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The loop casts indices to SfxId, so the enum values must run from 0 to n-1
                // without gaps.
                int n = Enum.GetValues(typeof(SfxId)).Length;
                _clips = new AudioClip[n][];
                _lastVariant = new int[n];
                for (int i = 0; i < n; i++)
                {
                    int variants = SfxSynth.VariantCount((SfxId)i);
                    _clips[i] = new AudioClip[variants];
                    _lastVariant[i] = -1;
                    for (int v = 0; v < variants; v++)
                    {
                        // Each variant has its own try, so one failed render leaves only that slot
                        // null and the other variants still load.
                        try
                        {
                            float[] s = SfxSynth.Render((SfxId)i, v, rate);
                            // Mono, non-streamed clip holding exactly the rendered samples at the
                            // chosen rate.
                            var clip = AudioClip.Create($"KnotLog_{(SfxId)i}_{v}", s.Length, 1, rate, false);
                            // A failed upload destroys the clip and leaves the slot null; PickClip
                            // then falls back to variant 0.
                            if (!SetClipData(clip, s))
                            {
                                UnityEngine.Object.Destroy(clip);
                                continue;
                            }
                            // Keeps UnloadUnusedAssets from freeing clips referenced only from
                            // this static array.
                            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                            _clips[i][v] = clip;
                        }
                        catch (Exception e) { KnotLogPlugin.Log?.LogWarning($"Could not synthesize sound {(SfxId)i}: {e.Message}"); }
                    }
                }
                // n counts sound ids, not variants.
                KnotLogPlugin.Log?.LogDebug($"Synthesized {n} sounds at {rate} Hz in {sw.ElapsedMilliseconds} ms.");
            }
            catch (Exception e)
            {
                // A failure outside the per-variant tries silences the whole mod for the session.
                _disabled = true;
                KnotLogPlugin.Log?.LogWarning($"Sound synthesis failed, the mod will be silent: {e}");
            }
        }

        // ------------------------------------------------------------------ API

        public static void Play(SfxId id, Vector3 position, float volume = 1f, float pitch = 1f)
        {
            // World-space one-shot at a fixed point.
            PlayInternal(id, position, null, true, volume, pitch);
        }

        public static void PlayAttached(SfxId id, Transform follow, float volume = 1f, float pitch = 1f)
        {
            // A null follow target plays nothing.
            if (follow == null) return;
            PlayInternal(id, follow.position, follow, true, volume, pitch);
        }

        /// <summary>For the player's own feedback: no 3D.</summary>
        public static void Play2D(SfxId id, float volume = 1f, float pitch = 1f)
        {
            // Position is unused here: spatialBlend is 0 and RangeFade is skipped for non-spatial
            // plays.
            PlayInternal(id, Vector3.zero, null, false, volume, pitch);
        }

        /// <summary>
        /// A continuous sound parented to the object that carries it. The component fades in,
        /// eases, and on Stop fades the volume to zero then destroys its object. Null when the
        /// loop could not be created.
        /// </summary>
        public static SfxLoop CreateLoop(SfxId id, Transform parent)
        {
            // A null parent gives null and creates nothing.
            if (parent == null) return null;
            try
            {
                // SetParent with worldPositionStays false puts the new object at the parent's
                // origin.
                var go = new GameObject("KnotLog_" + id.ToString());
                go.transform.SetParent(parent, false);
                AudioSource src = null;
                // When sounds are unavailable or no clip exists, the loop is still returned
                // without a source; it stays silent and Stop destroys it at once.
                AudioClip clip = Available ? PickClip(id) : null;
                if (clip != null)
                {
                    src = go.AddComponent<AudioSource>();
                    Configure(src, id, true);
                    src.loop = true;
                    src.clip = clip;
                    // Starts silent; SfxLoop.Update ramps the volume up toward its target.
                    src.volume = 0f;
                    // Random start offset so several loops of one clip are not in phase; for a
                    // 1000-sample clip it is 0..998, and Math.Max keeps a one-sample clip at 0.
                    src.timeSamples = UnityEngine.Random.Range(0, Math.Max(1, clip.samples - 1));
                    src.Play();
                }
                var loop = go.AddComponent<SfxLoop>();
                // Gain and range are copied into the loop, which applies them itself every frame.
                loop.Setup(id, src, Defs[(int)id].Gain, Defs[(int)id].MaxDist);
                return loop;
            }
            catch (Exception e) { KnotLogPlugin.Log?.LogWarning($"Could not create sound loop {id}: {e.Message}"); return null; }
        }

        /// <summary>One-shot run of a vanilla effect prefab. Destroyed after 5 s.</summary>
        public static void PlayVanilla(string prefabName, Vector3 position, Quaternion rotation)
        {
            // Fixed 5 second lifetime.
            SpawnVanilla(prefabName, position, rotation, 5f);
        }

        /// <summary>One-shot vanilla effect; the clone (null if nothing was spawned) is destroyed after lifetime seconds.</summary>
        public static GameObject SpawnVanilla(string prefabName, Vector3 position, Quaternion rotation, float lifetime)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            try
            {
                // Headless runs spawn nothing.
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return null;
                var prefab = FindVanilla(prefabName);
                if (prefab == null) return null;
                GameObject go;
                // The flag is raised only around Instantiate and restored in finally, so its
                // previous value returns even if Instantiate throws.
                bool saved = ZNetView.m_forceDisableInit;
                ZNetView.m_forceDisableInit = true;
                try { go = UnityEngine.Object.Instantiate(prefab, position, rotation); }
                finally { ZNetView.m_forceDisableInit = saved; }
                // Lifetime is floored at 0.1 s, so 0 or a negative value still destroys the clone
                // shortly after.
                if (go != null) UnityEngine.Object.Destroy(go, Mathf.Max(0.1f, lifetime));
                return go;
            }
            catch (Exception e)
            {
                // Shares MissingVanilla with FindVanilla, so each failing name is logged once.
                if (MissingVanilla.Add(prefabName)) KnotLogPlugin.Log?.LogDebug($"Vanilla effect '{prefabName}' failed: {e.Message}");
                return null;
            }
        }

        // ------------------------------------------------------------------ internals

        private static MethodInfo _setData;

        /// <summary>AudioClip.SetData is resolved once by reflection, since its return type differs
        /// between Unity versions. A bool result is taken as is; any other result counts as success.</summary>
        private static bool SetClipData(AudioClip clip, float[] data)
        {
            // Looked up once and reused for every later clip.
            if (_setData == null)
                _setData = typeof(AudioClip).GetMethod("SetData",
                    BindingFlags.Instance | BindingFlags.Public, null,
                    new[] { typeof(float[]), typeof(int) }, null);
            // The throw is caught by Init's per-variant catch, so every variant then fails and is
            // logged.
            if (_setData == null) throw new MissingMethodException("AudioClip.SetData(float[], int)");
            // Offset 0 writes the samples from the start of the clip.
            object r = _setData.Invoke(clip, new object[] { data, 0 });
            // A non-bool result, such as null from a void overload, is taken as success.
            return r is bool b ? b : true;
        }

        internal static float UserVolume
        {
            get
            {
                var c = Cfg.SfxVolume;
                // A missing setting gives 1 and negatives give 0; there is no upper clamp, but the
                // final source volume is clamped to 1.
                return c == null ? 1f : Mathf.Max(0f, c.Value);
            }
        }

        /// <summary>
        /// Gain applied when the game's AudioMixer group isn't available, so volumes follow the
        /// game's SFX slider instead of staying at full while it's muted. With the group, the
        /// mixer does the multiplication and this returns 1.
        /// </summary>
        internal static float FallbackGain()
        {
            // Callers should read Group first, so a group found in that call is seen here and the
            // game's volume is not applied twice.
            if (_group != null) return 1f; // mixer does it
            // If the game's SFX volume cannot be read, 0.7 is used.
            try { return Mathf.Clamp01(AudioMan.GetSFXVolume()); }
            catch { return 0.7f; }
        }

        /// <summary>
        /// The game's 'SFX' mixer group, looked up under AudioMan's master mixer and, failing
        /// that, among all loaded mixer groups. Looked up lazily; retried every couple of seconds
        /// until found so a late mixer still gets hooked.
        /// </summary>
        internal static AudioMixerGroup Group
        {
            get
            {
                // Between searches this returns the cached value, which stays null until a search
                // succeeds.
                if (_group != null || Time.unscaledTime < _nextGroupSearch) return _group;
                // Set before the search, so failed lookups also wait 2 seconds.
                _nextGroupSearch = Time.unscaledTime + 2f;
                try
                {
                    // Exact name match only, so child groups whose names merely contain SFX
                    // are not picked.
                    var am = AudioMan.instance;
                    if (am != null && am.m_masterMixer != null)
                        foreach (var g in am.m_masterMixer.FindMatchingGroups("Master"))
                            if (g != null && g.name == "SFX") { _group = g; break; }
                    // Fallback scan over every loaded mixer group, including ones not under
                    // AudioMan's mixer.
                    if (_group == null)
                        foreach (var g in Resources.FindObjectsOfTypeAll<AudioMixerGroup>())
                            if (g != null && g.name == "SFX") { _group = g; break; }
                }
                catch (Exception e) { KnotLogPlugin.Log?.LogDebug("SFX mixer group lookup failed: " + e.Message); }
                if (_group != null)
                {
                    // Pool sources created before the mixer came up must be re-routed too.
                    if (_voices != null)
                        foreach (var v in _voices)
                            if (v.Src != null) v.Src.outputAudioMixerGroup = _group;
                    if (!_groupLogged)
                    {
                        _groupLogged = true;
                        KnotLogPlugin.Log?.LogDebug(
                            $"Routing sounds to mixer group '{_group.name}' of '{(_group.audioMixer != null ? _group.audioMixer.name : "?")}'.");
                    }
                }
                return _group;
            }
        }

        /// <summary>
        /// AudioMan-style distance fade: full volume inside maxDist, Hermite down to zero at
        /// maxDist * 1.5.
        /// </summary>
        internal static float RangeFade(Vector3 pos, float maxDist)
        {
            var am = AudioMan.instance;
            // Without AudioMan there is no listener position, so no fade is applied.
            if (am == null) return 1f;
            float d = Vector3.Distance(pos, am.m_listenerPos);
            if (d <= maxDist) return 1f;
            // Smoothstep over the half-range past maxDist; with maxDist 20 and distance 25, t is
            // 0.5 and the result 0.5; at 30 or more it is 0.
            float t = Mathf.Clamp01((d - maxDist) / (0.5f * maxDist));
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Applies a sound's settings to any source; used by pooled voices on each play and by
        /// loops once.
        /// </summary>
        private static void Configure(AudioSource src, SfxId id, bool spatial)
        {
            var d = Defs[(int)id];
            src.playOnAwake = false;
            // Group may still be null, in which case the source uses Unity's default output.
            src.outputAudioMixerGroup = Group;
            src.spatialBlend = spatial ? 1f : 0f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = d.MinDist;
            src.maxDistance = d.MaxDist;
            // No doppler, so moving sources or listeners do not bend the tuned pitch.
            src.dopplerLevel = 0f;
            src.spread = 0f;
            src.reverbZoneMix = 1f;
            src.priority = d.Priority;
        }

        /// <summary>Picks the next variant for a sound, never playing the same one twice in a row.</summary>
        private static AudioClip PickClip(SfxId id)
        {
            int i = (int)id;
            // Null for a bad id, or when Init never filled the table.
            if (_clips == null || i < 0 || i >= _clips.Length) return null;
            var arr = _clips[i];
            if (arr == null || arr.Length == 0) return null;
            int v;
            // With four variants and last 2, Range(0,3) gives 0, 1 or 2, and 2 is bumped to 3, so
            // 2 cannot repeat.
            if (arr.Length == 1) v = 0;
            else if (_lastVariant[i] < 0) v = UnityEngine.Random.Range(0, arr.Length);
            else { v = UnityEngine.Random.Range(0, arr.Length - 1); if (v >= _lastVariant[i]) v++; if (v >= arr.Length) v = 0; }
            // The chosen index is recorded even when it falls back to variant 0 below.
            _lastVariant[i] = v;
            // A failed variant falls back to the first, which may also be null; PlayInternal then
            // plays nothing.
            return arr[v] != null ? arr[v] : arr[0];
        }

        private static bool EnsurePool()
        {
            // Rebuilds when voices were cleared even though the root survives; the old root is
            // destroyed first so no second pool is left behind.
            if (_root != null && _voices != null) return true;
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = new GameObject("KnotLog_SfxPool");
            _root.hideFlags = HideFlags.HideInHierarchy;
            // The pool survives scene loads, and its updater keeps followers in place.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.AddComponent<SfxPoolUpdater>();
            _voices = new Voice[PoolSize];
            for (int i = 0; i < PoolSize; i++)
            {
                var go = new GameObject("voice" + i);
                go.transform.SetParent(_root.transform, false);
                var src = go.AddComponent<AudioSource>();
                // Everything else is set by Configure on each play.
                src.playOnAwake = false;
                _voices[i] = new Voice { Src = src, Tf = go.transform };
            }
            return true;
        }

        /// <summary>
        /// Finds a free voice. When the sound's cap of simultaneous instances is reached, the
        /// oldest of those is reused instead of starting another, so many plays at once don't
        /// turn into a wall of overlapping copies of one sound.
        /// </summary>
        private static Voice Acquire(SfxId id, int cap)
        {
            // Busy means playing or not yet past the estimated end; the scan counts busy voices of
            // this id and tracks the oldest of them and the oldest busy voice of any id.
            float now = Time.unscaledTime;
            Voice free = null, steal = null, stealId = null;
            int same = 0;
            foreach (var v in _voices)
            {
                if (v.Src == null) continue;
                bool busy = v.Src.isPlaying || now < v.End;
                if (!busy) { if (free == null) free = v; continue; }
                if (v.Id == id)
                {
                    same++;
                    if (stealId == null || v.Start < stealId.Start) stealId = v;
                }
                if (steal == null || v.Start < steal.Start) steal = v;
            }
            // With cap 2 and two copies started at 1.0 and 1.2, a third play restarts the 1.0
            // voice even if free voices exist.
            if (same >= cap && stealId != null) return stealId;
            // Otherwise the first free voice, else the oldest busy voice of any sound; null only
            // when every source is gone.
            return free ?? steal;
        }

        private static void PlayInternal(SfxId id, Vector3 pos, Transform follow, bool spatial,
            float volume, float pitch)
        {
            try
            {
                if (!Available) return;
                int i = (int)id;
                // Ids outside Defs are ignored silently.
                if (i < 0 || i >= Defs.Length) return;
                var d = Defs[i];

                // Read before FallbackGain on purpose: a group found here makes FallbackGain
                // return 1.
                _ = Group;
                // With volume 1, gain 0.8, user volume 1 and fallback 0.7, baseVol is 0.56, and a
                // range fade of 0.5 halves it to 0.28.
                float baseVol = volume * d.Gain * UserVolume;
                baseVol *= FallbackGain();
                if (spatial) baseVol *= RangeFade(pos, d.MaxDist);
                // Sounds this quiet do not take or steal a voice.
                if (baseVol <= 0.0005f) return; // inaudible anyway

                // Picked before the pool is touched, so a missing clip never steals a voice.
                var clip = PickClip(id);
                if (clip == null) return;
                // Rebuild the pool whenever its root object is gone.
                if (_root == null) _voices = null;
                EnsurePool();
                var voice = Acquire(id, d.Cap);
                if (voice == null || voice.Src == null)
                {
                    // No usable source was found, so the next play rebuilds the whole pool.
                    _voices = null; // pool dead
                    return;
                }
                var src = voice.Src;
                // A stolen voice is stopped before it is reconfigured.
                if (src.isPlaying) src.Stop();   // reusing a voice still playing

                Configure(src, id, spatial);
                src.loop = false;
                src.clip = clip;
                src.volume = Mathf.Clamp01(baseVol);
                // With Jitter 0.06 and pitch 1, playback lands between 0.94 and 1.06; the clamp
                // matches SfxLoop.SetPitch.
                float p = Mathf.Clamp(pitch * (1f + d.Jitter * UnityEngine.Random.Range(-1f, 1f)),
                    0.05f, 3f);
                src.pitch = p;

                // Starting position; followers are then moved in LateUpdate.
                voice.Tf.position = pos;
                // 2D plays drop any follow target.
                voice.Follow = spatial ? follow : null;
                voice.Id = id;
                voice.Start = Time.unscaledTime;
                // Length is divided by pitch: a 0.5 s clip at pitch 1.25 ends 0.45 s later, margin
                // included.
                voice.End = voice.Start + clip.length / p + 0.05f;
                src.Play();
            }
            catch (Exception e) { KnotLogPlugin.Log?.LogDebug($"Sfx.Play({id}) failed: {e.Message}"); }
        }

        /// <summary>Called by the pool's LateUpdate: followers track their source's object after animation.</summary>
        internal static void UpdateFollowers()
        {
            if (_voices == null) return;
            float now = Time.unscaledTime;
            foreach (var v in _voices)
            {
                // The object cast tests for a real null reference, so voices that never had a
                // target skip the work.
                if ((object)v.Follow == null) continue;
                // A destroyed target, or a voice that has finished, drops the link so idle voices
                // stop tracking.
                if (v.Follow == null || v.Src == null || (!v.Src.isPlaying && now >= v.End)) { v.Follow = null; continue; }
                v.Tf.position = v.Follow.position;
            }
        }

        /// <summary>
        /// Found prefabs by name; a cached prefab that Unity later destroyed is looked up again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> VanillaCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Names already reported as missing or failing, so each is logged once.
        /// </summary>
        private static readonly HashSet<string> MissingVanilla = new HashSet<string>();

        private static GameObject FindVanilla(string name)
        {
            if (VanillaCache.TryGetValue(name, out var cached) && cached != null) return cached;
            GameObject go = null;
            // The scene's prefab table is tried first, then Jotunn's prefab cache; errors from
            // either count as not found.
            try { if (ZNetScene.instance != null) go = ZNetScene.instance.GetPrefab(name); } catch { }
            if (go == null)
            {
                try { go = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(name); } catch { }
            }
            if (go == null)
            {
                if (MissingVanilla.Add(name)) KnotLogPlugin.Log?.LogDebug($"Vanilla effect prefab '{name}' not found.");
                return null;
            }
            VanillaCache[name] = go;
            return go;
        }
    }

    /// <summary>Keeps the follower voices tracking their objects, after the animation system has posed them.</summary>
    internal sealed class SfxPoolUpdater : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after animation, so followers use their final pose for the frame.
        /// </summary>
        private void LateUpdate() { Sfx.UpdateFollowers(); }
    }

    /// <summary>
    /// A continuous sound attached to an object, fading in/out by itself. On Stop it fades to
    /// zero and then destroys its GameObject, so the caller just drops the reference.
    /// </summary>
    public class SfxLoop : MonoBehaviour
    {
        /// <summary>
        /// Per-second rates of exponential smoothing: volume covers about 63% of the gap to its
        /// target in 0.1 s, and pitch in 0.125 s.
        /// </summary>
        private const float VolumeRate = 10f;
        private const float PitchRate = 8f;

        public SfxId Id { get; private set; }

        private AudioSource _src;
        private Transform _tf;
        /// <summary>
        /// _vol is the smoothed volume before gain, range fade and user volume are applied.
        /// </summary>
        private float _gain = 1f, _maxDist = 30f, _vol, _targetVol = 1f;
        private float _pitch = 1f, _targetPitch = 1f;
        /// <summary>
        /// _fadeFrom is the volume when Stop was called, so the fade-out is linear and takes
        /// _fadeTime seconds.
        /// </summary>
        private float _fadeTime = 0.25f, _fadeFrom;
        private bool _started, _stopping;

        public bool IsStopping { get { return _stopping; } }

        /// <summary>
        /// Called by CreateLoop right after AddComponent; src is null for a silent loop.
        /// </summary>
        internal void Setup(SfxId id, AudioSource src, float gain, float maxDist)
        {
            Id = id; _src = src; _tf = transform; _gain = gain; _maxDist = maxDist;
        }

        public void SetVolume(float volume)
        {
            // Ignored once stopping, so a fade-out cannot be undone.
            if (_stopping) return;
            _targetVol = Mathf.Max(0f, volume);
        }

        public void SetPitch(float pitch)
        {
            _targetPitch = Mathf.Clamp(pitch, 0.05f, 3f);
            // Before the first Update the pitch jumps straight to its target, so a new loop does
            // not glide up from 1.
            if (!_started) _pitch = _targetPitch;
        }

        public void Stop() { Stop(0.25f); }

        public void Stop(float fadeSeconds)
        {
            // Repeated Stop calls keep the first fade.
            if (_stopping) return;
            _stopping = true;
            _targetVol = 0f;
            _fadeFrom = _vol;
            _fadeTime = Mathf.Max(0.01f, fadeSeconds);
            // A zero or negative fade, or no source, destroys the object at once instead of
            // fading.
            if (_src == null || fadeSeconds <= 0f) Destroy(gameObject);
        }

        private void Update()
        {
            try
            {
                // A loop without a source idles until it is stopped, then removes itself.
                if (_src == null) { if (_stopping) Destroy(gameObject); return; }
                _started = true;
                // dt is capped at 0.1 s, so a frame hitch does not jump the easing.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                if (_stopping)
                {
                    // Step is _fadeFrom/_fadeTime per second: from 0.8 over 0.25 s it falls 3.2
                    // per second and reaches 0 in 0.25 s.
                    _vol = Mathf.MoveTowards(_vol, 0f, dt * Mathf.Max(0.01f, _fadeFrom) / _fadeTime);
                    if (_vol <= 0.0001f) { _src.Stop(); Destroy(gameObject); return; }
                }
                else
                {
                    // Frame-rate independent easing: at 60 fps each frame closes about 15% of the
                    // gap.
                    _vol += (_targetVol - _vol) * (1f - Mathf.Exp(-VolumeRate * dt));
                }
                _pitch += (_targetPitch - _pitch) * (1f - Mathf.Exp(-PitchRate * dt));

                // Route through the game's mixer group once it has been found.
                if (_src.outputAudioMixerGroup == null)
                {
                    var group = Sfx.Group;
                    if (group != null) _src.outputAudioMixerGroup = group;
                }
                float rangeFade = _tf != null ? Sfx.RangeFade(_tf.position, _maxDist) : 1f;
                float gain = Sfx.FallbackGain();
                // Same chain as one-shots: local gain, distance fade, user volume and fallback
                // gain, clamped to 0..1.
                _src.volume = Mathf.Clamp01(_vol * _gain * rangeFade * Sfx.UserVolume * gain);
                _src.pitch = _pitch;
                // Restarts the loop whenever it is not playing while enabled and active.
                if (!_src.isPlaying && _src.enabled && _src.gameObject.activeInHierarchy) _src.Play();
            }
            catch (Exception) { /* never throw out of Update */ }
        }
    }

    /// <summary>Deterministic per-variant RNG: same seed, same sound, on every client.</summary>
    internal struct Rng
    {
        /// <summary>
        /// Xorshift state; 0 would stay 0 forever, which the constructor prevents.
        /// </summary>
        private uint _s;
        public Rng(int seed)
        {
            // The seed is scrambled, so neighbouring seeds start far apart.
            _s = (uint)(seed * unchecked((int)2654435761u) ^ unchecked((int)0x9E3779B9));
            if (_s == 0) _s = 1;
            // The first four outputs are thrown away.
            for (int i = 0; i < 4; i++) NextU(); // warm up
        }
        /// <summary>
        /// Xorshift with shifts 13, 17 and 5; the same seed always gives the same sequence.
        /// </summary>
        public uint NextU() { _s ^= _s << 13; _s ^= _s >> 17; _s ^= _s << 5; return _s; }
        /// <summary>
        /// The top 24 bits scaled by 2^-24 give evenly spaced floats below 1.
        /// </summary>
        public float Value() { return (NextU() >> 8) * (1f / 16777216f); }      // [0,1)
        public float Signed() { return Value() * 2f - 1f; }                     // [-1,1)
        public float Range(float a, float b) { return a + (b - a) * Value(); }
        /// <summary>Uniform jitter factor around 1.</summary>
        public float Vary(float amount) { return 1f + amount * Signed(); }
    }

    /// <summary>RBJ biquad, transposed direct form II. One per filter stage; state is per instance.</summary>
    internal struct Biquad
    {
        /// <summary>
        /// Coefficients are normalized by a0; _z1 and _z2 hold the filter state between samples.
        /// </summary>
        private float _b0, _b1, _b2, _a1, _a2, _z1, _z2;

        /// <summary>
        /// Setting a type again only recomputes coefficients and keeps the state, so cutoff can be
        /// swept without a click from reset.
        /// </summary>
        public void Lowpass(float f, float q, int sr) { Calc(0, f, q, sr); }
        public void Highpass(float f, float q, int sr) { Calc(1, f, q, sr); }
        public void Bandpass(float f, float q, int sr) { Calc(2, f, q, sr); } // constant 0 dB peak

        private void Calc(int type, float f, float q, int sr)
        {
            // Cutoff is clamped to 10 Hz .. 0.45 * rate (19845 Hz at 44100); Q is floored at 0.1.
            f = Math.Max(10f, Math.Min(f, sr * 0.45f));
            q = Math.Max(0.1f, q);
            double w0 = 2.0 * Math.PI * f / sr;
            double cw = Math.Cos(w0), alpha = Math.Sin(w0) / (2.0 * q);
            double b0, b1, b2;
            switch (type)
            {
                // Case 0 is low-pass, 1 high-pass, and any other value the band-pass.
                case 0: b0 = (1 - cw) * 0.5; b1 = 1 - cw; b2 = b0; break;
                case 1: b0 = (1 + cw) * 0.5; b1 = -(1 + cw); b2 = b0; break;
                default: b0 = alpha; b1 = 0; b2 = -alpha; break;
            }
            double a0 = 1 + alpha, a1 = -2 * cw, a2 = 1 - alpha;
            _b0 = (float)(b0 / a0); _b1 = (float)(b1 / a0); _b2 = (float)(b2 / a0);
            _a1 = (float)(a1 / a0); _a2 = (float)(a2 / a0);
        }

        /// <summary>
        /// Transposed direct form II: the output uses the old state, then both state terms are
        /// updated from input and output.
        /// </summary>
        public float Process(float x)
        {
            float y = _b0 * x + _z1;
            _z1 = _b1 * x - _a1 * y + _z2;
            _z2 = _b2 * x - _a2 * y;
            return y;
        }
    }

    /// <summary>One-pole low- and high-pass filter.</summary>
    internal struct OnePole
    {
        /// <summary>
        /// A single state serves both LP and HP, so one instance should use only one of them.
        /// </summary>
        private float _a, _y;
        /// <summary>Time constant given as a corner frequency.</summary>
        public OnePole(float f, int sr) { _a = (float)(1.0 - Math.Exp(-2.0 * Math.PI * f / sr)); _y = 0f; }
        /// <summary>
        /// Coefficient is 1 - e^(-2πf/sr); 1000 Hz at 44100 gives about 0.133.
        /// </summary>
        public float LP(float x) { _y += _a * (x - _y); return _y; }
        /// <summary>
        /// High-pass is the input minus its own low-passed version.
        /// </summary>
        public float HP(float x) { _y += _a * (x - _y); return x - _y; }
    }

    /// <summary>Tuned resonator: y[n] = G*x[n] + C1*y[n-1] + C2*y[n-2], pole radius set by the decay time constant.</summary>
    internal struct Resonator
    {
        private float _c1, _c2, _g, _y1, _y2;
        public void Set(float f, float tauSeconds, float amp, int sr)
        {
            // Frequency is clamped to 20 Hz .. 0.45 * rate.
            f = Math.Max(20f, Math.Min(f, sr * 0.45f));
            // r^(tau*sr) = 1/e, so the ring falls to 1/e after tau seconds; tau 0.1 s at 44100
            // gives r ≈ 0.99977.
            double r = Math.Exp(-1.0 / (Math.Max(0.0001f, tauSeconds) * sr));
            double w = 2.0 * Math.PI * f / sr;
            _c1 = (float)(2 * r * Math.Cos(w));
            _c2 = (float)(-r * r);
            // Scaling by sin(w) makes the impulse response envelope start at amp, whatever the
            // frequency.
            _g = (float)(amp * Math.Sin(w));
        }
        public float Process(float x) { float y = _c1 * _y1 + _c2 * _y2 + _g * x; _y2 = _y1; _y1 = y; return y; }
    }

    /// <summary>One impact mode: frequency, ring time (ms to 1/e), amplitude.</summary>
    internal struct Mode
    {
        public float F, Tau, Amp;
        /// <summary>
        /// Tau is stored in seconds: 80 ms becomes 0.08.
        /// </summary>
        public Mode(float f, float tauMs, float amp) { F = f; Tau = tauMs * 0.001f; Amp = amp; }
    }
}
