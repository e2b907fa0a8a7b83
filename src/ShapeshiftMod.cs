/*
 * Runs a MelonLoader mod that gives the local player another lobby player's avatar for a timed
 * disguise, then bursts back into a saved "monster" avatar with generated blood, sound and props.
 * OnUpdate handles input from hotkeys and VR gestures, counts the disguise down, plays the
 * pre-burst heartbeat and drips, and ticks the timed cleanup lists. OnLateUpdate then layers
 * random bone snaps over the animated pose. All state sits in static fields shared by every
 * method, which is why a scene unload has to reset them. Disguise start, end and drips are relayed
 * through a Fusion module to other modded clients, whose events arrive in HandleRemoteFusionEvent
 * and are tracked in _remotes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;              // Poolee
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.RPC;
using LabFusion.SDK.Modules;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace MonsterShapeshift
{
    // ============================================================
    //  MONSTER SHAPESHIFT
    // ============================================================
    public partial class ShapeshiftMod : MelonMod
    {
        /// <summary>
        /// Preference category that owns every entry below; entries are created in
        /// OnInitializeMelon, and each menu callback writes the value and saves the file at once.
        /// </summary>
        private static MelonPreferences_Category _prefs;
        /// <summary>
        /// Barcode of the avatar restored on revert; when empty, ShiftTo or DemoIntoBot fills it
        /// with the avatar worn at that moment, before swapping away.
        /// </summary>
        private static MelonPreferences_Entry<string> _monsterBc;
        private static MelonPreferences_Entry<string> _customSkullBc;
        private static MelonPreferences_Entry<string> _customBloodBc;
        private static MelonPreferences_Entry<string> _customSoundBc;
        
        // Custom audio configurations
        private static MelonPreferences_Entry<string> _custExplodeFile;
        private static MelonPreferences_Entry<string> _custShiftFile;
        private static MelonPreferences_Entry<string> _custHbFile;

        private static MelonPreferences_Entry<bool>  _spoofName;
        private static MelonPreferences_Entry<bool>  _hideCrown;
        private static MelonPreferences_Entry<bool>  _stealCosm;
        private static MelonPreferences_Entry<bool>  _stripCosm;
        private static MelonPreferences_Entry<bool>  _gaslight;
        private static MelonPreferences_Entry<bool>  _randTime;
        private static MelonPreferences_Entry<bool>  _twitch;
        private static MelonPreferences_Entry<bool>  _autoStand;
        private static MelonPreferences_Entry<bool>  _vrOn;
        private static MelonPreferences_Entry<bool>  _bloodOn;
        private static MelonPreferences_Entry<bool>  _splatsOn;
        private static MelonPreferences_Entry<bool>  _sfxOn;
        private static MelonPreferences_Entry<bool>  _hbOn;
        private static MelonPreferences_Entry<bool>  _dripsOn;
        private static MelonPreferences_Entry<bool>  _mistOn;
        private static MelonPreferences_Entry<bool>  _autoLoop;
        private static MelonPreferences_Entry<bool>  _hotkeys;
        private static MelonPreferences_Entry<bool>  _unmodBlood;
        
        private static MelonPreferences_Entry<bool>  _useCustExplode;
        private static MelonPreferences_Entry<bool>  _useCustShift;
        private static MelonPreferences_Entry<bool>  _useCustHb;
        private static MelonPreferences_Entry<bool>  _randCustAudio;
        private static MelonPreferences_Entry<bool>  _quietToasts;

        private static MelonPreferences_Entry<float> _minTime;
        private static MelonPreferences_Entry<float> _maxTime;
        private static MelonPreferences_Entry<float> _fixTime;
        private static MelonPreferences_Entry<float> _skullSec;
        private static MelonPreferences_Entry<float> _twitchSec;
        private static MelonPreferences_Entry<float> _twitchInt;
        private static MelonPreferences_Entry<float> _stalkDist;
        private static MelonPreferences_Entry<float> _vrHold;
        private static MelonPreferences_Entry<float> _stickSec;
        private static MelonPreferences_Entry<float> _sfxVol;
        private static MelonPreferences_Entry<float> _loopDelay;
        /// <summary>
        /// Enum settings are stored as ints and cast back to SkullDropMode, UnmodSoundMode or
        /// VrBinding where read, so the enums' member order defines what a saved number means.
        /// </summary>
        private static MelonPreferences_Entry<int>   _skullMode;
        private static MelonPreferences_Entry<int>   _unmodSoundMode;
        private static MelonPreferences_Entry<int>   _unmodBloodAmt;
        private static MelonPreferences_Entry<int>   _vrShift;
        private static MelonPreferences_Entry<int>   _vrTp;
        private static MelonPreferences_Entry<int>   _vrCorpse;
        private static MelonPreferences_Entry<int>   _vrBurst;
        private static MelonPreferences_Entry<int>   _bloodCount;

        // ---------- Menu Pages ----------
        private static Page _mainPg, _pickPg, _botPg, _vrPg, _horrorPg, _crateBloodPg, _crateSoundPg;
        private static Page _audioPg, _pickExpPg, _pickShiftPg, _pickHbPg;
        private static Page _skinPg, _cfgPg;

        // ---------- State ----------
        private static bool   _modSync;
        /// <summary>
        /// Set by ShiftTo and DemoIntoBot and cleared by Revert; OnUpdate counts _revertAt down
        /// only while this is true.
        /// </summary>
        private static bool   _disguised;
        private static string _disguiseName = "";
        private static string _disguiseBc   = "";
        /// <summary>
        /// _origNick is captured only on the first spoof, while _spoofing is false, so chained
        /// disguises keep the real nickname for RestoreNick.
        /// </summary>
        private static bool   _spoofing;
        private static string _origNick = "";
        /// <summary>
        /// Mirrors the fake-corpse ragdoll; teleports and reverts read it to stand the rig up
        /// first.
        /// </summary>
        private static bool   _dead;
        /// <summary>
        /// Time.unscaledTime at which the disguise bursts; unscaled, so slow motion or a paused
        /// time scale doesn't stretch the countdown.
        /// </summary>
        private static float  _revertAt;
        /// <summary>
        /// Next heartbeat and drip times; both are reset to zero when a disguise starts, so each
        /// fires on the first frame of the 6.2 s pre-burst window.
        /// </summary>
        private static float  _nextHb, _nextDrip;
        /// <summary>
        /// Pending auto-loop: when true, OnUpdate starts a new random shift once unscaled time
        /// reaches _nextLoop.
        /// </summary>
        private static bool   _loopWait;
        private static float  _nextLoop;

        // ---------- Test Bot ----------
        private static bool       _botCollapsed;
        /// <summary>
        /// The cloned avatar and its floating name quad; both are null when no bot exists, and
        /// AnimateTestBot only runs while _testBotGo is set.
        /// </summary>
        private static GameObject _testBotGo, _botTagGo;
        private static Animator   _botAnim;
        private static Vector3    _botPos;
        private static Quaternion _botRot;
        private static float      _botTwitchEnd;
        /// <summary>
        /// Rest local rotations captured at spawn; BotRot applies every offset relative to these,
        /// so offsets never pile up across frames.
        /// </summary>
        private static readonly Dictionary<HumanBodyBones, Quaternion> _botRest = new Dictionary<HumanBodyBones, Quaternion>();

        /// <summary>
        /// Barcodes found by crate-title search and reused afterwards; _skullBc is shared by the
        /// skull drop and the clatter sound mode.
        /// </summary>
        private static string _skullBc, _bloodBc, _smashBc, _fordAvatarBc;
        /// <summary>
        /// Lazily generated textures, built on first use and kept across scenes.
        /// </summary>
        private static Texture2D _dropTex, _splatTex, _botTagTex;
        private static AudioClip _goreClip, _shiftClip, _hbClip;
        /// <summary>
        /// Cleared on scene unload so the next burst searches the new scene's particle systems
        /// again.
        /// </summary>
        private static Material  _cachedGameBloodMat;

        // Custom WAV Folder Scanner State
        private static string _audioDir;
        /// <summary>
        /// Bare file names of the .wav files in _audioDir, sorted case-insensitively; the pickers
        /// and random mode read this list.
        /// </summary>
        private static readonly List<string> _wavFiles = new List<string>();
        /// <summary>
        /// Decoded clips keyed by full path, case-insensitively; a clip that Unity has destroyed
        /// reads as null and gets decoded again.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _wavCache = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        // VR Gesture State
        private class BtnState { public int Taps; public float LastTap, HoldStart; public bool HoldFired, Dbl, Trp, Hold; }
        /// <summary>
        /// Index order is right A, right B, right stick, left A (X), left B (Y), left stick; HasTrp
        /// and Hit rely on this same order.
        /// </summary>
        private static readonly BtnState[] _btns = { new BtnState(), new BtnState(), new BtnState(),
                                                     new BtnState(), new BtnState(), new BtnState() };

        // Torso & Animation Twitch Rig state
        private class TwitchPose { public float NextSnap; public Vector3 Head, Neck, Chest, ArmL, ArmR; }
        /// <summary>
        /// The local rig and the test bot each get their own pose so their snap timings are
        /// independent; each remote player keeps one in RemoteState.
        /// </summary>
        private static readonly TwitchPose _localPose = new TwitchPose();
        private static readonly TwitchPose _botPose   = new TwitchPose();

        // Remote & Timed cleanup tracking
        private class TimedProp { public GameObject Go; public float End; }
        /// <summary>
        /// Spawned props waiting for their lifetime to end; entries are added in the spawn callback
        /// and removed by UpdateDespawns.
        /// </summary>
        private static readonly List<TimedProp> _despawns = new List<TimedProp>();

        /// <summary>
        /// One remote player's active disguise as seen on this client, built from a type 0 event
        /// and dropped on a type 1 event or 2.5 s after RevertAt.
        /// </summary>
        private class RemoteState
        {
            public byte   Id;
            public string Monster;
            /// <summary>
            /// Illusion is true only when this client was chosen as the gaslight target and a
            /// monster barcode arrived; only then does UpdateRemotes swap that player's rig.
            /// </summary>
            public bool   Illusion, Twitch, HideCrown;
            public float  TwitchSec;
            /// <summary>
            /// NextCheck throttles the illusion avatar check to about twice a second.
            /// </summary>
            public float  RevertAt, NextCheck;
            public TwitchPose Pose = new TwitchPose();
        }
        /// <summary>
        /// Keyed by the sender's small id, so a new start event from the same player replaces the
        /// old state.
        /// </summary>
        private static readonly Dictionary<byte, RemoteState> _remotes = new Dictionary<byte, RemoteState>();

        // Blood splats & globs
        private class Splat
        {
            /// <summary>
            /// A decal or glob. Mat is set only on flat decals, which fade by alpha; globs leave it
            /// null and shrink instead. Glob stays true while the sphere is airborne, and Wall
            /// marks decals on near-vertical surfaces.
            /// </summary>
            public GameObject Go;
            public Material   Mat;
            public Color      Col;
            public Vector3    Scale, Vel;
            public bool       Glob, Wall;
            public float      Born, Life;
        }
        /// <summary>
        /// Capped at 160 entries by AddSplat, oldest first.
        /// </summary>
        private static readonly List<Splat> _splats = new List<Splat>();

        /// <summary>
        /// One shared System.Random for player and file picks; Unity's Random drives the visual
        /// jitter.
        /// </summary>
        private static readonly System.Random _rng = new System.Random();

        // ============================================================
        //  VR ENUMS
        // ============================================================
        public enum VrBinding
        {
            /// <summary>
            /// Disabled is 0 and matches no case in Hit, so an unbound action never fires; saved
            /// preferences hold these ints, so inserting members shifts their meaning.
            /// </summary>
            Disabled,
            Right_A_TripleTap, Right_A_DoubleTap, Right_A_Hold,
            Right_B_TripleTap, Right_B_Hold,
            Right_Stick_TripleTap, Right_Stick_Hold,
            Left_X_TripleTap, Left_X_DoubleTap, Left_X_Hold,
            Left_Y_TripleTap, Left_Y_Hold,
            Left_Stick_TripleTap, Left_Stick_Hold
        }

        public enum SkullDropMode
        {
            /// <summary>
            /// Off spawns no skull; Skeleton_Skull falls through to the default case, which
            /// searches crate titles; Custom_Prop_Barcode uses the typed barcode.
            /// </summary>
            Off,
            Skeleton_Skull,
            Custom_Prop_Barcode
        }

        public enum UnmodSoundMode
        {
            /// <summary>
            /// Chooses the extra prop dropped for its impact sound in SpawnExplosionProps; Off adds
            /// none.
            /// </summary>
            Off,
            Skull_Clatter_And_Warp,
            Loud_Prop_Smash,
            Custom_Sound_Crate
        }

        // ============================================================
        //  LOADING & SCENES
        // ============================================================
        public override void OnInitializeMelon()
        {
            // The audio folder sits under the game's working directory; a failure to create it is
            // ignored here because ScanAudioFolder tries again and treats errors as an empty
            // folder.
            _audioDir = Path.Combine(Environment.CurrentDirectory, "UserData", "MonsterShapeshift", "Audio");
            try { Directory.CreateDirectory(_audioDir); } catch { }

            // Entry keys are the identifiers written to the preferences file; the second argument
            // of each call is the default used when no saved value exists.
            _prefs = MelonPreferences.CreateCategory("MonsterShapeshift", "Monster Shapeshift");
            _monsterBc   = _prefs.CreateEntry("MonsterBarcode", "");
            _spoofName   = _prefs.CreateEntry("IdentityTheft", true);
            _hideCrown   = _prefs.CreateEntry("HideHostCrown", true);
            _stealCosm   = _prefs.CreateEntry("StealCosmetics", true);
            _stripCosm   = _prefs.CreateEntry("StripMonsterCosmetics", true);
            _gaslight    = _prefs.CreateEntry("Gaslight1SeesMonster", true);
            _randTime    = _prefs.CreateEntry("RandomTime", true);
            // Min and max may be saved in either order, since ShiftTo takes Mathf.Min and
            // Mathf.Max of the pair.
            _minTime     = _prefs.CreateEntry("MinTime", 30f);
            _maxTime     = _prefs.CreateEntry("MaxTime", 60f);
            _fixTime     = _prefs.CreateEntry("FixedTime", 45f);
            _twitch      = _prefs.CreateEntry("TwitchHeadSnap", true);
            _twitchSec   = _prefs.CreateEntry("TwitchSeconds", 3f);
            _twitchInt   = _prefs.CreateEntry("TwitchIntensity", 1f);
            _skullMode   = _prefs.CreateEntry("SkullMode", (int)SkullDropMode.Skeleton_Skull);
            _skullSec    = _prefs.CreateEntry("SkullDespawnSec", 6f);
            _customSkullBc = _prefs.CreateEntry("CustomSkullBarcode", "");
            _unmodBlood      = _prefs.CreateEntry("UnmoddedBloodBurst", true);
            _unmodBloodAmt   = _prefs.CreateEntry("UnmoddedBloodAmount", 5);
            _customBloodBc   = _prefs.CreateEntry("CustomBloodBarcode", "");
            _unmodSoundMode  = _prefs.CreateEntry("UnmoddedSoundMode", (int)UnmodSoundMode.Skull_Clatter_And_Warp);
            _customSoundBc   = _prefs.CreateEntry("CustomSoundBarcode", "");
            _stalkDist   = _prefs.CreateEntry("StalkDistance", 10f);
            _autoStand   = _prefs.CreateEntry("AutoStand", true);
            _vrOn        = _prefs.CreateEntry("VrEnabled", true);
            _vrHold      = _prefs.CreateEntry("VrHoldSec", 0.9f);
            _vrShift     = _prefs.CreateEntry("VrShift", (int)VrBinding.Right_A_TripleTap);
            _vrTp        = _prefs.CreateEntry("VrTp", (int)VrBinding.Left_X_TripleTap);
            _vrCorpse    = _prefs.CreateEntry("VrCorpse", (int)VrBinding.Left_X_Hold);
            _vrBurst     = _prefs.CreateEntry("VrBurst", (int)VrBinding.Right_A_Hold);
            _bloodOn     = _prefs.CreateEntry("BloodEnabled", true);
            _stickSec    = _prefs.CreateEntry("BloodStickSec", 30f);
            _bloodCount  = _prefs.CreateEntry("BloodCount", 110);
            _splatsOn    = _prefs.CreateEntry("StickySplats", true);
            _sfxOn       = _prefs.CreateEntry("HorrorSfx", true);
            _sfxVol      = _prefs.CreateEntry("SfxVolume", 1.15f);
            _hbOn        = _prefs.CreateEntry("Heartbeat", true);
            _dripsOn     = _prefs.CreateEntry("PreDrips", true);
            _mistOn      = _prefs.CreateEntry("MistAura", true);
            _autoLoop    = _prefs.CreateEntry("AutoLoop", false);
            _loopDelay   = _prefs.CreateEntry("LoopDelay", 15f);
            _hotkeys     = _prefs.CreateEntry("Hotkeys", true);
            _quietToasts = _prefs.CreateEntry("QuietPopups", false);
            
            _useCustExplode = _prefs.CreateEntry("UseCustomExplodeAudio", false);
            _useCustShift   = _prefs.CreateEntry("UseCustomShiftAudio", false);
            _useCustHb      = _prefs.CreateEntry("UseCustomHeartbeatAudio", false);
            _randCustAudio  = _prefs.CreateEntry("RandomizeCustomAudio", false);
            _custExplodeFile = _prefs.CreateEntry("CustomExplodeWav", "");
            _custShiftFile   = _prefs.CreateEntry("CustomShiftWav", "");
            _custHbFile      = _prefs.CreateEntry("CustomHeartbeatWav", "");

            // Registration throws when the Fusion module can't be set up; the mod then runs with
            // relaying off instead of failing to load.
            try
            {
                ModuleManager.RegisterModule<ShapeshiftFusionModule>();
                _modSync = true;
            }
            catch { _modSync = false; }

            // The scan runs before BuildMenu, while _audioPg is still null, so it skips the menu
            // rebuild; BuildMenu builds the audio page through RebuildSubMenus.
            ScanAudioFolder(false); // Initial audio scan
            BuildMenu();
        }

        /// <summary>
        /// Ends an active disguise, then clears per-scene state because objects from the old scene
        /// are gone.
        /// </summary>
        public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
        {
            // Revert runs while _disguiseBc and _monsterBc still hold values, so the end event is
            // relayed and the monster avatar requested before the flags below are cleared.
            if (_disguised) Revert();
            _botCollapsed = _dead = _loopWait = _disguised = false;
            _disguiseName = _disguiseBc = "";
            _cachedGameBloodMat = null;
            _botTwitchEnd = 0f;
            DespawnTestBot(false);
            // Crowns hidden for tracked remotes are shown again before the list is emptied, since
            // nothing would restore them afterwards.
            foreach (var kv in _remotes) SetCrown(kv.Key, true); 
            _remotes.Clear(); _despawns.Clear();
            RestoreNick(); ClearSplats();
        }

        // ============================================================
        //  UPDATE LOOPS
        // ============================================================
        public override void OnUpdate()
        {
            // F9 only acts during a disguise; the other keys check their own conditions inside the
            // called method.
            if (_hotkeys.Value)
            {
                if (Input.GetKeyDown(KeyCode.F7))  TpBehindRandom();
                if (Input.GetKeyDown(KeyCode.F8))  ShiftRandom();
                if (Input.GetKeyDown(KeyCode.F9) && _disguised) Revert();
                if (Input.GetKeyDown(KeyCode.F10)) ToggleCorpse();
            }

            // Polled every frame because tap counting depends on seeing each frame's button-down
            // event.
            if (_vrOn.Value) PollVr();

            if (_disguised)
            {
                // Example: with a 45 s disguise, the heartbeat and drip phase covers the last 6.2
                // s, and the burst happens on the first frame where rem reaches zero.
                float rem = _revertAt - Time.unscaledTime;
                if (rem <= 0f) Revert(); else if (rem <= 6.2f) UpdatePreBurst(rem);
            }
            else if (_loopWait && Time.unscaledTime >= _nextLoop)
            {
                _loopWait = false;
                if (NetworkInfo.HasServer) ShiftRandom();
            }

            // These three run every frame whether or not a disguise is active, so props, remote
            // states and blood keep expiring after a revert.
            UpdateDespawns();
            UpdateRemotes();
            UpdateSplats();
        }

        /// <summary>
        /// Runs after the animation update, so bone rotations written here sit on top of this
        /// frame's animated pose.
        /// </summary>
        public override void OnLateUpdate()
        {
            float now = Time.unscaledTime;

            // Glitchy twitch and head snaps on the local rig (local player only)
            if (_disguised && _twitch.Value && BoneLib.Player.RigManager != null)
            {
                float rem = _revertAt - now;
                // The twitch window is clamped to 0.5–8 s. Urgency rises from 0 at the start of
                // the window to 1 at the burst; for example, win 3 and rem 1.5 give 1 - 0.5 = 0.5.
                float win = Mathf.Clamp(_twitchSec.Value, 0.5f, 8f);
                if (rem > 0f && rem <= win)
                    TwistRig(BoneLib.Player.RigManager, _localPose, now, 1f - rem / win);
            }

            // Animate test bot local
            if (_testBotGo != null) AnimateTestBot(now);

            // Apply twitch head snap to remote shapeshifters on MY screen
            foreach (var kv in _remotes)
            {
                var st = kv.Value;
                float rem = st.RevertAt - now;
                // Remote twitching uses the sender's clamped window and flag, not this client's
                // settings.
                if (!st.Twitch || rem <= 0f || rem > st.TwitchSec) continue;
                
                NetworkPlayer np;
                if (!NetworkPlayerManager.TryGetPlayer(st.Id, out np)) continue;
                
                if (np?.RigRefs?.RigManager != null)
                    TwistRig(np.RigRefs.RigManager, st.Pose, now, 1f - rem / Mathf.Max(0.2f, st.TwitchSec));
            }
        }

        // ============================================================
        //  TEST BOT
        // ============================================================
        private static void SpawnTestBot()
        {
            // Any existing bot is removed first, so only one bot ever exists.
            if (BoneLib.Player.RigManager == null) { Toast("Test Bot", "Player rig not ready."); return; }
            DespawnTestBot(false);
            
            // Facing comes from the physics head when present, else from the rig root.
            Vector3 fwd = BoneLib.Player.RigManager.physicsRig?.m_head != null ? BoneLib.Player.RigManager.physicsRig.m_head.forward : BoneLib.Player.RigManager.transform.forward;
            // The facing is flattened to the ground plane; when looking straight up or down it
            // falls back to world forward so Normalize has something to work with.
            fwd.y = 0f; if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward; fwd.Normalize();
            
            // The bot spawns 2.4 m ahead and is dropped onto ground found by a ray cast down from
            // 1.2 m above that point; with no valid ground, it stays at rig height.
            Vector3 pos = BoneLib.Player.RigManager.transform.position + fwd * 2.4f;
            RaycastHit gh;
            if (RealHit(pos + Vector3.up*1.2f, Vector3.down, 6f, 0.05f, WorldMask(), out gh)) pos = gh.point;
            
            // The bot faces back toward the player.
            Quaternion rot = Quaternion.LookRotation(-fwd);
            
            try
            {
                GameObject src = FindCleanAvatarSource();
                if (src == null) { Toast("Test Bot", "No avatar loaded."); return; }

                // CLONE AVATAR (Instantiates a physical, visual mesh clone)
                GameObject go = UnityEngine.Object.Instantiate(src, pos, rot);
                // The name contains "Shapeshift", so FindCleanAvatarSource and
                // FindInGameBloodMaterial skip this clone later.
                go.name = "ShapeshiftTestBot";
                
                // Disable physics & colliders so bot doesn't fly around and can be walked through
                foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
                // Colliders are disabled, bodies made kinematic and every script turned off, which
                // leaves an inert visual copy that can be walked through.
                foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = true;
                foreach (var m in go.GetComponentsInChildren<MonoBehaviour>(true)) if (m != null) m.enabled = false;

                // Find bone Animator
                _botAnim = null;
                // The first humanoid animator found drives the bones; a clone without one still
                // spawns, but it only moves for the collapse toggle.
                foreach (var a in go.GetComponentsInChildren<Animator>(true))
                { if (a != null && a.isHuman) { _botAnim = a; break; } }
                
                _botRest.Clear();
                if (_botAnim != null)
                {
                    // The animator is disabled so it can't overwrite the rotations AnimateTestBot
                    // writes each frame.
                    _botAnim.enabled = false; // Stop animator root overriding snaps
                    // Bones missing from the rig are skipped, and BotRot later ignores any bone
                    // without a captured rest rotation.
                    foreach (var b in new[]{
                        HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest,
                        HumanBodyBones.Neck, HumanBodyBones.Head, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
                        HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm })
                    { var t = _botAnim.GetBoneTransform(b); if (t != null) _botRest[b] = t.localRotation; }
                }
                
                // Nametag
                _botTagGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quad's collider is destroyed so raycasts and players pass through the tag.
                _botTagGo.name = "ShapeshiftBotTag";
                var tc = _botTagGo.GetComponent<Collider>();
                if (tc != null) UnityEngine.Object.Destroy(tc);
                _botTagGo.transform.localScale = new Vector3(0.76f, 0.16f, 1f);
                var tr = _botTagGo.GetComponent<MeshRenderer>();
                if (tr != null) tr.sharedMaterial = BloodMat(GetBotTagTex());
                
                // Bot state is committed only after the clone and tag are built; if something
                // throws, the toast shows the message and the previous bot is already gone.
                _testBotGo = go; _botPos = pos; _botRot = rot; 
                _botCollapsed = false; _botTwitchEnd = 0f;
                Toast("Test Bot Ready", "Spawned animated bot with purple nametag!");
            }
            catch (Exception e) { Toast("Test Bot Error", e.Message); }
        }

        // Finds a clean, uncopied avatar (excludes the local player's active avatar clone)
        private static GameObject FindCleanAvatarSource()
        {
            // Scans every loaded Animator, including inactive ones, for a humanoid avatar to
            // clone.
            try
            {
                string pName = BoneLib.Player.RigManager?.avatar != null ? BoneLib.Player.RigManager.avatar.gameObject.name : "";
                var animators = Resources.FindObjectsOfTypeAll<Animator>();
                for (int i = 0; i < animators.Length; i++)
                {
                    var a = animators[i];
                    if (a != null && a.isHuman && a.gameObject != null)
                    {
                        var rigRoot = a.GetComponentInParent<RigManager>();
                        // A usable source is not under any RigManager, has no "Shapeshift" in its
                        // name (which excludes the test bot), and isn't named like the local
                        // avatar's object.
                        if (rigRoot == null && a.gameObject.name.IndexOf("Shapeshift", StringComparison.OrdinalIgnoreCase) < 0 && a.gameObject.name != pName)
                        {
                            // Requires a skinned mesh so the clone is visible.
                            if (a.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                                return a.gameObject;
                        }
                    }
                }
            }
            catch { }
            // When nothing matches or the scan throws, it clones the local player's own avatar; it
            // returns null only when no rig or avatar exists.
            return BoneLib.Player.RigManager?.avatar != null ? BoneLib.Player.RigManager.avatar.gameObject : null;
        }

        /// <summary>
        /// The collapsed pose lifts the body 0.14 m and tips it 86° forward with a 12° roll;
        /// standing restores the stored spawn transform.
        /// </summary>
        private static void AnimateTestBot(float now)
        {
            _testBotGo.transform.position = _botCollapsed ? _botPos + Vector3.up * 0.14f : _botPos;
            _testBotGo.transform.rotation = _botCollapsed ? _botRot * Quaternion.Euler(86f, 0f, 12f) : _botRot;

            // Every captured bone is reset to rest first, so bones that get no offset below (hips,
            // chest) hold their rest pose.
            if (_botAnim != null)
            {
                // Reset bones to rest
                foreach (var kv in _botRest)
                { var t = _botAnim.GetBoneTransform(kv.Key); if (t != null) t.localRotation = kv.Value; }
                
                // Gentle breathing / micro-sway
                float breathe = Mathf.Sin(now * 2.1f), sway = Mathf.Sin(now * 0.72f) * 18f + Mathf.Sin(now * 0.31f) * 8f;
                // Breathing is a 2.1 rad/s sine; the head's yaw sway mixes two slow sines for up
                // to ±26°, and the neck follows at 35% of it.
                BotRot(HumanBodyBones.Spine,      new Vector3(breathe * 1.2f, Mathf.Sin(now * 0.95f) * 2.5f, 0f));
                BotRot(HumanBodyBones.UpperChest, new Vector3(breathe * 2.0f, Mathf.Sin(now * 0.95f) * 1.5f, 0f));
                BotRot(HumanBodyBones.Neck,       new Vector3(Mathf.Sin(now * 1.1f) * 2.4f, sway * 0.35f, 0f));
                BotRot(HumanBodyBones.Head,       new Vector3(Mathf.Sin(now * 1.1f) * 6f, sway, Mathf.Sin(now * 0.6f) * 3.5f));
                BotRot(HumanBodyBones.LeftUpperArm,  new Vector3(4f + breathe * 2f, 0f, -56f - breathe * 2f));
                BotRot(HumanBodyBones.RightUpperArm, new Vector3(4f + breathe * 2f, 0f,  56f + breathe * 2f));
                BotRot(HumanBodyBones.LeftLowerArm,  new Vector3(-22f - Mathf.Sin(now * 1.4f) * 5f, 0f, 0f));
                BotRot(HumanBodyBones.RightLowerArm, new Vector3(-22f + Mathf.Sin(now * 1.4f) * 5f, 0f, 0f));
                
                // Glitchy twitch snaps on my screen
                if (now < _botTwitchEnd)
                {
                    // Urgency is fixed at 1, giving the fastest snap interval. These BotRot calls
                    // replace the breathing values for the same bones, because BotRot sets
                    // rotation from rest rather than adding to it.
                    ComputeNextSnap(_botPose, now, 1f);
                    BotRot(HumanBodyBones.Head,  _botPose.Head);
                    BotRot(HumanBodyBones.Neck, _botPose.Neck);
                    BotRot(HumanBodyBones.UpperChest, _botPose.Chest);
                    BotRot(HumanBodyBones.LeftUpperArm, new Vector3(0f, 0f, -45f) + _botPose.ArmL);
                    BotRot(HumanBodyBones.RightUpperArm, new Vector3(0f, 0f, 45f) + _botPose.ArmR);
                }
            }
            
            // Nametag relative to head
            if (_botTagGo != null)
            {
                // The tag floats 0.36 m above the head bone, or 2.05 m above the bot's root when
                // there is no head bone.
                var headT = _botAnim?.GetBoneTransform(HumanBodyBones.Head);
                Vector3 tagPos = headT != null ? headT.position + Vector3.up * 0.36f : _testBotGo.transform.position + Vector3.up * 2.05f;
                _botTagGo.transform.position = tagPos;
                
                // The viewer position falls back from the player's head to 1.6 m above the rig,
                // and finally to a point just behind the tag.
                Vector3 camPos = BoneLib.Player.Head != null ? BoneLib.Player.Head.position : (BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.transform.position + Vector3.up * 1.6f : tagPos + Vector3.forward);
                Vector3 face = tagPos - camPos;
                // The quad's forward axis points from the viewer toward the tag; the check skips
                // the rotation when the two points nearly coincide.
                if (face.sqrMagnitude > 0.001f) _botTagGo.transform.rotation = Quaternion.LookRotation(face);
            }
        }

        /// <summary>
        /// Sets the bone to its rest rotation times the Euler offset, an absolute value, so calling
        /// it twice in one frame keeps only the last offset.
        /// </summary>
        private static void BotRot(HumanBodyBones b, Vector3 e)
        {
            Quaternion rest;
            if (_botAnim != null && _botRest.TryGetValue(b, out rest))
            { var t = _botAnim.GetBoneTransform(b); if (t != null) t.localRotation = rest * Quaternion.Euler(e); }
        }

        /// <summary>
        /// Safe to call with no bot present; it always clears the rest cache and the twitch and
        /// collapse flags.
        /// </summary>
        private static void DespawnTestBot(bool toast)
        {
            if (_botTagGo != null) { UnityEngine.Object.Destroy(_botTagGo); _botTagGo = null; }
            if (_testBotGo != null) { UnityEngine.Object.Destroy(_testBotGo); _testBotGo = null; }
            _botAnim = null; _botRest.Clear(); _botTwitchEnd = 0f; _botCollapsed = false;
            if (toast) Toast("Test Bot", "Despawned.");
        }

        /// <summary>
        /// A local-only demo: it makes no Relay call, so other clients receive no event, and there
        /// is no gaslight target or duration choice.
        /// </summary>
        private static void DemoIntoBot()
        {
            if (BoneLib.Player.RigManager == null) return;
            if (_testBotGo == null) SpawnTestBot();
            
            // Like ShiftTo, the current avatar becomes the monster the first time, so the 12 s
            // revert has something to return to.
            if (string.IsNullOrEmpty(_monsterBc.Value))
            {
                _monsterBc.Value = BoneLib.Player.RigManager.AvatarCrate?.Barcode?.ID ?? "";
                _prefs.SaveToFile(false);
            }

            // When no avatar crate titled with "Ford" exists, fordBc is null and the avatar stays
            // unchanged while the rest of the demo still runs.
            string fordBc = FindFordAvatar();
            if (!string.IsNullOrEmpty(fordBc))
            { try { LocalAvatar.SwapAvatarCrate(fordBc); } catch { } }
            
            // The nickname carries a rich-text color tag, which gives the spoofed name its purple
            // tint.
            if (_spoofName.Value) SpoofNick("<color=#C084FC>TESTBOT</color>");
            if (_sfxOn.Value) PlaySfx(ResolveSound(_useCustShift.Value, _custShiftFile, GetShiftClip()), LocalTorso(), _sfxVol.Value * 0.9f, 0.15f);
            
            // Setting _disguised with a deadline 12 s away hands the rest to OnUpdate: pre-burst
            // effects at 6.2 s, then Revert.
            _loopWait = false; _disguised = true; _revertAt = Time.unscaledTime + 12f;
            _nextHb = _nextDrip = 0f;
            _disguiseName = "TESTBOT"; _disguiseBc = fordBc ?? "";
            Toast("Demo Active (12s)", "Copied Ford + purple TESTBOT name!");
        }

        /// <summary>
        /// Returns the cached barcode when available; otherwise it takes the first avatar crate
        /// whose title contains "Ford", case-insensitively, caches it and returns it, or returns
        /// null.
        /// </summary>
        private static string FindFordAvatar()
        {
            if (!string.IsNullOrEmpty(_fordAvatarBc)) return _fordAvatarBc;
            try
            {
                var crates = AssetWarehouse.Instance.GetCrates<AvatarCrate>(null);
                if (crates != null)
                    for (int i = 0; i < crates.Count; i++)
                        if (crates[i]?.Title?.IndexOf("Ford", StringComparison.OrdinalIgnoreCase) >= 0)
                        { _fordAvatarBc = crates[i].Barcode?.ID; return _fordAvatarBc; }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uses the bot's stored spawn rotation and position rather than its current transform, so
        /// the collapse pose doesn't change where "behind" is.
        /// </summary>
        private static void TpBehindBot()
        {
            if (_testBotGo == null || BoneLib.Player.RigManager == null) { Toast("Test Bot", "Spawn Test Bot first!"); return; }
            Vector3 fwd = _botRot * Vector3.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 sp;
            // The distance is clamped to 4–25 m, as in TpBehind, and SafeSpot searches behind the
            // bot.
            if (!SafeSpot(_botPos, -fwd, Mathf.Clamp(_stalkDist.Value, 4f, 25f), WorldMask(), out sp)) { Toast("Test Bot", "Wall behind bot!"); return; }
            // A fake corpse is stood up first, because teleporting a ragdolled rig is avoided.
            if (_dead) ToggleCorpse();
            // The player ends up facing the bot; when the spot sits on the bot's position
            // horizontally, the bot's forward is used.
            Vector3 look = _botPos - sp; look.y = 0f;
            BoneLib.Player.RigManager.Teleport(sp, look.sqrMagnitude < 0.001f ? fwd : look.normalized, true);
        }

        /// <summary>
        /// Plays the full blood burst and explosion sound 1 m above the bot's base, but spawns no
        /// props and relays nothing.
        /// </summary>
        private static void ExplodeAtBot()
        {
            if (_testBotGo == null) { Toast("Test Bot", "Spawn Test Bot first!"); return; }
            Vector3 orig = _botPos + Vector3.up * 1f;
            BoomBlood(orig, _mistOn.Value);
            if (_sfxOn.Value) PlaySfx(ResolveSound(_useCustExplode.Value, _custExplodeFile, GetGoreClip()), orig, _sfxVol.Value, 0.25f);
        }

        /// <summary>
        /// Builds the 256×54 tag texture once and then returns the cached copy.
        /// </summary>
        private static Texture2D GetBotTagTex()
        {
            if (_botTagTex != null) return _botTagTex;
            _botTagTex = new Texture2D(256, 54, TextureFormat.RGBA32, false);
            _botTagTex.wrapMode = TextureWrapMode.Clamp; _botTagTex.filterMode = FilterMode.Point; _botTagTex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // A dark, mostly opaque rectangle inset 6 px from the left and right and 3 px from the
            // top and bottom; everything outside it is transparent.
            for (int y = 0; y < 54; y++)
                for (int x = 0; x < 256; x++)
                    _botTagTex.SetPixel(x, y, (Mathf.Abs(x - 128f) < 122f && Mathf.Abs(y - 27f) < 24f) ? new Color(0.06f, 0.04f, 0.1f, 0.84f) : Color.clear);
            
            // Each int is one 9-bit row, where bit (8 - c) turns on column c; each lit cell
            // becomes a 3×3 gold block starting at x 18, and row 0 is drawn at the top because y
            // uses (3 - r).
            int[] crown = { 0x111, 0x1BA, 0x1FF, 0x1FF };
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 9; c++)
                    if ((crown[r] & (1 << (8 - c))) != 0)
                        for (int f = 0; f < 3; f++) for (int g = 0; g < 3; g++)
                            _botTagTex.SetPixel(18 + c * 3 + g, 20 + (3 - r) * 3 + f, new Color(1f, 0.84f, 0.2f, 1f));
            
            // Seven 5×7 glyphs, one int per row, where bit (4 - c) is column c.
            int[][] glyphs = {
                new[]{0x1F,0x04,0x04,0x04,0x04,0x04,0x04}, new[]{0x1F,0x10,0x10,0x1E,0x10,0x10,0x1F}, new[]{0x0F,0x10,0x10,0x0E,0x01,0x01,0x1E}, new[]{0x1F,0x04,0x04,0x04,0x04,0x04,0x04}, new[]{0x1E,0x11,0x11,0x1E,0x11,0x11,0x1E}, new[]{0x0E,0x11,0x11,0x11,0x11,0x11,0x0E}, new[]{0x1F,0x04,0x04,0x04,0x04,0x04,0x04}
            };
            Color p = new Color(0.75f, 0.52f, 0.99f, 1f);
            for (int ci = 0; ci < 7; ci++)
                for (int r = 0; r < 7; r++)
                    for (int c = 0; c < 5; c++)
                        if ((glyphs[ci][r] & (1 << (4 - c))) != 0)
                            for (int f=0; f<3; f++) for(int g=0; g<3; g++) {
                                // Each lit cell is 3×3 pixels, glyphs advance 22 px from x 56, and
                                // a dark copy offset 2 px right and 2 px down is written before
                                // each colored pixel to act as a shadow.
                                int x = 56 + ci * 22 + c*3+g, y = 16 + (6-r)*3+f;
                                _botTagTex.SetPixel(x+2, y-2, new Color(0,0,0,0.9f));
                                _botTagTex.SetPixel(x, y, p);
                            }
            // Apply uploads the SetPixel edits to the GPU; without it the tag would render blank.
            _botTagTex.Apply(); return _botTagTex;
        }

        // ============================================================
        //  MY FOLDER AUDIO HANDLER
        // ============================================================
        private static void ScanAudioFolder(bool toast)
        {
            // The list is cleared first, so a failed read leaves it empty rather than stale.
            _wavFiles.Clear();
            try
            {
                Directory.CreateDirectory(_audioDir);
                // Only .wav files directly in the folder are listed; subfolders are ignored.
                string[] files = Directory.GetFiles(_audioDir, "*.wav", SearchOption.TopDirectoryOnly);
                for (int i = 0; i < files.Length; i++) _wavFiles.Add(Path.GetFileName(files[i]));
                _wavFiles.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch { }
            // The audio page labels show the chosen file names, so the page is rebuilt after each
            // scan once the menu exists.
            if (_audioPg != null) RebuildAudioMenu();
            if (toast) Toast("Custom Audio", $"Found {_wavFiles.Count} .wav file(s)!");
        }

        /// <summary>
        /// Custom audio is used only when its toggle is on and the folder has files. Random mode
        /// picks any scanned file and ignores the saved choice; the fallback clip is returned
        /// whenever the chosen file is empty, missing or can't be decoded.
        /// </summary>
        private static AudioClip ResolveSound(bool useCustom, MelonPreferences_Entry<string> entry, AudioClip fallback)
        {
            if (useCustom && _wavFiles.Count > 0)
            {
                string file = _randCustAudio.Value ? _wavFiles[_rng.Next(_wavFiles.Count)] : entry.Value;
                if (!string.IsNullOrEmpty(file))
                {
                    AudioClip clip = LoadWav(Path.Combine(_audioDir, file));
                    if (clip != null) return clip;
                }
            }
            return fallback;
        }

        private static AudioClip LoadWav(string path)
        {
            // A missing file returns null even when a clip for that path is cached.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            AudioClip cached;
            // The cache check compares with Unity's null, so a clip destroyed elsewhere is decoded
            // again.
            if (_wavCache.TryGetValue(path, out cached) && cached != null) return cached;

            try
            {
                using (FileStream fs = File.OpenRead(path))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // The file must start with "RIFF", a 4-byte size that is skipped, and "WAVE";
                    // anything else returns null.
                    if (new string(br.ReadChars(4)) != "RIFF") return null;
                    br.ReadInt32();
                    if (new string(br.ReadChars(4)) != "WAVE") return null;
                    // These defaults apply only when the file has no "fmt " chunk before its data.
                    short audioFormat = 1, channels = 1, bits = 16;
                    int sampleRate = 44100;
                    byte[] raw = null;
                    // Walks the chunks while at least one full 8-byte chunk header remains; a
                    // later data chunk replaces an earlier one.
                    while (fs.Position + 8 <= fs.Length)
                    {
                        string chunkId = new string(br.ReadChars(4));
                        int chunkSize = br.ReadInt32();
                        // A negative size or one running past the end of the file stops the walk;
                        // whatever was read so far is used.
                        if (chunkSize < 0 || fs.Position + chunkSize > fs.Length) break;
                        if (chunkId == "fmt ")
                        {
                            audioFormat = br.ReadInt16();
                            channels = br.ReadInt16();
                            sampleRate = br.ReadInt32();
                            br.ReadInt32();
                            br.ReadInt16();
                            bits = br.ReadInt16();
                            // Format chunks longer than 16 bytes carry extension fields, which are
                            // skipped so the next header lines up.
                            if (chunkSize > 16) fs.Seek(chunkSize - 16, SeekOrigin.Current);
                        }
                        else if (chunkId == "data") raw = br.ReadBytes(chunkSize);
                        else fs.Seek(chunkSize + (chunkSize & 1), SeekOrigin.Current);
                    }
                    if (raw == null || raw.Length == 0 || channels <= 0 || sampleRate <= 0) return null;
                    // Frames per channel: for example, 88,200 data bytes at 16-bit stereo give
                    // 88200 / 2 / 2 = 22,050 frames.
                    int samples = raw.Length / Math.Max(1, bits / 8) / channels;
                    if (samples <= 0) return null;
                    float[] data = new float[samples * channels];

                    // Format 3 with 32 bits is IEEE float; samples are clamped to ±1. Every other
                    // branch treats the data as integer PCM.
                    if (audioFormat == 3 && bits == 32)
                    { for (int a = 0; a < data.Length; a++) data[a] = Mathf.Clamp(BitConverter.ToSingle(raw, a * 4), -1f, 1f); }
                    else if (bits == 16)
                    { for (int a = 0; a < data.Length; a++) data[a] = BitConverter.ToInt16(raw, a * 2) / 32768f; }
                    else if (bits == 24)
                    {
                        // 24-bit samples are three little-endian bytes; when the top bit
                        // (0x800000) is set, the high byte is filled with ones to sign-extend,
                        // then the value is divided by 2^23.
                        for (int a = 0; a < data.Length; a++)
                        {
                            int o = a * 3, v = raw[o] | (raw[o + 1] << 8) | (raw[o + 2] << 16);
                            if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000); data[a] = v / 8388608f;
                        }
                    }
                    else if (bits == 32)
                    { for (int a = 0; a < data.Length; a++) data[a] = BitConverter.ToInt32(raw, a * 4) / 2147483648f; }
                    else if (bits == 8)
                    { for (int a = 0; a < data.Length; a++) data[a] = (raw[a] - 128f) / 128f; }
                    else return null;

                    // Frames per channel sets the clip length, and the interleaved float array
                    // goes in whole; any bit depth other than 8, 16, 24 or 32 has already returned
                    // null.
                    AudioClip clip = AudioClip.Create("Custom_" + Path.GetFileNameWithoutExtension(path), samples, channels, sampleRate, false);
                    // DontUnloadUnusedAsset keeps the clip alive through Unity's unused-asset
                    // cleanup, so cached clips stay valid across scenes.
                    clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    clip.SetData(data, 0);
                    _wavCache[path] = clip;
                    return clip;
                }
            }
            catch { return null; }
        }

        // ============================================================
        //  FUSION RELAY HANDLERS
        // ============================================================
        public static void HandleRemoteFusionEvent(byte id, ShapeshiftEventData d)
        {
            // Type 0 is a disguise start, as sent by ShiftTo through Relay(0, ...). Flag bits
            // follow Relay: 1 blood, 2 sound, 4 twitch, 8 mist, 16 hide crown.
            if (d.EventType == 0)
            {
                // This client is the gaslight target when its small id matches the victim id in
                // the event.
                bool mine = d.InsaneVictimSmallId == PlayerIDManager.LocalSmallID;
                // The duration is floored at 1 s, and the first avatar check is delayed 0.35 s,
                // giving the sender's own avatar swap time to arrive.
                _remotes[id] = new RemoteState {
                    Id = id, Monster = d.MonsterBarcode ?? "", Illusion = mine && !string.IsNullOrEmpty(d.MonsterBarcode),
                    Twitch = (d.Flags & 4) != 0, HideCrown = (d.Flags & 16) != 0, TwitchSec = Mathf.Clamp(d.TwitchSeconds, 0.5f, 8f),
                    RevertAt = Time.unscaledTime + Math.Max(1f, d.Duration), NextCheck = Time.unscaledTime + 0.35f
                };
                // The crown is hidden at once here and then again every frame by UpdateRemotes
                // while the state lasts.
                if ((d.Flags & 16) != 0) SetCrown(id, false);
                // The sound plays at the sender's live torso when that player is found, else at
                // the position in the event; this client's own sound toggle also has to be on.
                if ((d.Flags & 2) != 0 && _sfxOn.Value) PlaySfx(GetShiftClip(), RemotePos(id, new Vector3(d.PosX, d.PosY, d.PosZ)), _sfxVol.Value * 0.9f, 0.9f);
            }
            else if (d.EventType == 1)
            {
                // The state is removed and the crown restored before the effects, so an end event
                // also ends any illusion swap checks.
                _remotes.Remove(id); SetCrown(id, true);
                Vector3 o = RemotePos(id, new Vector3(d.PosX, d.PosY, d.PosZ));
                // The sender's flags choose blood and mist, and this client's blood setting can
                // still veto them.
                if ((d.Flags & 1) != 0 && _bloodOn.Value) BoomBlood(o, (d.Flags & 8) != 0);
                if ((d.Flags & 2) != 0 && _sfxOn.Value) PlaySfx(GetGoreClip(), o, _sfxVol.Value, 0.92f);
            }
            else if (d.EventType == 2)
            {
                // Type 2 is a pre-burst drip, relayed by UpdatePreBurst roughly every 0.55 s.
                if (_bloodOn.Value && _dripsOn.Value) FloorDrip(RemotePos(id, new Vector3(d.PosX, d.PosY, d.PosZ)));
            }
        }

        /// <summary>
        /// Looks up a Nametag or NameTag property on NetworkPlayer by reflection, including
        /// non-public members. When that is missing or null it falls back to the rig references,
        /// then to the root of the player's rig transform. It returns null only when all of these
        /// are absent.
        /// </summary>
        private static Transform GetNametagRoot(NetworkPlayer np)
        {
            PropertyInfo tagProp = typeof(NetworkPlayer).GetProperty("Nametag", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) ?? typeof(NetworkPlayer).GetProperty("NameTag", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            object tagObj = tagProp != null ? tagProp.GetValue(np) : null;
            if (tagObj == null) tagObj = np.RigRefs;

            Transform root = (tagObj as Component)?.transform;
            if (root == null) root = (tagObj as GameObject)?.transform;
            if (root == null)
            {
                if (np.RigRefs == null || np.RigRefs.RigManager == null) return null;
                root = np.RigRefs.RigManager.transform.root;
            }
            return root;
        }

        /// <summary>
        /// Toggles every descendant of the nametag root whose name contains "Crown" or "HostIcon";
        /// a player who can't be found, or any exception, leaves things unchanged.
        /// </summary>
        private static void SetCrown(byte id, bool vis)
        {
            try
            {
                NetworkPlayer np;
                if (!NetworkPlayerManager.TryGetPlayer(id, out np) || np == null) return;
                Transform nt = GetNametagRoot(np);
                if (nt == null) return;
                Transform[] tr = nt.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < tr.Length; i++)
                {
                    if (tr[i] == null) continue;
                    string n = tr[i].name;
                    if (n.IndexOf("Crown", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("HostIcon", StringComparison.OrdinalIgnoreCase) >= 0)
                        tr[i].gameObject.SetActive(vis);
                }
            }
            catch { }
        }

        private static void UpdateRemotes()
        {
            if (_remotes.Count == 0) return;
            float now = Time.unscaledTime;
            List<byte> dead = null;
            foreach (var kv in _remotes)
            {
                var st = kv.Value;
                // A state is dropped 2.5 s after its expected revert even if no end event arrives,
                // with the crown restored after the loop.
                if (now > st.RevertAt + 2.5f) { if (dead == null) dead = new List<byte>(); dead.Add(kv.Key); continue; }
                // The crown is re-hidden every frame while the state lasts.
                if (st.HideCrown) SetCrown(st.Id, false);
                // Only the gaslight target swaps avatars, and at most once per 0.45 s.
                if (!st.Illusion || now < st.NextCheck) continue;
                st.NextCheck = now + 0.45f;
                
                NetworkPlayer np;
                if (!NetworkPlayerManager.TryGetPlayer(st.Id, out np)) continue;
                if (np?.RigRefs?.RigManager == null) continue;
                // The swap is skipped when the rig already wears the monster barcode, so this
                // doesn't reload the avatar every check.
                if (np.RigRefs.RigManager.AvatarCrate?.Barcode?.ID == st.Monster) continue;
                // This swaps that remote player's rig on this client to the monster barcode;
                // failures are ignored and retried at the next check.
                try { np.RigRefs.RigManager.SwapAvatarCrate(new Barcode(st.Monster), true, null); } catch { }
            }
            // Removals are collected and applied after the loop because a Dictionary can't be
            // changed while it is being enumerated.
            if (dead != null) foreach (var id in dead) { SetCrown(id, true); _remotes.Remove(id); }
        }

        /// <summary>
        /// Prefers the remote chest rigidbody, then the torso transform, then 1 m above the rig
        /// root; the position sent in the event is used only when the player can't be found.
        /// </summary>
        private static Vector3 RemotePos(byte id, Vector3 fb)
        {
            NetworkPlayer np;
            if (NetworkPlayerManager.TryGetPlayer(id, out np)) { if (np?.RigRefs?.RigManager != null) { var rm = np.RigRefs.RigManager; return rm.physicsRig?.torso != null ? (rm.physicsRig.torso.rbChest != null ? rm.physicsRig.torso.rbChest.position : rm.physicsRig.torso.transform.position) : rm.transform.position + Vector3.up; } }
            return fb;
        }

        private static void Relay(byte type, Vector3 pos, byte vic, float dur, string dBc, string mBc)
        {
            // Does nothing offline or when the module never registered.
            if (!_modSync || !NetworkInfo.HasServer) return;
            try
            {
                // Flags pack this player's effect settings, so receivers follow the sender's
                // choices; receivers still gate blood and sound by their own settings.
                byte fl = (byte)(
                    (_bloodOn.Value ? 1  : 0) |
                    (_sfxOn.Value   ? 2  : 0) |
                    (_twitch.Value  ? 4  : 0) |
                    (_mistOn.Value  ? 8  : 0) |
                    (_hideCrown.Value ? 16 : 0)
                );
                // ReliableToOtherClients means the sender never gets its own event back; the
                // twitch window uses the same 0.5–8 s clamp as the receiver.
                MessageRelay.RelayModule<ShapeshiftEventMessage, ShapeshiftEventData>(new ShapeshiftEventData
                {
                    EventType = type, InsaneVictimSmallId = vic, PosX = pos.x, PosY = pos.y, PosZ = pos.z,
                    Duration = dur, TwitchSeconds = Mathf.Clamp(_twitchSec.Value, 0.5f, 8f), Flags = fl,
                    DisguiseBarcode = dBc ?? "", MonsterBarcode = mBc ?? ""
                }, CommonMessageRoutes.ReliableToOtherClients);
            }
            catch { }
        }

        /// <summary>
        /// Returns the plain name wrapped in a color tag taken from the player's nametag text, or
        /// the name unchanged when it already has a color tag or no suitable color is found.
        /// </summary>
        private static string GetColoredTagName(NetworkPlayer p)
        {
            string name = TagName(p);
            if (string.IsNullOrEmpty(name) || name.IndexOf("<color", StringComparison.OrdinalIgnoreCase) >= 0) return name;
            try
            {
                Transform nt = GetNametagRoot(p);
                if (nt != null)
                {
                    // Text components are found by type name so the code needs no direct reference
                    // to the text library.
                    Component[] comps = nt.GetComponentsInChildren<Component>(true);
                    for (int i = 0; i < comps.Length; i++)
                    {
                        if (comps[i] == null) continue;
                        string ty = comps[i].GetType().Name;
                        if (ty.IndexOf("TMP_Text", StringComparison.OrdinalIgnoreCase) >= 0 || ty.IndexOf("TextMeshPro", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            PropertyInfo colP = comps[i].GetType().GetProperty("color", BindingFlags.Public | BindingFlags.Instance);
                            if (colP != null && colP.PropertyType == typeof(Color))
                            {
                                Color rawColor = (Color)colP.GetValue(comps[i]);
                                // The first text color that is more than 20% opaque and not near
                                // white (not every channel above 0.94) wins; for example, (1, 0.5,
                                // 0) becomes "<color=#FF8000>Name</color>".
                                if (rawColor.a > 0.2f && !(rawColor.r > 0.94f && rawColor.g > 0.94f && rawColor.b > 0.94f))
                                    return $"<color=#{ColorUtility.ToHtmlStringRGB(rawColor)}>{name}</color>";
                            }
                        }
                    }
                }
            }
            catch { }
            return name;
        }

        /// <summary>
        /// Barcodes of the local player's own equipped items, saved by the first StealCosmetics of
        /// a disguise and cleared by RevertCosmetics; later steals leave it as is while it is
        /// non-empty.
        /// </summary>
        private static readonly List<string> _savedCosm = new List<string>();

        /// <summary>
        /// Copies the target's equipped point items onto the local player through reflection on
        /// LabFusion's item manager. The target's set is gathered from three heuristic sources, and
        /// local equips change only when at least one item was found.
        /// </summary>
        private static void StealCosmetics(NetworkPlayer target)
        {
            if (!_stealCosm.Value || target?.PlayerID == null) return;
            try
            {
                Type pimType = typeof(LocalPlayer).Assembly.GetType("LabFusion.SDK.Points.PointItemManager");
                if (pimType == null) return;
                var items = GetPointItems(pimType);
                // The player's own loadout is saved only once, so stealing again mid-disguise
                // can't overwrite it with stolen items.
                if (_savedCosm.Count == 0)
                    foreach (var item in items)
                        if (PropBool(item, "IsEquipped")) { string b = PropStr(item, "Barcode"); if (!string.IsNullOrEmpty(b)) _savedCosm.Add(b); }

                var targetActive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Reads the target's metadata dictionary through a LocalDictionary property found
                // by reflection; when any step is missing, this source yields nothing.
                IDictionary md = target.PlayerID.Metadata?.Metadata?.GetType().GetProperty("LocalDictionary")?.GetValue(target.PlayerID.Metadata.Metadata) as IDictionary;
                if (md != null)
                {
                    foreach (DictionaryEntry e in md)
                    {
                        string key = e.Key?.ToString() ?? ""; string val = e.Value?.ToString() ?? "";
                        // An item counts as active when a metadata key contains its barcode and
                        // the value is "True", or when the value itself contains the barcode.
                        foreach (var item in items) { string barcode = PropStr(item, "Barcode"); if (!string.IsNullOrEmpty(barcode) && ((key.IndexOf(barcode, StringComparison.OrdinalIgnoreCase) >= 0 && val.Equals("True", StringComparison.OrdinalIgnoreCase)) || val.IndexOf(barcode, StringComparison.OrdinalIgnoreCase) >= 0)) targetActive.Add(barcode); }
                        // Values under keys mentioning Item, Point or Equip are split on commas,
                        // semicolons, pipes, newlines and spaces, and every token is added as a
                        // possible barcode.
                        if (key.IndexOf("Item", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("Point", StringComparison.OrdinalIgnoreCase) >= 0 || key.IndexOf("Equip", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string[] toks = val.Split(new[] { ',', ';', '|', '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < toks.Length; i++) targetActive.Add(toks[i].Trim());
                        }
                    }
                }
                // An IsEquipped(PlayerID) method, if the item type has one, gives a direct answer;
                // each item's failure is caught on its own.
                foreach (var item in items) { try { MethodInfo m = item.GetType().GetMethod("IsEquipped", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(PlayerID) }, null); if (m != null && (bool)m.Invoke(item, new object[] { target.PlayerID })) { string bc = PropStr(item, "Barcode"); if (!string.IsNullOrEmpty(bc)) targetActive.Add(bc); } } catch { } }
                // Every local item with a barcode is set to match the collected set, so local
                // items the target lacks are unequipped.
                if (targetActive.Count > 0)
                {
                    foreach (var item in items) { string bc = PropStr(item, "Barcode"); if (!string.IsNullOrEmpty(bc)) { SetPointItem(pimType, item, targetActive.Contains(bc)); } }
                    SyncPointShop(pimType);
                }
            }
            catch { }
        }

        private static void RevertCosmetics()
        {
            try
            {
                Type pimType = typeof(LocalPlayer).Assembly.GetType("LabFusion.SDK.Points.PointItemManager");
                if (pimType == null) return;
                var items = GetPointItems(pimType);
                // Strip mode unequips everything no matter what was saved; otherwise the saved
                // loadout is restored when one exists, and with nothing saved only the sync runs.
                if (_stripCosm.Value) { foreach (var item in items) if (PropBool(item, "IsEquipped")) SetPointItem(pimType, item, false); }
                else if (_savedCosm.Count > 0)
                {
                    var keep = new HashSet<string>(_savedCosm, StringComparer.OrdinalIgnoreCase);
                    foreach (var item in items) { string bc = PropStr(item, "Barcode"); if (!string.IsNullOrEmpty(bc)) SetPointItem(pimType, item, keep.Contains(bc)); }
                }
                // The finally block empties the saved list even on error, so the next disguise
                // records a fresh loadout.
                SyncPointShop(pimType);
            }
            catch { }
            finally { _savedCosm.Clear(); }
        }

        private static List<object> GetPointItems(Type pim)
        {
            var list = new List<object>();
            // Tries static LoadedItems, PointItems and Items properties in that order, then a
            // static GetPointItems method; null entries are skipped, and an empty list comes back
            // when none exist.
            PropertyInfo prop = pim.GetProperty("LoadedItems", BindingFlags.Public | BindingFlags.Static) ?? pim.GetProperty("PointItems", BindingFlags.Public | BindingFlags.Static) ?? pim.GetProperty("Items", BindingFlags.Public | BindingFlags.Static);
            object src = prop?.GetValue(null) ?? pim.GetMethod("GetPointItems", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null);
            if (src is IEnumerable e) foreach (var x in e) if (x != null) list.Add(x);
            return list;
        }

        /// <summary>
        /// Prefers a static SetEquipped taking a barcode string or the item with a bool. Without
        /// one, it calls any instance SetEquipped(bool) and then Equip or Unequip, so both instance
        /// methods run when both exist.
        /// </summary>
        private static void SetPointItem(Type pim, object item, bool eq)
        {
            try
            {
                MethodInfo m = pim.GetMethod("SetEquipped", BindingFlags.Public | BindingFlags.Static);
                if (m != null)
                {
                    ParameterInfo[] pp = m.GetParameters();
                    if (pp.Length == 2 && pp[0].ParameterType == typeof(string)) { m.Invoke(null, new object[] { PropStr(item, "Barcode"), eq }); return; }
                    if (pp.Length == 2 && pp[0].ParameterType.IsInstanceOfType(item)) { m.Invoke(null, new object[] { item, eq }); return; }
                }
                item.GetType().GetMethod("SetEquipped", BindingFlags.Public | BindingFlags.Instance)?.Invoke(item, new object[] { eq });
                item.GetType().GetMethod(eq ? "Equip" : "Unequip", BindingFlags.Public | BindingFlags.Instance)?.Invoke(item, null);
            }
            catch { }
        }

        /// <summary>
        /// Calls SaveEquipped and Internal_SyncEquipped when present, which persists the change and
        /// shares it with the lobby; a missing method is skipped.
        /// </summary>
        private static void SyncPointShop(Type pim)
        {
            try { pim.GetMethod("SaveEquipped", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, null); pim.GetMethod("Internal_SyncEquipped", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, null); } catch { }
        }
        /// <summary>
        /// False when the property is missing or isn't a bool.
        /// </summary>
        private static bool PropBool(object o, string n) { PropertyInfo p = o?.GetType().GetProperty(n); return p != null && p.PropertyType == typeof(bool) && (bool)p.GetValue(o); }
        private static string PropStr(object o, string n)  { return o?.GetType().GetProperty(n)?.GetValue(o)?.ToString(); }

        // ============================================================
        //  EXPLOSION & DESPAWN PROPS
        // ============================================================
        private static void SpawnExplosionProps(Vector3 pos)
        {
            if (!NetworkInfo.HasServer) return;
            var skull = (SkullDropMode)_skullMode.Value;
            // The skull drop uses the spawn effect only while the sound mode is
            // Skull_Clatter_And_Warp.
            bool clatter = (UnmodSoundMode)_unmodSoundMode.Value == UnmodSoundMode.Skull_Clatter_And_Warp;

            // These spawns go through Fusion's network spawner, which is why the method returns
            // early without a server.
            switch (skull)
            {
                case SkullDropMode.Off:
                    break;
                case SkullDropMode.Custom_Prop_Barcode:
                    // The custom barcode is trimmed; an empty one spawns no skull.
                    string c = _customSkullBc.Value?.Trim();
                    if (!string.IsNullOrEmpty(c)) SpawnTimed(c, pos + Vector3.up * 0.25f, clatter, Mathf.Clamp(_skullSec.Value, 2f, 25f), true, false);
                    break;
                default:
                    // The default case covers Skeleton_Skull and any unknown saved int; it looks
                    // for a crate titled with "Skull" but not "Key" or "NPC", caches it in
                    // _skullBc, and tosses it upward for 2–25 s.
                    string auto = FindFirstMatchingCrate(new[] { "Skull" }, new[] { "Key", "NPC" }, ref _skullBc);
                    if (!string.IsNullOrEmpty(auto)) SpawnTimed(auto, pos + Vector3.up * 0.25f, clatter, Mathf.Clamp(_skullSec.Value, 2f, 25f), true, false);
                    break;
            }

            switch ((UnmodSoundMode)_unmodSoundMode.Value)
            {
                // The clatter mode drops a second skull from 0.7 m with a slam velocity and
                // removes it after 3.5 s.
                case UnmodSoundMode.Skull_Clatter_And_Warp:
                    string s = FindFirstMatchingCrate(new[] { "Skull" }, new[] { "Key", "NPC" }, ref _skullBc);
                    if (!string.IsNullOrEmpty(s)) SpawnTimed(s, pos + Vector3.up * 0.7f, true, 3.5f, false, true);
                    break;
                case UnmodSoundMode.Loud_Prop_Smash:
                    // Smash mode takes the first crate whose title matches a breakable-sounding
                    // word and none of the bans, cached separately in _smashBc.
                    string g = FindFirstMatchingCrate(new[] { "Bottle", "Glass", "Beer", "Wine", "Vase", "Pot", "Ceramic", "Skull" }, new[] { "NPC", "Gun", "Key", "Door" }, ref _smashBc);
                    if (!string.IsNullOrEmpty(g)) SpawnTimed(g, pos + Vector3.up * 0.8f, true, 4f, false, true);
                    break;
                case UnmodSoundMode.Custom_Sound_Crate:
                    if (!string.IsNullOrEmpty(_customSoundBc.Value?.Trim())) SpawnTimed(_customSoundBc.Value.Trim(), pos + Vector3.up * 0.5f, true, 4.5f, false, true);
                    break;
            }

            if (_unmodBlood.Value)
            {
                // A typed blood barcode wins over the title search, which is cached in _bloodBc.
                string bBc = !string.IsNullOrEmpty(_customBloodBc.Value?.Trim()) ? _customBloodBc.Value.Trim() : FindFirstMatchingCrate(new[] { "Blood", "Gore", "Splatter", "Flesh", "Meat", "Gib" }, new[] { "Sword", "Gun", "Knife", "NPC", "Avatar" }, ref _bloodBc);
                // Spawns 1–10 copies scattered within ±0.55 m horizontally and 0.15–0.55 m up,
                // each tossed and removed after 4.2 s.
                if (!string.IsNullOrEmpty(bBc)) for (int i = 0; i < Mathf.Clamp(_unmodBloodAmt.Value, 1, 10); i++) SpawnTimed(bBc, pos + new Vector3(UnityEngine.Random.Range(-0.55f, 0.55f), UnityEngine.Random.Range(0.15f, 0.55f), UnityEngine.Random.Range(-0.55f, 0.55f)), false, 4.2f, true, false);
            }
        }

        /// <summary>
        /// fx turns on the spawn effect, sec is the lifetime, toss throws the prop up and outward,
        /// and slam drives it down at 16 m/s; slam wins when both are set.
        /// </summary>
        private static void SpawnTimed(string bc, Vector3 pos, bool fx, float sec, bool toss, bool slam)
        {
            try
            {
                SpawnableCrate crate = null;
                // An unknown barcode returns without spawning.
                if (!AssetWarehouse.Instance.TryGetCrate(new Barcode(bc), ref crate) || crate == null) return;
                NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
                {
                    Spawnable = new Spawnable { crateRef = new SpawnableCrateReference(bc) },
                    Position = pos, Rotation = Quaternion.Euler(UnityEngine.Random.Range(-25f, 25f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(-25f, 25f)),
                    SpawnEffect = fx, SpawnCallback = new Action<NetworkAssetSpawner.SpawnCallbackInfo>(info => {
                        // Only a successful spawn is tracked, and its lifetime counts from when
                        // the callback runs, not from the request.
                        if (info.Spawned == null) return;
                        var rb = info.Spawned.GetComponentInChildren<Rigidbody>();
                        // Random spin is added whenever a rigidbody exists, even with neither toss
                        // nor slam.
                        if (rb != null) { if (slam) rb.velocity = new Vector3(UnityEngine.Random.Range(-1.5f, 1.5f), -16f, UnityEngine.Random.Range(-1.5f, 1.5f)); else if (toss) rb.velocity = new Vector3(UnityEngine.Random.Range(-3.2f, 3.2f), UnityEngine.Random.Range(1.5f, 4.2f), UnityEngine.Random.Range(-3.2f, 3.2f)); rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 10f; }
                        _despawns.Add(new TimedProp { Go = info.Spawned, End = Time.unscaledTime + sec });
                    })
                });
            }
            catch { }
        }

        private static void UpdateDespawns()
        {
            float now = Time.unscaledTime;
            // Iterates backwards so RemoveAt doesn't skip entries; objects already destroyed by
            // other means are just dropped.
            for (int i = _despawns.Count - 1; i >= 0; i--)
            {
                var tp = _despawns[i];
                if (tp.Go == null) { _despawns.RemoveAt(i); continue; }
                if (now >= tp.End) { DespawnNet(tp.Go); _despawns.RemoveAt(i); }
            }
        }

        private static void DespawnNet(GameObject go)
        {
            try
            {
                // Builds a DespawnRequestInfo by reflection from the object's NetworkEntity ID,
                // with the despawn effect off, so the prop is removed for the whole lobby.
                var nas = typeof(NetworkAssetSpawner); var despawn = nas.GetMethod("Despawn", BindingFlags.Public | BindingFlags.Static);
                var reqT = nas.GetNestedType("DespawnRequestInfo", BindingFlags.Public);
                var ne = go.GetComponentInChildren<NetworkEntity>() ?? go.GetComponent<NetworkEntity>();
                var id = ne?.GetType().GetProperty("ID")?.GetValue(ne);
                // When the method, the request type or the ID is missing, control falls through to
                // the local removal below.
                if (despawn != null && reqT != null && id != null)
                {
                    object req = Activator.CreateInstance(reqT); reqT.GetField("EntityID")?.SetValue(req, id); reqT.GetField("DespawnEffect")?.SetValue(req, false);
                    despawn.Invoke(null, new[] { req }); return;
                }
            }
            catch { }
            // The local fallback returns a pooled object to its pool and destroys anything else.
            try { var pool = go.GetComponent<Poolee>() ?? go.GetComponentInChildren<Poolee>(); if (pool != null) pool.Despawn(); else UnityEngine.Object.Destroy(go); } catch { }
        }

        private static string FindFirstMatchingCrate(string[] keys, string[] bans, ref string cache)
        {
            // Once a barcode is found it is returned without searching again.
            if (!string.IsNullOrEmpty(cache)) return cache;
            var list = FindAllMatchingCrates(keys, bans);
            // Takes the first match in warehouse order; with no match the cache stays empty, so
            // the next call searches again.
            if (list.Count > 0) { cache = list[0].Barcode?.ID; return cache; }
            return null;
        }

        private static List<SpawnableCrate> FindAllMatchingCrates(string[] keys, string[] bans)
        {
            var list = new List<SpawnableCrate>();
            try
            {
                var crates = AssetWarehouse.Instance.GetCrates<SpawnableCrate>(null);
                if (crates == null) return list;
                for (int i = 0; i < crates.Count; i++)
                {
                    var crate = crates[i];
                    if (crate == null || string.IsNullOrEmpty(crate.Title)) continue;
                    bool ok = false;
                    // A crate qualifies when its title contains any key and no ban,
                    // case-insensitively; for example, a "Skull Key" title matches "Skull" but is
                    // rejected by the "Key" ban.
                    for (int k = 0; k < keys.Length; k++) if (crate.Title.IndexOf(keys[k], StringComparison.OrdinalIgnoreCase) >= 0) { ok = true; break; }
                    if (!ok) continue;
                    bool banned = false;
                    for (int b = 0; b < bans.Length; b++) if (crate.Title.IndexOf(bans[b], StringComparison.OrdinalIgnoreCase) >= 0) { banned = true; break; }
                    if (banned) continue;
                    list.Add(crate);
                }
            }
            catch { }
            return list;
        }

        private static void OpenCratePicker(Page pg, string[] keys, string[] bans, MelonPreferences_Entry<string> entry, Action extra, string title)
        {
            pg.RemoveAll();
            // The first entry clears the saved barcode, so the automatic search is used again.
            pg.CreateFunction("[Auto-Detect Best Match]", Color.gray, () => { entry.Value = ""; _prefs.SaveToFile(false); Toast(title, "Using auto-detect."); });
            var found = FindAllMatchingCrates(keys, bans);
            // At most 24 crates are listed. Each button keeps its own copies of title and barcode;
            // the optional extra action runs after the value is saved, which the sound picker uses
            // to switch the sound mode to Custom_Sound_Crate.
            if (found.Count == 0) pg.CreateFunction("No matching crates found in game!", new Color(1f, 0.35f, 0.35f), () => Toast(title, "Install a gore/prop mod or paste a barcode!"));
            else for (int i = 0; i < Math.Min(found.Count, 24); i++) { string tt = found[i].Title; string b = found[i].Barcode?.ID ?? ""; pg.CreateFunction(tt, new Color(0.85f, 1f, 0.85f), () => { entry.Value = b; _prefs.SaveToFile(false); extra?.Invoke(); Toast(title, "Set: " + tt); }); }
            Menu.OpenPage(pg);
        }

        private static Material FindInGameBloodMaterial()
        {
            // The search scans every loaded particle system, so the result is cached until scene
            // unload clears it.
            if (_cachedGameBloodMat != null) return _cachedGameBloodMat;
            try
            {
                ParticleSystem[] allPs = Resources.FindObjectsOfTypeAll<ParticleSystem>();
                for (int i = 0; i < allPs.Length; i++)
                {
                    // Takes the first particle system named with "Blood" and not "Shapeshift",
                    // which excludes the mod's own sprays; null means BoomBlood skips the second
                    // spray.
                    if (allPs[i] != null && allPs[i].gameObject.name.IndexOf("Blood", StringComparison.OrdinalIgnoreCase) >= 0 && allPs[i].gameObject.name.IndexOf("Shapeshift", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        ParticleSystemRenderer pr = allPs[i].GetComponent<ParticleSystemRenderer>();
                        if (pr != null && pr.sharedMaterial != null) { _cachedGameBloodMat = pr.sharedMaterial; return _cachedGameBloodMat; }
                    }
                }
            }
            catch { }
            return null;
        }

        // ============================================================
        //  TORSO TWITCH ENGINE
        // ============================================================
        private static void ComputeNextSnap(TwitchPose p, float now, float urg)
        {
            // Intensity is the clamped setting scaled by urgency from 0.45 to 1.25; for example,
            // intensity 1 at urgency 0.5 gives 0.85.
            float inten = Mathf.Clamp(_twitchInt.Value, 0.25f, 2.5f) * Mathf.Lerp(0.45f, 1.25f, urg);
            // Intensity is worked out even when no snap is due; between snaps the previous offsets
            // are kept and applied again every frame.
            if (now < p.NextSnap) return;
            // The wait until the next snap is drawn from 0.03 s up to 0.11 s at urgency 0, with
            // the upper limit closing in to 0.045 s at urgency 1.
            p.NextSnap = now + UnityEngine.Random.Range(0.03f, Mathf.Lerp(0.11f, 0.045f, urg));
            
            // In 65% of snaps the head yaw jumps 110–180 degrees to either side, otherwise ±70.
            float headYaw = UnityEngine.Random.value > 0.35f ? (UnityEngine.Random.value > 0.5f ? 1f : -1f) * UnityEngine.Random.Range(110f, 180f) : UnityEngine.Random.Range(-70f, 70f);
            // Head offsets use intensity clamped to 0.4–1.3, while neck, chest and arms scale by
            // the unclamped value.
            p.Head = new Vector3(UnityEngine.Random.Range(-55f, 60f), headYaw, UnityEngine.Random.Range(-75f, 75f)) * Mathf.Clamp(inten, 0.4f, 1.3f);
            p.Neck  = new Vector3(UnityEngine.Random.Range(-30f, 30f), UnityEngine.Random.Range(-45f, 45f), UnityEngine.Random.Range(-35f, 35f)) * inten;
            p.Chest = new Vector3(UnityEngine.Random.Range(-18f, 22f), UnityEngine.Random.Range(-25f, 25f), UnityEngine.Random.Range(-22f, 22f)) * inten;
            p.ArmL  = new Vector3(UnityEngine.Random.Range(-35f, 35f), UnityEngine.Random.Range(-30f, 30f), UnityEngine.Random.Range(-40f, 40f)) * inten;
            p.ArmR  = new Vector3(UnityEngine.Random.Range(-35f, 35f), UnityEngine.Random.Range(-30f, 30f), UnityEngine.Random.Range(-40f, 40f)) * inten;
        }

        private static void TwistRig(RigManager rm, TwitchPose p, float now, float urg)
        {
            // The snap is computed before the animator search, so pose timing advances even on
            // frames where no animator is found.
            ComputeNextSnap(p, now, urg);
            try
            {
                Animator anim = null;
                // Only active animators are considered, and the first humanoid one is used.
                Animator[] anims = rm.GetComponentsInChildren<Animator>(false);
                for(int i=0; i<anims.Length; i++) if(anims[i] != null && anims[i].isHuman) { anim = anims[i]; break; }
                if (anim == null) return;
                
                Rot(anim, HumanBodyBones.Head, p.Head);
                Rot(anim, HumanBodyBones.Neck, p.Neck);
                Rot(anim, HumanBodyBones.UpperChest, p.Chest);
                // The spine gets half the chest offset, which spreads the twist over the torso.
                Rot(anim, HumanBodyBones.Spine, p.Chest * 0.5f);
                Rot(anim, HumanBodyBones.LeftUpperArm,  p.ArmL);
                Rot(anim, HumanBodyBones.RightUpperArm, p.ArmR);
            }
            catch { }
        }

        private static void Rot(Animator a, HumanBodyBones b, Vector3 e)
        {
            Transform t = a.GetBoneTransform(b);
            // Multiplies onto the bone's current local rotation, so the offset lands on whatever
            // pose the bone holds this frame.
            if (t != null) t.localRotation = t.localRotation * Quaternion.Euler(e);
        }

        // ============================================================
        //  VR MODIFIERS
        // ============================================================
        private static void PollVr()
        {
            if (BoneLib.Player.RigManager == null) return;
            BaseController r = BoneLib.Player.RightController, lc = BoneLib.Player.LeftController;
            // The hold time is clamped to 0.4–3 s, although the menu slider stops at 2.5 s.
            float now = Time.unscaledTime, hold = Mathf.Clamp(_vrHold.Value, 0.4f, 3f);

            // Each button is stepped once per frame; the last argument tells StepBtn whether any
            // action is bound to that button's triple tap.
            StepBtn(_btns[0], r  != null && r.GetAButtonDown(),   r  != null && r.GetAButton(),   now, hold, HasTrp(0));
            StepBtn(_btns[1], r  != null && r.GetBButtonDown(),   r  != null && r.GetBButton(),   now, hold, HasTrp(1));
            StepBtn(_btns[2], r  != null && r.GetThumbStickDown(),r  != null && r.GetThumbStick(),now, hold, HasTrp(2));
            StepBtn(_btns[3], lc != null && lc.GetAButtonDown(),  lc != null && lc.GetAButton(),  now, hold, HasTrp(3));
            StepBtn(_btns[4], lc != null && lc.GetBButtonDown(),  lc != null && lc.GetBButton(),  now, hold, HasTrp(4));
            StepBtn(_btns[5], lc != null && lc.GetThumbStickDown(),lc != null && lc.GetThumbStick(),now, hold, HasTrp(5));

            // Actions are checked after all six buttons update; one gesture bound to several
            // actions fires all of them in the same frame.
            if (Hit((VrBinding)_vrShift.Value)) ShiftRandom();
            if (Hit((VrBinding)_vrTp.Value))    TpBehindRandom();
            if (Hit((VrBinding)_vrCorpse.Value)) ToggleCorpse();
            if (Hit((VrBinding)_vrBurst.Value) && _disguised) Revert();
        }

        private static void StepBtn(BtnState s, bool dn, bool h, float now, float holdSec, bool trp)
        {
            // The result flags last one frame only.
            s.Dbl = s.Trp = s.Hold = false;
            if (dn)
            {
                // Trace: presses at 0, 0.3 and 0.6 s count 1, 2 and 3. Press 2 sets Dbl; with no
                // triple-tap binding on the button the count resets, so press 3 starts again at 1.
                // With a triple-tap binding, press 3 sets Trp.
                s.Taps = (now - s.LastTap <= 0.42f) ? s.Taps + 1 : 1;
                s.LastTap = s.HoldStart = now; s.HoldFired = false;
                // A double tap still reports on the second press even when a triple-tap binding
                // keeps counting.
                if (s.Taps == 2) { s.Dbl = true; if (!trp) s.Taps = 0; } else if (s.Taps >= 3) { s.Trp = true; s.Taps = 0; }
            }
            // A hold fires once when the button has been held for holdSec since its last press and
            // clears the tap count; releasing the button re-arms it.
            if (h) { if (!s.HoldFired && now - s.HoldStart >= holdSec) { s.HoldFired = s.Hold = true; s.Taps = 0; } } else s.HoldFired = false;
        }

        private static bool HasTrp(int idx)
        {
            // Collects the four saved bindings and maps the button index to its triple-tap member,
            // in the same order as _btns.
            int[] v = new[] { _vrShift.Value, _vrTp.Value, _vrCorpse.Value, _vrBurst.Value };
            VrBinding b = idx == 0 ? VrBinding.Right_A_TripleTap : idx == 1 ? VrBinding.Right_B_TripleTap : idx == 2 ? VrBinding.Right_Stick_TripleTap :
                          idx == 3 ? VrBinding.Left_X_TripleTap   : idx == 4 ? VrBinding.Left_Y_TripleTap     : VrBinding.Left_Stick_TripleTap;
            for (int i = 0; i < v.Length; i++) if (v[i] == (int)b) return true;
            return false;
        }

        private static bool Hit(VrBinding b)
        {
            switch (b)
            {
                case VrBinding.Right_A_TripleTap:    return _btns[0].Trp;
                case VrBinding.Right_A_DoubleTap:    return _btns[0].Dbl;
                case VrBinding.Right_A_Hold:         return _btns[0].Hold;
                case VrBinding.Right_B_TripleTap:    return _btns[1].Trp;
                case VrBinding.Right_B_Hold:         return _btns[1].Hold;
                case VrBinding.Right_Stick_TripleTap:return _btns[2].Trp;
                case VrBinding.Right_Stick_Hold:     return _btns[2].Hold;
                case VrBinding.Left_X_TripleTap:     return _btns[3].Trp;
                case VrBinding.Left_X_DoubleTap:     return _btns[3].Dbl;
                case VrBinding.Left_X_Hold:          return _btns[3].Hold;
                case VrBinding.Left_Y_TripleTap:     return _btns[4].Trp;
                case VrBinding.Left_Y_Hold:          return _btns[4].Hold;
                case VrBinding.Left_Stick_TripleTap: return _btns[5].Trp;
                case VrBinding.Left_Stick_Hold:      return _btns[5].Hold;
                default: return false;
            }
        }

        private static void UpdatePreBurst(float rem)
        {
            float now = Time.unscaledTime;
            // Heartbeats speed up and get louder toward the burst. d runs from 0 at 6.2 s to 1 at
            // zero; at rem 3.1, d is 0.5, volume is 72.5% of the setting, and the next beat comes
            // after 0.705 s.
            if (_sfxOn.Value && _hbOn.Value && now >= _nextHb)
            { float d = 1f - Mathf.Clamp01(rem / 6.2f); PlaySfx(ResolveSound(_useCustHb.Value, _custHbFile, GetHbClip()), LocalTorso(), _sfxVol.Value * Mathf.Lerp(0.45f, 1f, d), 0f); _nextHb = now + Mathf.Lerp(1.05f, 0.36f, d); }
            // Drips land locally every 0.55 s and are relayed as type 2 events with no victim id.
            if (_bloodOn.Value && _dripsOn.Value && now >= _nextDrip)
            { Vector3 o = LocalTorso(); FloorDrip(o); Relay(2, o, 255, 0f, "", ""); _nextDrip = now + 0.55f; }
        }

        // ============================================================
        //  SETUP MENU
        // ============================================================
        private static void BuildMenu()
        {
            // Only the pages and the fixed main-page buttons are created here; RebuildSubMenus
            // fills the sub-pages so presets can refresh them later.
            _mainPg = Page.Root.CreatePage("Monster Shapeshift", new Color(0.95f, 0.12f, 0.22f), 0, true);
            _mainPg.CreateFunction("Shapeshift: Random Player",         new Color(1f, 0.28f, 0.35f), ShiftRandom);
            // The player picker page is created empty and filled by OpenPicker each time it is
            // opened.
            _pickPg  = _mainPg.CreatePage("Pick Lobby Player", new Color(0.25f, 0.92f, 1f), 0, true);
            _mainPg.CreateFunction("Open / Refresh Player List", new Color(0.25f, 0.92f, 1f), OpenPicker);
            _mainPg.CreateFunction("Teleport Behind Random Player",     new Color(0.72f, 0.35f, 1f), TpBehindRandom);
            _mainPg.CreateFunction("Fake Corpse (Play Dead Toggle)",    new Color(0.84f, 0.88f, 0.94f), ToggleCorpse);
            // Also cancels a pending auto-loop, whether or not a disguise is active.
            _mainPg.CreateFunction("Revert to Monster Now", new Color(0.9f, 0.08f, 0.12f), () => { _loopWait = false; if (_disguised) Revert(); else Toast("Shapeshift", "Not disguised."); });
            _mainPg.CreateFunction("Check Current Status", new Color(1f, 0.85f, 0.35f), () => Toast("Status", _disguised ? $"Copied: {_disguiseName} ({Mathf.Max(0f, _revertAt - Time.unscaledTime):0.0}s)" : "Sync: " + (_modSync ? "ON" : "OFF") + " | Bot: " + (_testBotGo != null ? "Spawned" : "None")));
            // A local test of the full burst; the prop spawns inside SpawnExplosionProps still
            // need a server.
            _mainPg.CreateFunction("Test Blood + Gore Sound (Local)", new Color(1f, 0.15f, 0.35f), () => {
                if (BoneLib.Player.RigManager == null) return;
                Vector3 o = LocalTorso(); BoomBlood(o, _mistOn.Value);
                if (_sfxOn.Value) PlaySfx(ResolveSound(_useCustExplode.Value, _custExplodeFile, GetGoreClip()), o, _sfxVol.Value, 0.25f);
                SpawnExplosionProps(o);
            });
            _botPg = _mainPg.CreatePage("Test Bot (Local Solo)", new Color(0.25f, 1f, 0.55f), 0, true);

            _audioPg = _mainPg.CreatePage("Custom Audio (.wav)", new Color(0.2f, 0.95f, 0.72f), 0, true);
            _pickExpPg   = _audioPg.CreatePage("Pick Explosion .wav", new Color(1f, 0.3f, 0.35f), 0, true);
            _pickShiftPg = _audioPg.CreatePage("Pick Shapeshift .wav", new Color(0.25f, 0.92f, 1f), 0, true);
            _pickHbPg    = _audioPg.CreatePage("Pick Heartbeat .wav", new Color(1f, 0.4f, 0.85f), 0, true);

            _horrorPg = _mainPg.CreatePage("Gaslight, Skull & Unmodded FX", new Color(1f, 0.35f, 0.78f), 0, true);
            _crateBloodPg = _horrorPg.CreatePage("In-Game Blood Crates", Color.red, 0, true);
            _crateSoundPg = _horrorPg.CreatePage("In-Game Sound Crates", new Color(1f, 0.6f, 0.2f), 0, true);

            _vrPg    = _mainPg.CreatePage("VR Controller Controls", new Color(0.32f, 0.82f, 1f), 0, true);
            _skinPg  = _mainPg.CreatePage("Monster Skin Setup", new Color(0.4f, 0.98f, 0.35f), 0, true);
            _cfgPg   = _mainPg.CreatePage("Config Settings", new Color(1f, 0.78f, 0.22f), 0, true);

            RebuildSubMenus();
        }

        private static void RebuildAudioMenu()
        {
            // The page is cleared and rebuilt so the button labels show the currently chosen file
            // names.
            _audioPg.RemoveAll();
            _audioPg.CreateFunction("Refresh / Scan Audio Folder", new Color(0.3f, 1f, 0.55f), () => { ScanAudioFolder(true); });
            _audioPg.CreateFunction("Open Audio Folder (PC)", new Color(0.25f, 0.92f, 1f), () => {
                // Opens the folder with the Windows file explorer; on any failure nothing happens.
                try { Directory.CreateDirectory(_audioDir); System.Diagnostics.Process.Start("explorer.exe", _audioDir); } catch { }
            });

            _audioPg.CreateBool("Use Custom Explosion .wav", new Color(1f, 0.3f, 0.35f), _useCustExplode.Value, v => { _useCustExplode.Value = v; _prefs.SaveToFile(false); });
            _audioPg.CreateFunction("Pick Explosion (" + (string.IsNullOrEmpty(_custExplodeFile.Value) ? "None" : _custExplodeFile.Value) + ")", new Color(1f, 0.45f, 0.45f), () => OpenWavPicker(_pickExpPg, _custExplodeFile, _useCustExplode, "Explosion"));

            _audioPg.CreateBool("Use Custom Shapeshift .wav", new Color(0.25f, 0.92f, 1f), _useCustShift.Value, v => { _useCustShift.Value = v; _prefs.SaveToFile(false); });
            _audioPg.CreateFunction("Pick Shapeshift (" + (string.IsNullOrEmpty(_custShiftFile.Value) ? "None" : _custShiftFile.Value) + ")", new Color(0.55f, 0.95f, 1f), () => OpenWavPicker(_pickShiftPg, _custShiftFile, _useCustShift, "Shapeshift"));

            _audioPg.CreateBool("Use Custom Heartbeat .wav", new Color(1f, 0.4f, 0.85f), _useCustHb.Value, v => { _useCustHb.Value = v; _prefs.SaveToFile(false); });
            _audioPg.CreateFunction("Pick Heartbeat (" + (string.IsNullOrEmpty(_custHbFile.Value) ? "None" : _custHbFile.Value) + ")", new Color(1f, 0.6f, 0.9f), () => OpenWavPicker(_pickHbPg, _custHbFile, _useCustHb, "Heartbeat"));

            // With randomize on, ResolveSound ignores the picked files and chooses from the whole
            // folder on every play.
            _audioPg.CreateBool("Randomize .wav Each Play", new Color(1f, 0.82f, 0.25f), _randCustAudio.Value, v => { _randCustAudio.Value = v; _prefs.SaveToFile(false); });
            _audioPg.CreateFunction("Preview Explosion Sound", Color.white, () => PlaySfx(ResolveSound(_useCustExplode.Value, _custExplodeFile, GetGoreClip()), LocalTorso(), _sfxVol.Value, 0.1f));
            _audioPg.CreateFunction("Preview Shapeshift Sound", Color.white, () => PlaySfx(ResolveSound(_useCustShift.Value, _custShiftFile, GetShiftClip()), LocalTorso(), _sfxVol.Value, 0.1f));
        }

        private static void OpenWavPicker(Page pg, MelonPreferences_Entry<string> fileEntry, MelonPreferences_Entry<bool> toggleEntry, string label)
        {
            // Rescans first so files added since the last scan show up.
            ScanAudioFolder(false);
            pg.RemoveAll();
            // The default entry turns the custom toggle off as well as clearing the file.
            pg.CreateFunction("[Use Built-In Default]", Color.gray, () => { toggleEntry.Value = false; fileEntry.Value = ""; _prefs.SaveToFile(false); RebuildAudioMenu(); Toast(label, "Using built-in sound."); });
            // Choosing a file also turns its toggle on, rebuilds the audio page and plays a
            // preview when the file decodes.
            if (_wavFiles.Count == 0) pg.CreateFunction("No .wav files in folder!", new Color(1f, 0.35f, 0.35f), () => Toast("No .wav Files", "Put .wav files in:\nUserData/MonsterShapeshift/Audio"));
            else foreach (var name in _wavFiles) { pg.CreateFunction(name, new Color(0.75f, 1f, 0.85f), () => { fileEntry.Value = name; toggleEntry.Value = true; _prefs.SaveToFile(false); RebuildAudioMenu(); AudioClip c = LoadWav(Path.Combine(_audioDir, name)); if (c != null) PlaySfx(c, LocalTorso(), _sfxVol.Value, 0.1f); Toast(label + " Set", name); }); }
            Menu.OpenPage(pg);
        }

        private static void RebuildSubMenus()
        {
            // Every sub-page is emptied and rebuilt, so calling this again refreshes widget values
            // after a preset changes them.
            _botPg.RemoveAll();
            _botPg.CreateFunction("Spawn Test Bot (Nametag + Anim)", new Color(0.25f, 1f, 0.55f), SpawnTestBot);
            _botPg.CreateFunction("Demo: Shapeshift Into Bot (12s)", new Color(1f, 0.35f, 0.55f), DemoIntoBot);
            // Twitches the bot for 4.5 s, spawning it first when none exists.
            _botPg.CreateFunction("Make Test Bot Twitch & Snap Head", new Color(1f, 0.45f, 0.85f), () => { if (_testBotGo == null) SpawnTestBot(); _botTwitchEnd = Time.unscaledTime + 4.5f; Toast("Twitch Test", "Watch the Test Bot!"); });
            _botPg.CreateFunction("Test Bot Collapse / Stand Toggle", new Color(0.84f, 0.88f, 0.94f), () => { if (_testBotGo == null) SpawnTestBot(); _botCollapsed = !_botCollapsed; Toast("Test Bot", _botCollapsed ? "Collapsed like Fake Corpse!" : "Stood back up!"); });
            _botPg.CreateFunction("Teleport Behind Test Bot", new Color(0.72f, 0.35f, 1f), TpBehindBot);
            _botPg.CreateFunction("Explode Blood at Test Bot", new Color(1f, 0.2f, 0.25f), ExplodeAtBot);
            _botPg.CreateFunction("Despawn Test Bot", new Color(1f, 0.65f, 0.25f), () => DespawnTestBot(true));
            
            RebuildAudioMenu();

            _horrorPg.RemoveAll();
            // Turning name spoofing off restores the real nickname at once, even mid-disguise.
            _horrorPg.CreateBool("Identity Theft (Name + Color)",    new Color(0.3f, 0.95f, 1f), _spoofName.Value, v => { _spoofName.Value = v; if (!v) RestoreNick(); _prefs.SaveToFile(false); });
            _horrorPg.CreateBool("Hide Host Crown (Modded Only)",    new Color(1f, 0.85f, 0.25f), _hideCrown.Value, v => { _hideCrown.Value = v; _prefs.SaveToFile(false); });
            _horrorPg.CreateBool("Steal Cosmetics on Shapeshift",    new Color(0.4f, 1f, 0.65f), _stealCosm.Value, v => { _stealCosm.Value = v; _prefs.SaveToFile(false); });
            _horrorPg.CreateBool("Strip All Cosmetics as Monster",   new Color(0.4f, 1f, 0.65f), _stripCosm.Value, v => { _stripCosm.Value = v; _prefs.SaveToFile(false); });
            _horrorPg.CreateBool("Gaslight: 1 Person Sees Monster",  new Color(1f, 0.4f, 0.82f), _gaslight.Value, v => { _gaslight.Value = v; _prefs.SaveToFile(false); });
            _horrorPg.CreateBool("Violent Twitch & Head Snap",       new Color(1f, 0.28f, 0.35f), _twitch.Value, v => { _twitch.Value = v; _prefs.SaveToFile(false); });
            _horrorPg.CreateFloat("Twitch Time Before Burst (s)",    new Color(1f, 0.82f, 0.28f), _twitchSec.Value, 0.5f, 0.5f, 8f, v => { _twitchSec.Value = v; _prefs.SaveToFile(false); });
            _horrorPg.CreateFloat("Twitch Intensity",                new Color(1f, 0.82f, 0.28f), _twitchInt.Value, 0.2f, 0.4f, 2.5f, v => { _twitchInt.Value = v; _prefs.SaveToFile(false); });
            
            _horrorPg.CreateEnum("Skull Drop on Explosion", new Color(0.85f, 0.88f, 0.94f), (SkullDropMode)_skullMode.Value, v => { _skullMode.Value = (int)(SkullDropMode)v; _prefs.SaveToFile(false); });
            _horrorPg.CreateFloat("Skull Despawn Time (sec)", new Color(0.85f, 0.88f, 0.94f), _skullSec.Value, 1f, 2f, 25f, v => { _skullSec.Value = v; _prefs.SaveToFile(false); });
            _horrorPg.CreateString("Custom Skull/Prop Barcode",      Color.white, _customSkullBc.Value ?? "", v => { _customSkullBc.Value = v?.Trim() ?? ""; _prefs.SaveToFile(false); });
            
            _horrorPg.CreateBool("Unmodded In-Game Blood Burst",     new Color(1f, 0.25f, 0.25f), _unmodBlood.Value, v => { _unmodBlood.Value = v; _prefs.SaveToFile(false); });
            _horrorPg.CreateInt("Unmodded Blood Burst Amount",       new Color(1f, 0.35f, 0.35f), _unmodBloodAmt.Value, 1, 1, 10, v => { _unmodBloodAmt.Value = v; _prefs.SaveToFile(false); });
            _horrorPg.CreateFunction("Pick In-Game Blood Crate",     new Color(1f, 0.4f, 0.4f), () => OpenCratePicker(_crateBloodPg, new[] { "Blood", "Gore", "Splatter", "Flesh", "Meat", "Gib" }, new[] { "Sword", "Gun", "Knife", "NPC", "Avatar" }, _customBloodBc, null, "Blood Crate"));

            _horrorPg.CreateEnum("Unmodded Scary Sound", new Color(1f, 0.55f, 0.2f), (UnmodSoundMode)_unmodSoundMode.Value, v => { _unmodSoundMode.Value = (int)(UnmodSoundMode)v; _prefs.SaveToFile(false); });
            // Picking a sound crate also switches the sound mode to Custom_Sound_Crate so the
            // choice takes effect.
            _horrorPg.CreateFunction("Pick In-Game Sound Crate",     new Color(1f, 0.65f, 0.3f), () => OpenCratePicker(_crateSoundPg, new[] { "Skull", "Bottle", "Glass", "Beer", "Wine", "Vase", "Pot", "Ceramic", "Bone" }, new[] { "NPC", "Gun", "Key", "Door" }, _customSoundBc, () => _unmodSoundMode.Value = (int)UnmodSoundMode.Custom_Sound_Crate, "Sound Crate"));

            _vrPg.RemoveAll();
            _vrPg.CreateBool("VR Gestures Enabled",     new Color(0.3f, 1f, 0.55f), _vrOn.Value, v => { _vrOn.Value = v; _prefs.SaveToFile(false); });
            _vrPg.CreateFloat("Hold Trigger Time (sec)",new Color(1f, 0.82f, 0.28f), _vrHold.Value, 0.1f, 0.4f, 2.5f, v => { _vrHold.Value = v; _prefs.SaveToFile(false); });
            _vrPg.CreateEnum("Shapeshift Random",      new Color(1f, 0.35f, 0.4f), (VrBinding)_vrShift.Value, v => { _vrShift.Value = (int)(VrBinding)v; _prefs.SaveToFile(false); });
            _vrPg.CreateEnum("Burst to Monster",       new Color(0.95f, 0.15f, 0.2f), (VrBinding)_vrBurst.Value, v => { _vrBurst.Value = (int)(VrBinding)v; _prefs.SaveToFile(false); });
            _vrPg.CreateEnum("Teleport Behind",        new Color(0.72f, 0.35f, 1f), (VrBinding)_vrTp.Value, v => { _vrTp.Value = (int)(VrBinding)v; _prefs.SaveToFile(false); });
            _vrPg.CreateEnum("Fake Corpse",             new Color(0.84f, 0.88f, 0.94f), (VrBinding)_vrCorpse.Value, v => { _vrCorpse.Value = (int)(VrBinding)v; _prefs.SaveToFile(false); });

            _skinPg.RemoveAll();
            // Saves the current avatar as the monster; with no rig or barcode it does nothing.
            _skinPg.CreateFunction("Set Current Avatar as Monster", new Color(0.35f, 1f, 0.45f), () => { string b = BoneLib.Player.RigManager?.AvatarCrate?.Barcode?.ID; if (string.IsNullOrEmpty(b)) return; _monsterBc.Value = b; _prefs.SaveToFile(false); Toast("Monster Saved", b); });
            _skinPg.CreateFunction("Clear Saved Monster",           new Color(1f, 0.6f, 0.2f), () => { _monsterBc.Value = ""; _prefs.SaveToFile(false); Toast("Monster", "Cleared."); });
            _skinPg.CreateString("Monster Barcode", Color.white, _monsterBc.Value ?? "", v => { _monsterBc.Value = v?.Trim() ?? ""; _prefs.SaveToFile(false); });

            _cfgPg.RemoveAll();
            // Presets rebuild the pages so the sliders show the new values.
            _cfgPg.CreateFunction("Preset: Quick Horror (15s)",          new Color(1f, 0.85f, 0.3f), () => { _randTime.Value = false; _fixTime.Value = 15f; _prefs.SaveToFile(false); RebuildSubMenus(); Toast("Preset", "Fixed 15s!"); });
            _cfgPg.CreateFunction("Preset: Default (Random 30-60s)",     new Color(0.4f, 1f, 0.6f), () => { _randTime.Value = true; _minTime.Value = 30f; _maxTime.Value = 60f; _prefs.SaveToFile(false); RebuildSubMenus(); Toast("Preset", "Random 30-60s!"); });

            _cfgPg.CreateFloat("Teleport Behind Distance (m)",   new Color(0.72f, 0.35f, 1f), _stalkDist.Value, 1f, 4f, 25f, v => { _stalkDist.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateBool("Auto-Stand from Corpse on Burst", new Color(0.84f, 0.88f, 0.94f), _autoStand.Value, v => { _autoStand.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateBool("Random Disguise Time",            new Color(1f, 0.8f, 0.25f), _randTime.Value, v => { _randTime.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateFloat("Min Random Time (sec)",          new Color(1f, 0.8f, 0.25f), _minTime.Value, 5f, 5f, 120f, v => { _minTime.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateFloat("Max Random Time (sec)",          new Color(1f, 0.8f, 0.25f), _maxTime.Value, 5f, 10f, 180f, v => { _maxTime.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateFloat("Fixed Disguise Time (sec)",      new Color(1f, 0.8f, 0.25f), _fixTime.Value, 5f, 5f, 180f, v => { _fixTime.Value = v; _prefs.SaveToFile(false); });

            _cfgPg.CreateBool("Horror Sounds Enabled",        new Color(1f, 0.5f, 0.2f), _sfxOn.Value, v => { _sfxOn.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateFloat("Horror Sound Volume",         new Color(1f, 0.5f, 0.2f), _sfxVol.Value, 0.1f, 0.1f, 2f, v => { _sfxVol.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateBool("Pre-Burst Heartbeat (6s)",     new Color(1f, 0.35f, 0.55f), _hbOn.Value, v => { _hbOn.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateBool("Pre-Burst Blood Drips",        new Color(1f, 0.35f, 0.55f), _dripsOn.Value, v => { _dripsOn.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateBool("Crimson Monster Mist Aura",    new Color(0.95f, 0.2f, 0.25f), _mistOn.Value, v => { _mistOn.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateBool("Blood Explosion Enabled",      new Color(0.95f, 0.2f, 0.25f), _bloodOn.Value, v => { _bloodOn.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateFloat("Blood Stick Time (sec)",      new Color(0.95f, 0.2f, 0.25f), _stickSec.Value, 5f, 5f, 90f, v => { _stickSec.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateInt("Blood Particle Amount",         new Color(0.95f, 0.2f, 0.25f), _bloodCount.Value, 15, 20, 250, v => { _bloodCount.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateBool("Sticky Surface Splats & Globs", new Color(0.95f, 0.2f, 0.25f), _splatsOn.Value, v => { _splatsOn.Value = v; _prefs.SaveToFile(false); });
            
            // Turning the loop off cancels any pending loop shift.
            _cfgPg.CreateBool("Auto-Shapeshift Loop",         new Color(0.95f, 0.45f, 1f), _autoLoop.Value, v => { _autoLoop.Value = v; if (!v) _loopWait = false; _prefs.SaveToFile(false); });
            _cfgPg.CreateFloat("Auto-Loop Delay (sec)",       new Color(0.95f, 0.45f, 1f), _loopDelay.Value, 5f, 5f, 120f, v => { _loopDelay.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateBool("Quiet Popups (Hide Notifications)", Color.gray, _quietToasts.Value, v => { _quietToasts.Value = v; _prefs.SaveToFile(false); });
            _cfgPg.CreateBool("PC Hotkeys (F7-F10)",          new Color(0.28f, 0.88f, 1f), _hotkeys.Value, v => { _hotkeys.Value = v; _prefs.SaveToFile(false); });

            _cfgPg.CreateFunction("Clear Active Blood Now",   new Color(1f, 0.55f, 0.55f), ClearSplats);
            _cfgPg.CreateFunction("Panic Reset All (Clean State)", new Color(1f, 0.35f, 0.1f), () => {
                // Clears the disguise without calling Revert, so no burst, props or end event
                // happen, and a fake corpse is stood up.
                _disguised = _loopWait = false; if (_dead) ToggleCorpse(); RestoreNick(); RevertCosmetics();
                // The saved monster avatar is put back when one is set; swap errors are ignored.
                if (!string.IsNullOrEmpty(_monsterBc.Value)) { try { LocalAvatar.SwapAvatarCrate(_monsterBc.Value); } catch { } }
                ClearSplats(); Toast("Reset", "Clean monster state restored!");
            });
        }

        // ============================================================
        //  ABILITIES
        // ============================================================
        /// <summary>
        /// Goes limp like a corpse, or stands back up on the next call.
        /// </summary>
        private static void ToggleCorpse()
        {
            var rig = BoneLib.Player.RigManager?.physicsRig;
            if (rig == null) return;
            _dead = !_dead;
            // _dead is flipped before the call, so the next call always does the opposite.
            if (_dead) rig.RagdollRig(); else rig.UnRagdollRig();
            Toast("Fake Corpse", _dead ? "Playing dead..." : "Stood back up!");
        }

        private static void TpBehindRandom()
        {
            // Candidates come from OtherPlayers, which skips the local player, players without a
            // rig and players without an avatar barcode.
            var list = OtherPlayers();
            if (list.Count == 0) { Toast("Stalk", "No players."); return; }
            TpBehind(list[_rng.Next(list.Count)]);
        }

        private static void TpBehind(NetworkPlayer t)
        {
            // Needs a server and a local rig, as well as the target's rig.
            if (!Ready() || t?.RigRefs?.RigManager == null) return;
            RigManager rm = t.RigRefs.RigManager;
            // Uses the target's feet when available, so the search starts at ground level.
            Vector3 feet = rm.physicsRig?.feet != null ? rm.physicsRig.feet.transform.position : rm.transform.position;
            // The target's head facing is flattened, so "behind" means opposite where they look,
            // not where their body points.
            Vector3 fwd = rm.physicsRig?.m_head != null ? rm.physicsRig.m_head.forward : rm.transform.forward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward; fwd.Normalize();
            
            Vector3 sp;
            // Searches 4–25 m behind the target; when no spot passes, the player stays put.
            if (!SafeSpot(feet, -fwd, Mathf.Clamp(_stalkDist.Value, 4f, 25f), WorldMask(), out sp)) { Toast("Stalk", "Blocked by wall!"); return; }
            if (_dead) ToggleCorpse();
            Vector3 look = feet - sp; look.y = 0f;
            // The player faces the target after the teleport.
            BoneLib.Player.RigManager.Teleport(sp, look.sqrMagnitude < 0.001f ? fwd : look.normalized, true);
            Toast("Stalking...", "Behind " + TagName(t) + "!");
        }

        private static bool SafeSpot(Vector3 tp, Vector3 dir0, float d0, int mask, out Vector3 sp)
        {
            // Tries directions from straight behind outward, alternating sides at 15, 32, 52 and
            // 75 degrees, and returns the first spot that passes every check.
            sp = Vector3.zero;
            float[] offs = new float[] { 0f, 15f, -15f, 32f, -32f, 52f, -52f, 75f, -75f };
            for (int i = 0; i < offs.Length; i++)
            {
                Vector3 d = Quaternion.Euler(0f, offs[i], 0f) * dir0; d.y = 0f; d.Normalize();
                // A 0.38 m sphere cast at chest height (1.15 m) finds the nearest wall in that
                // direction; the usable distance stops 0.85 m short of it.
                RaycastHit wh; float wallDist = Physics.SphereCast(tp + Vector3.up * 1.15f, 0.38f, d, out wh, d0, mask, QueryTriggerInteraction.Ignore) ? wh.distance - 0.85f : d0;
                // Each direction tries 100%, 78% and 58% of the usable distance. Example: stalk
                // distance 10 with a wall at 6 m gives 5.15, then 4.02; 2.99 is below the 3.5 m
                // minimum and is skipped.
                float[] fracs = new float[] { 1f, 0.78f, 0.58f };
                for (int fi = 0; fi < fracs.Length; fi++)
                {
                    float dist = wallDist * fracs[fi]; if (dist < 3.5f) continue;
                    Vector3 cand = tp + d * dist;
                    RaycastHit gh;
                    // Ground is found by a ray from 3 m above the target's height down 11 m,
                    // ignoring hits closer than 0.1 m.
                    if (!RealHit(new Vector3(cand.x, tp.y + 3f, cand.z), Vector3.down, 11f, 0.1f, mask, out gh)) continue;
                    // Surfaces whose normal points less than 0.65 upward count as too steep.
                    if (gh.normal.y < 0.65f) continue;
                    Vector3 spot = gh.point + Vector3.up * 0.08f;
                    // A capsule from 0.45 to 1.65 m above the spot with radius 0.36 must be clear
                    // of world geometry.
                    if (Physics.CheckCapsule(spot + Vector3.up * 0.45f, spot + Vector3.up * 1.65f, 0.36f, mask, QueryTriggerInteraction.Ignore)) continue;
                    sp = spot; return true;
                }
            }
            return false;
        }

        private static void OpenPicker()
        {
            _pickPg.RemoveAll();
            var list = OtherPlayers();
            // Each player gets a copy button and a teleport button.
            if (list.Count == 0) _pickPg.CreateFunction("No players found (Try Test Bot!).", Color.gray, () => { });
            else foreach (var pl in list) { _pickPg.CreateFunction("Copy: " + TagName(pl), new Color(0.4f, 0.95f, 1f), () => ShiftTo(pl)); _pickPg.CreateFunction("TP Behind: " + TagName(pl), new Color(0.75f, 0.45f, 1f), () => TpBehind(pl)); }
            Menu.OpenPage(_pickPg);
        }

        private static void ShiftRandom()
        {
            if (!Ready()) return;
            var list = OtherPlayers();
            if (list.Count == 0) { Toast("Shapeshift", "No players."); return; }
            ShiftTo(list[_rng.Next(list.Count)]);
        }

        private static void ShiftTo(NetworkPlayer target)
        {
            if (!Ready() || target?.RigRefs?.RigManager == null) return;
            // A target without an avatar barcode can't be copied.
            string bc = target.RigRefs.RigManager.AvatarCrate?.Barcode?.ID;
            if (string.IsNullOrEmpty(bc)) return;

            // The first disguise saves the current avatar as the monster, which is what Revert
            // returns to.
            if (string.IsNullOrEmpty(_monsterBc.Value))
            { _monsterBc.Value = BoneLib.Player.RigManager.AvatarCrate?.Barcode?.ID ?? ""; _prefs.SaveToFile(false); }

            // The random duration is rounded to whole seconds; for example, a draw of 43.6 between
            // 30 and 60 gives 44. The fixed duration is clamped to 5–300 s.
            float dur = _randTime.Value ? Mathf.Round(UnityEngine.Random.Range(Mathf.Min(_minTime.Value, _maxTime.Value), Mathf.Max(_minTime.Value, _maxTime.Value))) : Mathf.Clamp(_fixTime.Value, 5f, 300f);
            // The colored name is read from the target's nametag before anything changes locally.
            string coloredName = GetColoredTagName(target), cleanName = TagName(target);
            // The torso is sampled before the avatar swap, so the sound and relayed position match
            // where the shift began.
            Vector3 orig = LocalTorso();

            // 255 marks "no gaslight target".
            byte sid = 255; string victimName = "";
            if (_gaslight.Value)
            {
                var others = OtherPlayers(); var filtered = new List<NetworkPlayer>();
                // The copied player is left out of the gaslight pick; when they are the only other
                // player, the unfiltered list is used, so they can be picked.
                for (int i = 0; i < others.Count; i++) if (others[i].PlayerID.SmallID != target.PlayerID.SmallID) filtered.Add(others[i]);
                if (filtered.Count == 0) filtered = others;
                if (filtered.Count > 0)
                {
                    var pick = filtered[_rng.Next(filtered.Count)];
                    sid = pick.PlayerID.SmallID; victimName = TagName(pick);
                }
            }

            // Swap errors are ignored, and the disguise state is still set.
            try { LocalAvatar.SwapAvatarCrate(bc); }
            catch { }
            // Cosmetics are copied before the nickname is spoofed.
            StealCosmetics(target);
            if (_spoofName.Value) SpoofNick(coloredName);
            if (_sfxOn.Value) PlaySfx(ResolveSound(_useCustShift.Value, _custShiftFile, GetShiftClip()), orig, _sfxVol.Value * 0.9f, 0.15f);
            
            _loopWait = false; _disguised = true; _revertAt = Time.unscaledTime + dur;
            _nextHb = _nextDrip = 0f; _disguiseName = cleanName; _disguiseBc = bc;

            // Tells other modded clients the target, duration and both barcodes; the target's
            // client uses the monster barcode for its illusion.
            Relay(0, orig, sid, dur, bc, _monsterBc.Value);
            Toast("Identity Stolen!", sid == 255 ? $"Became {cleanName} ({dur:0}s)" : $"Became {cleanName} ({dur:0}s)\n({victimName} sees MONSTER!)");
        }

        private static void Revert()
        {
            // Cleared first, so OnUpdate stops counting down and the menu reports no disguise from
            // this point on.
            _disguised = false;
            // A fake corpse stands only when auto-stand is on; otherwise the burst happens while
            // lying down.
            if (_dead && _autoStand.Value) ToggleCorpse();
            
            // The burst centers on the chest while the disguised avatar is still worn.
            Vector3 o = LocalTorso();
            if (_bloodOn.Value) BoomBlood(o, _mistOn.Value);
            if (_sfxOn.Value) PlaySfx(ResolveSound(_useCustExplode.Value, _custExplodeFile, GetGoreClip()), o, _sfxVol.Value, 0.25f);
            // The end event carries the disguise barcode, and its flags tell receivers which
            // effects to play.
            Relay(1, o, 255, 0f, _disguiseBc, _monsterBc.Value);
            
            // Props spawn only with a server.
            SpawnExplosionProps(o);
            RevertCosmetics(); RestoreNick();
            // The monster avatar goes back on after the cosmetics and nickname are restored.
            if (!string.IsNullOrEmpty(_monsterBc.Value)) { try { LocalAvatar.SwapAvatarCrate(_monsterBc.Value); } catch { } }
            Toast("Monster Revealed!", "Exploded out of " + _disguiseName + "!");
            _disguiseName = _disguiseBc = "";
            // Auto-loop schedules the next shift 5–300 s later; OnUpdate starts it.
            if (_autoLoop.Value && NetworkInfo.HasServer)
            { _loopWait = true; _nextLoop = Time.unscaledTime + Mathf.Clamp(_loopDelay.Value, 5f, 300f); }
        }

        private static void SpoofNick(string n)
        {
            try
            {
                // Without local nickname metadata nothing changes and the real name isn't
                // recorded.
                var ms = LocalPlayer.Metadata?.Nickname;
                if (ms == null) return;
                // The real name is recorded only on the first spoof.
                if (!_spoofing) { _origNick = ms.GetValueOrEmpty() ?? ""; _spoofing = true; }
                ms.SetValue(n);
            }
            catch { }
        }

        private static void RestoreNick()
        {
            // Does nothing unless a spoof is active, so it can be called freely on scene unload
            // and menu toggles.
            if (!_spoofing) return;
            try { LocalPlayer.Metadata?.Nickname?.SetValue(_origNick ?? ""); } catch { }
            _spoofing = false; _origNick = "";
        }

        private static bool Ready() { return NetworkInfo.HasServer && BoneLib.Player.RigManager != null; }

        private static List<NetworkPlayer> OtherPlayers()
        {
            var list = new List<NetworkPlayer>();
            foreach (var p in NetworkPlayer.Players)
            {
                // Excludes the local player and anyone without a rig or ID.
                if (p == null || !p.HasRig || p.PlayerID == null || p.PlayerID == PlayerIDManager.LocalID) continue;
                // Also skips any player whose network entity this client owns.
                if (p.NetworkEntity?.IsOwner ?? false) continue;
                // Only players with a readable avatar barcode are listed, so ShiftTo always has
                // something to copy.
                if (string.IsNullOrEmpty(p.RigRefs?.RigManager?.AvatarCrate?.Barcode?.ID)) continue;
                list.Add(p);
            }
            return list;
        }

        private static string TagName(NetworkPlayer p)
        {
            // Tries the nickname, then the username, then "Player" plus the small id; read errors
            // fall through to the next option.
            try { string n = p?.PlayerID?.Metadata?.Nickname?.GetValueOrEmpty(); if (!string.IsNullOrWhiteSpace(n)) return n; } catch {}
            try { string u = p?.PlayerID?.Metadata?.Username?.GetValue(); if (!string.IsNullOrWhiteSpace(u)) return u; } catch {}
            return p?.PlayerID == null ? "Player" : "Player " + p.PlayerID.SmallID;
        }

        private static Vector3 LocalTorso()
        {
            // Falls back from the chest rigidbody to 1 m above the rig root, and to the world
            // origin when there is no rig.
            return BoneLib.Player.RigManager?.physicsRig?.torso?.rbChest != null ? BoneLib.Player.RigManager.physicsRig.torso.rbChest.position : BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.transform.position + Vector3.up : Vector3.zero;
        }

        // ============================================================
        //  AUDIO & MATS
        // ============================================================
        private static void PlaySfx(AudioClip c, Vector3 p, float v, float sb)
        {
            // A null clip plays nothing.
            if (c == null) return;
            GameObject go = new GameObject("ShapeshiftSFX") { transform = { position = p } };
            // Volume is clamped to 0.05–2. spatialBlend 0 is flat 2D and 1 is fully 3D; callers
            // use 0.1–0.25 for mostly direct sound, and remote shift and burst sounds use about
            // 0.9.
            AudioSource s = go.AddComponent<AudioSource>(); s.clip = c; s.volume = Mathf.Clamp(v, 0.05f, 2f); s.spatialBlend = sb; s.minDistance = 4f; s.maxDistance = 35f; s.Play();
            // The temporary object is destroyed 0.4 s after the clip ends, and no sooner than 1.2
            // s.
            UnityEngine.Object.Destroy(go, Math.Max(1.2f, c.length + 0.4f));
        }

        private static AudioClip GetGoreClip()
        {
            if (_goreClip != null) return _goreClip;
            // A 1.85 s mono clip at 44.1 kHz, which is 81,585 samples, built once and cached.
            int n = (int)(44100f * 1.85f); float[] data = new float[n];
            // The fixed seed makes the synthesized clip identical on every run.
            System.Random r = new System.Random(9901);
            var impacts = new List<(float t, float amt, float f)>(); float t0 = 0f;
            // Random short impacts are spaced 4–19 ms apart through the first 0.36 s, each with
            // its own amplitude and frequency.
            while (t0 < 0.36f) { t0 += 0.004f + (float)r.NextDouble() * 0.015f; impacts.Add((t0, 0.4f + (float)r.NextDouble() * 0.9f, 260f + (float)r.NextDouble() * 980f)); }
            var drops = new List<(float t0, float f0, float dec, float amt)>();
            // 22 falling chirps start between 0.24 and 1.66 s.
            for (int i = 0; i < 22; i++) drops.Add((0.24f + (float)r.NextDouble() * 1.42f, 65f + (float)r.NextDouble() * 150f, 0.015f + (float)r.NextDouble() * 0.045f, 0.22f + (float)r.NextDouble() * 0.45f));
            float l1=0f, l2=0f, b1=0f, b2=0f, pu=0f, pv=0f, w1=0f, w2=0f, w3=0f, ph=0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f; float x = (float)(r.NextDouble() * 2.0 - 1.0);
                // Three one-pole low-pass filters over the same white noise make a layered rumble.
                w1 = 0.997f*w1+x*0.029f; w2 = 0.985f*w2+x*0.032f; w3 = 0.95f*w3+x*0.048f;
                float core = (w1+w2+w3+x*0.14f)*1.8f; float trig = 0f;
                // Each impact adds a noisy tone that decays within 14 ms of its start time.
                for (int k=0; k<impacts.Count; k++) { float dt = t - impacts[k].t; if (dt>=0 && dt<0.014f) trig += (x*0.8f + Mathf.Sin(2f*Mathf.PI*impacts[k].f*dt)*0.5f)*Mathf.Exp(-dt*240f)*impacts[k].amt; }
                float slF = 260f + 190f*Mathf.Sin(72.25663f*t + Mathf.Sin(169.64601f*t)); slF = Mathf.Clamp(slF, 80f, 1200f);
                // A two-integrator resonant filter with a wobbling cutoff shapes the rumble and
                // impacts; l2 is its output.
                float lp = 2f*Mathf.Sin(Mathf.PI*slF/44100f); l1+=lp*l2; l2+=lp*(core*0.85f + trig*0.9f - l1 - 0.28f*l2);
                float sl2F = 920f + 420f*Mathf.Sin(119.38052f*t); float lp2 = 2f*Mathf.Sin(Mathf.PI*sl2F/44100f); b1+=lp2*b2; b2+=lp2*(trig*1.4f + x*0.25f - b1 - 0.35f*b2);
                float slam = 0f;
                // Two fixed bursts at 0.11 s and 0.18 s add the loudest hits.
                if (t>=0.11f && t<0.17f) { float dt=t-0.11f; slam += (x*1.1f + Mathf.Sin(7414.1587f*dt)*0.6f)*Mathf.Exp(-dt*140f)*1.35f; }
                if (t>=0.18f && t<0.25f) { float dt=t-0.18f; slam += (x*1f + Mathf.Sin(5403.5396f*dt)*0.55f)*Mathf.Exp(-dt*110f)*1.15f; }
                float crack = 0f;
                // A falling low tone from 0.12 to 0.35 s; pv carries its phase so the pitch glide
                // stays continuous.
                if (t>=0.12f && t<0.35f) { float cF = 28f + 95f*Mathf.Exp(-(t-0.12f)*42f); pv += 2f*Mathf.PI*cF/44100f; crack = Mathf.Sin(pv)*Mathf.Exp(-(t-0.12f)*18f)*1.4f; }
                float drip = 0f;
                for (int k=0; k<drops.Count; k++) { float dt=t-drops[k].t0; if(dt>=0 && dt<0.085f) { float f=drops[k].f0*Mathf.Exp(-dt*14f); drip += (Mathf.Sin(2f*Mathf.PI*f*dt)*0.8f + core*0.65f)*Mathf.Exp(-dt/drops[k].dec)*drops[k].amt; } }
                // A fixed 520 Hz resonant filter smooths the drip layer.
                float l3F = 520f; float dr = 2f*Mathf.Sin(Mathf.PI*l3F/44100f); pu += dr*ph; ph += dr*(drip - pu - 0.45f*ph);
                // env decays over the whole clip; rip swells from 0.06 to 0.12 s and fades after
                // 0.14 s.
                float env = Mathf.Exp(-t*5.2f); float rip = Mathf.Clamp01((t-0.06f)/0.06f)*Mathf.Exp(-Mathf.Max(0f,t-0.14f)*3.1f);
                float final = (b2*env*1.35f) + (l2*(env*0.7f + rip*1.85f)) + (core*rip*0.65f) + slam + crack + (ph*1.2f + drip*0.55f);
                // Soft clipping by x/(1+0.65|x|), a 4 ms fade-in and a 160 ms fade-out keep the
                // sum within ±0.98 without clicks at the edges.
                final = Mathf.Clamp(final/(1f+Mathf.Abs(final)*0.65f) * Mathf.Clamp01(t/0.004f) * Mathf.Clamp01((1.85f-t)/0.16f) * 1.25f, -0.98f, 0.98f);
                data[i] = final;
            }
            _goreClip = AudioClip.Create("Shapeshift_Gore", n, 1, 44100, false); _goreClip.hideFlags = HideFlags.DontUnloadUnusedAsset; _goreClip.SetData(data, 0); return _goreClip;
        }

        private static AudioClip GetShiftClip()
        {
            if (_shiftClip != null) return _shiftClip;
            // A 0.68 s clip (29,988 samples) from a fixed seed, built once.
            int n = (int)(44100f * 0.68f); float[] data = new float[n]; System.Random r = new System.Random(777);
            float l1=0f, l2=0f, w1=0f;
            for (int i=0; i<n; i++)
            {
                // The noise is low-passed before the resonant filter.
                float t = i/44100f; float x=(float)(r.NextDouble()*2.0-1.0); w1+=0.14f*(x-w1);
                // The filter sweeps from 190 to 550 Hz over the first 0.45 s, which gives a rising
                // whoosh.
                float fF = Mathf.Lerp(190f,550f, Mathf.Clamp01(t/0.45f)); float lp = 2f*Mathf.Sin(Mathf.PI*fF/44100f);
                l1+=lp*l2; l2+=lp*(w1-l1-0.3f*l2);
                // A half-sine envelope peaks at 0.3 s and ends at 0.6 s.
                float env = l2*(Mathf.Sin(Mathf.PI*Mathf.Clamp01(t/0.6f))*1.4f);
                // Two short noisy blips are added, at 0.14 s and 0.34 s.
                float blip=0f; if(t>=0.14f && t<0.20f) blip+=(x*0.9f+Mathf.Sin(5906.1943f*(t-0.14f))*0.5f)*Mathf.Exp(-(t-0.14f)*120f)*0.85f;
                if(t>=0.34f && t<0.41f) blip+=(x+Mathf.Sin(4523.8936f*(t-0.34f))*0.5f)*Mathf.Exp(-(t-0.34f)*105f)*0.95f;
                // Soft clipping plus an 80 ms fade-out, clamped to ±0.95.
                float final = env + blip; final = final / (1f+Mathf.Abs(final)*0.5f) * Mathf.Clamp01((0.68f-t)/0.08f); final=Mathf.Clamp(final,-0.95f,0.95f); data[i]=final;
            }
            _shiftClip = AudioClip.Create("Shapeshift_Shift", n, 1, 44100, false); _shiftClip.hideFlags=HideFlags.DontUnloadUnusedAsset; _shiftClip.SetData(data,0); return _shiftClip;
        }

        private static AudioClip GetHbClip()
        {
            if (_hbClip != null) return _hbClip;
            // A 0.55 s clip with two thumps, with no randomness.
            int n = (int)(44100f * 0.55f); float[] data = new float[n];
            float phase2=0f, phase1=0f;
            for(int i=0; i<n; i++)
            {
                float t = i/44100f;
                float beat = 0f;
                // The first thump runs 0–0.18 s, its pitch falling from 62 to 36 Hz, with an 8 ms
                // attack.
                if (t < 0.18f) { phase1 += 2f*Mathf.PI*(36f+26f*Mathf.Exp(-t*25f))/44100f; beat += Mathf.Sin(phase1)*Mathf.Exp(-t*22f)*Mathf.Clamp01(t/0.008f)*0.9f; }
                // The second thump starts at 0.19 s, falls from 76 to 42 Hz, and is slightly
                // louder.
                if (t >= 0.19f) { float t2=t-0.19f; phase2 += 2f*Mathf.PI*(42f+34f*Mathf.Exp(-t2*28f))/44100f; beat+=Mathf.Sin(phase2)*Mathf.Exp(-t2*24f)*Mathf.Clamp01(t2/0.006f); }
                data[i] = Mathf.Clamp(beat, -1f, 1f);
            }
            _hbClip = AudioClip.Create("Shapeshift_HB", n, 1, 44100, false); _hbClip.hideFlags=HideFlags.DontUnloadUnusedAsset; _hbClip.SetData(data,0); return _hbClip;
        }

        private static void BoomBlood(Vector3 p, bool mist)
        {
            // Blood lifetime comes from the stick time clamped to 5–90 s and is shared by the
            // spray, decals and globs.
            float life = Mathf.Clamp(_stickSec.Value, 5f, 90f);
            int mask = WorldMask();
            
            try
            {
                // The droplet count is clamped to 20–250, and maxParticles leaves 20 spare.
                int cnt = Mathf.Clamp(_bloodCount.Value, 20, 250);
                Material mat = BloodMat(DropTex());
                GameObject go = new GameObject("ShapeshiftBlood") { transform = { position = p } };
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // The system doesn't loop, and its duration outlasts the longest droplet.
                ParticleSystem.MainModule m = ps.main; m.loop = false; m.duration = life + 2f;
                m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.85f, life); m.startSpeed = new ParticleSystem.MinMaxCurve(3f, 9.5f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f); m.gravityModifier = new ParticleSystem.MinMaxCurve(2f);
                m.simulationSpace = ParticleSystemSimulationSpace.World; m.maxParticles = cnt + 20;
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.35f,0.005f,0.005f,0.98f), new Color(0.75f,0.02f,0.02f,0.95f));
                // Emission is off; the single Emit below fires every droplet at once.
                ParticleSystem.EmissionModule em = ps.emission; em.enabled = false; 
                ParticleSystem.ShapeModule sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.28f;
                // World collision with full dampening and no bounce makes droplets stop where they
                // land.
                ParticleSystem.CollisionModule col = ps.collision; col.enabled = true; col.type = ParticleSystemCollisionType.World;
                // Collisions use the same layer mask as the decal rays, so droplets ignore players
                // and other masked layers.
                col.dampen = 1f; col.bounce = 0f; col.radiusScale = 0.25f; col.collidesWith = mask;
                ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
                if (rend != null && mat != null) rend.sharedMaterial = mat;
                ps.Emit(cnt);
                UnityEngine.Object.Destroy(go, life + 2.5f);
                // The spray's material goes with it, after the mist that shares it.
                if (mat != null) UnityEngine.Object.Destroy(mat, life + 2.5f);

                // A short second spray uses the game's own blood material when one was found in
                // the scene.
                Material gMat = FindInGameBloodMaterial();
                if (gMat != null)
                {
                    GameObject gg = new GameObject("ShapeshiftInGameBlood") { transform = { position = p } };
                    ParticleSystem gps = gg.AddComponent<ParticleSystem>();
                    // 25 particles lasting up to 1.1 s, with the object removed after 2.5 s; the
                    // game's material is shared, not created, so it isn't destroyed here.
                    ParticleSystem.MainModule gm = gps.main; gm.loop = false; gm.duration = 2.5f;
                    gm.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 1.1f); gm.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 7.5f);
                    gm.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.35f); gm.gravityModifier = new ParticleSystem.MinMaxCurve(1.8f);
                    gm.simulationSpace = ParticleSystemSimulationSpace.World; ParticleSystem.EmissionModule gem = gps.emission; gem.enabled = false;
                    ParticleSystem.ShapeModule gsh = gps.shape; gsh.shapeType = ParticleSystemShapeType.Sphere; gsh.radius = 0.25f;
                    ParticleSystemRenderer gr = gg.GetComponent<ParticleSystemRenderer>(); if (gr != null) gr.sharedMaterial = gMat;
                    gps.Emit(25);
                    UnityEngine.Object.Destroy(gg, 2.5f);
                }

                // The mist emits 14 particles per second for 4 s and rises slightly through
                // negative gravity; it reuses the spray's material.
                if (mist)
                {
                    GameObject ag = new GameObject("ShapeshiftAura") { transform = { position = p } };
                    ParticleSystem aps = ag.AddComponent<ParticleSystem>();
                    ParticleSystem.MainModule am = aps.main; am.loop = false; am.duration = 4f; am.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
                    am.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.85f); am.startSize = new ParticleSystem.MinMaxCurve(0.75f, 1.55f);
                    am.gravityModifier = new ParticleSystem.MinMaxCurve(-0.08f); am.simulationSpace = ParticleSystemSimulationSpace.World;
                    am.startColor = new ParticleSystem.MinMaxGradient(new Color(0.32f,0.005f,0.005f,0.28f), new Color(0.55f,0.01f,0.01f,0.18f));
                    ParticleSystem.EmissionModule aem = aps.emission; aem.rateOverTime = new ParticleSystem.MinMaxCurve(14f);
                    ParticleSystem.ShapeModule ash = aps.shape; ash.shapeType = ParticleSystemShapeType.Sphere; ash.radius = 0.75f;
                    ParticleSystemRenderer ar = ag.GetComponent<ParticleSystemRenderer>(); if (ar != null && mat != null) ar.sharedMaterial = mat;
                    UnityEngine.Object.Destroy(ag, 6.8f);
                }
            }
            catch { }

            // Decals and globs are skipped entirely when sticky splats are off.
            if (!_splatsOn.Value) return;

            try
            {
                // All 28 decals share one material, so one alpha fade in UpdateSplats fades them
                // together.
                Material sM = BloodMat(SplatTex());
                if (sM != null)
                {
                    // The material's tint is set once here, and later fades write to that shared
                    // material.
                    Color pC = new Color(0.48f, 0.015f, 0.015f, 0.94f);
                    sM.color = pC;
                    // Rays that hit nothing valid within 6 m simply leave no decal.
                    for (int i=0; i<28; i++)
                    {
                        Vector3 d = UnityEngine.Random.onUnitSphere;
                        // The first 12 directions are forced downward by setting y to -|y| - 0.35
                        // before normalizing, which puts more decals on the floor.
                        if (i < 12) { d.y = -Mathf.Abs(d.y) - 0.35f; d.Normalize(); }
                        RaycastHit ht;
                        // Hits closer than 0.35 m are ignored, which skips geometry right at the
                        // burst point.
                        if (!RealHit(p, d, 6f, 0.35f, mask, out ht)) continue;
                        GameObject sg = GameObject.CreatePrimitive(PrimitiveType.Quad); sg.name = "ShapeshiftDecal";
                        Collider c = sg.GetComponent<Collider>(); if (c != null) UnityEngine.Object.Destroy(c);
                        // Each decal sits slightly off its surface, with a small per-index step so
                        // overlapping decals don't fight for depth.
                        sg.transform.position = ht.point + ht.normal * (0.005f + i * 0.00025f); sg.transform.rotation = Quaternion.LookRotation(-ht.normal);
                        sg.transform.Rotate(0f, 0f, UnityEngine.Random.Range(0f, 360f), Space.Self);
                        // Size is 0.42–1.15 m, stretched 0.8–1.25 times along one axis and then
                        // spun randomly.
                        float sc = UnityEngine.Random.Range(0.42f, 1.15f); Vector3 os = new Vector3(sc * UnityEngine.Random.Range(0.8f,1.25f), sc, 1f);
                        sg.transform.localScale = os;
                        MeshRenderer mr = sg.GetComponent<MeshRenderer>(); if (mr != null) mr.sharedMaterial = sM;
                        // A surface normal with less than 0.45 vertical component counts as a
                        // wall, which makes that decal slide in UpdateSplats.
                        AddSplat(new Splat { Go = sg, Mat = sM, Col = pC, Scale = os, Wall = Mathf.Abs(ht.normal.y) < 0.45f, Born = Time.unscaledTime, Life = life });
                    }
                    UnityEngine.Object.Destroy(sM, life + 1f);
                }
                // The glob material is shared by all 18 globs and destroyed a second after their
                // lifetime.
                Material gMat = GlobMat();
                for (int i=0; i<18; i++)
                {
                    GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere); g.name = "ShapeshiftGlob";
                    Collider c = g.GetComponent<Collider>(); if (c != null) UnityEngine.Object.Destroy(c);
                    g.transform.position = p + UnityEngine.Random.insideUnitSphere * 0.18f;
                    float gs = UnityEngine.Random.Range(0.035f, 0.095f); Vector3 os = new Vector3(gs, gs, gs); g.transform.localScale = os;
                    MeshRenderer mr = g.GetComponent<MeshRenderer>(); if (mr != null && gMat != null) mr.sharedMaterial = gMat;
                    // Each glob leaves at 3.2–8.8 m/s in a random direction with 0.8–3.6 m/s extra
                    // upward; UpdateSplats moves it from there.
                    Vector3 v = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(3.2f, 8.8f); v.y += UnityEngine.Random.Range(0.8f, 3.6f);
                    // Globs get no Mat, so their end-of-life fade shrinks them instead of changing
                    // alpha.
                    AddSplat(new Splat { Go = g, Col = Color.white, Scale = os, Vel = v, Glob = true, Born = Time.unscaledTime, Life = life });
                }
                if (gMat != null) UnityEngine.Object.Destroy(gMat, life + 1f);
            }
            catch { }
        }

        private static void FloorDrip(Vector3 o)
        {
            try
            {
                RaycastHit h;
                // Casts mostly straight down with up to 0.22 sideways jitter, for 3.5 m; when
                // nothing valid is hit, no drip appears.
                if (!RealHit(o, (Vector3.down + new Vector3(UnityEngine.Random.Range(-0.22f, 0.22f), 0f, UnityEngine.Random.Range(-0.22f, 0.22f))).normalized, 3.5f, 0.35f, WorldMask(), out h)) return;
                // Each drip gets its own material, so drips fade independently.
                Material m = BloodMat(SplatTex()); if (m == null) return; Color c = new Color(0.52f, 0.015f, 0.015f, 0.92f); m.color = c;
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad); Collider col = g.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
                // The quad faces away from the surface with a random spin, 5 mm off it.
                g.transform.position = h.point + h.normal * 0.005f; g.transform.rotation = Quaternion.LookRotation(-h.normal); g.transform.Rotate(0f, 0f, UnityEngine.Random.Range(0f, 360f), Space.Self);
                float sc = UnityEngine.Random.Range(0.18f, 0.36f); Vector3 os = new Vector3(sc, sc, 1f); g.transform.localScale = os;
                MeshRenderer mr = g.GetComponent<MeshRenderer>(); if (mr != null) mr.sharedMaterial = m;
                // Drips last as long as the burst blood, using the same 5–90 s clamp.
                float life = Mathf.Clamp(_stickSec.Value, 5f, 90f);
                AddSplat(new Splat { Go = g, Mat = m, Col = c, Scale = os, Born = Time.unscaledTime, Life = life });
                UnityEngine.Object.Destroy(m, life + 1f);
            }
            catch { }
        }

        private static void UpdateSplats()
        {
            if (_splats.Count == 0) return;
            // The frame step is capped at 0.05 s so a long frame doesn't send globs through
            // surfaces.
            float now = Time.unscaledTime, dt = Mathf.Min(Time.deltaTime, 0.05f); int mask = WorldMask();
            for (int i = _splats.Count - 1; i >= 0; i--)
            {
                Splat s = _splats[i];
                // Entries whose object was already destroyed, including ones cleared by AddSplat's
                // cap, are dropped.
                if (s.Go == null) { _splats.RemoveAt(i); continue; }
                float age = now - s.Born;
                // Expired entries are destroyed and removed; iterating backwards keeps RemoveAt
                // safe.
                if (age >= s.Life) { UnityEngine.Object.Destroy(s.Go); _splats.RemoveAt(i); continue; }
                // Airborne globs fall and are swept for hits; landed decals marked as wall slide
                // 4.5 cm/s down and stretch up to 28% over their first 2 s.
                if (s.Glob)
                {
                    // Gravity of 14.5 m/s², stronger than normal, speeds up the fall.
                    Vector3 p = s.Go.transform.position; s.Vel += Vector3.down * 14.5f * dt;
                    Vector3 step = s.Vel * dt; float len = step.magnitude;
                    RaycastHit gh;
                    // The ray covers this frame's movement plus 5 cm so fast globs don't skip a
                    // thin surface.
                    if (len > 0.0001f && RealHit(p, step / len, len + 0.05f, 0f, mask, out gh))
                    {
                        // On impact the glob stops being a glob, sticks 8 mm off the surface and
                        // turns to face the normal.
                        s.Glob = false; s.Go.transform.position = gh.point + gh.normal * 0.008f; s.Go.transform.rotation = Quaternion.LookRotation(gh.normal);
                        // The sphere flattens into a disc 2.1–3.4 times its width, with its depth
                        // cut to a quarter.
                        float gw = s.Scale.x * UnityEngine.Random.Range(2.1f, 3.4f); s.Scale = new Vector3(gw, gw * UnityEngine.Random.Range(0.75f, 1.25f), s.Scale.x * 0.25f);
                        s.Go.transform.localScale = s.Scale;
                    }
                    else
                    {
                        s.Go.transform.position = p + step;
                        // In flight the glob is stretched 2.2 times along its velocity and thinned
                        // to 70%.
                        if (s.Vel.sqrMagnitude > 0.05f) { s.Go.transform.rotation = Quaternion.LookRotation(s.Vel); s.Go.transform.localScale = new Vector3(s.Scale.x * 0.7f, s.Scale.y * 0.7f, s.Scale.z * 2.2f); }
                    }
                }
                else if (s.Wall && age < 2f) { s.Go.transform.position += Vector3.down * (0.045f * dt); s.Go.transform.localScale = new Vector3(s.Scale.x, s.Scale.y * (1f + age * 0.14f), s.Scale.z); }
                
                float rem = s.Life - age;
                // During the last 3 s, decals fade their material's alpha and globs shrink, both
                // scaled by rem/3.
                if (rem < 3f) { float fa = Mathf.Clamp01(rem / 3f); if (s.Mat != null) s.Mat.color = new Color(s.Col.r, s.Col.g, s.Col.b, s.Col.a * fa); else s.Go.transform.localScale = s.Scale * fa; }
            }
        }

        private static bool RealHit(Vector3 o, Vector3 d, float maxD, float minD, int mask, out RaycastHit best)
        {
            best = default(RaycastHit);
            // RaycastAll returns hits in no particular order, so the loop keeps the nearest one
            // that passes ValidSurf.
            Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(o, d, maxD, mask, QueryTriggerInteraction.Ignore);
            if (hits == null || hits.Length == 0) return false;
            bool ok = false; float bd = float.MaxValue;
            for (int i = 0; i < hits.Length; i++) { RaycastHit h = hits[i]; if (h.distance < bd && ValidSurf(h, minD)) { bd = h.distance; best = h; ok = true; } }
            return ok;
        }

        private static bool ValidSurf(RaycastHit h, float minD)
        {
            Collider col = h.collider;
            // Rejects triggers, hits closer than minD, any part of a player rig, and non-kinematic
            // rigidbodies, which are moving props.
            if (col == null || col.isTrigger || h.distance < minD || col.GetComponentInParent<RigManager>() != null || (h.rigidbody != null && !h.rigidbody.isKinematic)) return false;
            string name = col.gameObject.name ?? "";
            // Colliders named like barriers, bounds, clips, blockers, triggers, volumes or zones
            // are skipped, which filters invisible level colliders.
            if (name.IndexOf("barrier", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("bound", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("clip", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("invisible", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("trigger", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("volume", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("zone", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("blocker", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            // A collider with its own renderer counts only while that renderer is enabled.
            MeshRenderer selfMr = col.GetComponent<MeshRenderer>(); if (selfMr != null) return selfMr.enabled;
            // Otherwise an enabled renderer on the parent, or on a child when there are at most 8,
            // makes it count.
            if (col.transform.parent != null) { MeshRenderer parMr = col.transform.parent.GetComponent<MeshRenderer>(); if (parMr != null && parMr.enabled) return true; }
            if (col.transform.childCount > 0 && col.transform.childCount <= 8) { MeshRenderer childMr = col.GetComponentInChildren<MeshRenderer>(); if (childMr != null && childMr.enabled) return true; }
            // Colliders with no visible renderer nearby count only when their name contains
            // "terrain".
            return name.IndexOf("terrain", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void AddSplat(Splat s)
        {
            // Keeps at most 160 entries by destroying and removing the oldest before each add.
            while (_splats.Count >= 160) { if (_splats[0].Go != null) UnityEngine.Object.Destroy(_splats[0].Go); _splats.RemoveAt(0); }
            _splats.Add(s);
        }

        private static void ClearSplats()
        {
            // Destroys every tracked decal and glob right away; the shared materials are left to
            // their own timed destroys.
            for (int i=0; i<_splats.Count; i++) if (_splats[i].Go != null) UnityEngine.Object.Destroy(_splats[i].Go);
            _splats.Clear();
        }

        private static int WorldMask()
        {
            // Starts from all layers and clears each named layer that exists; names missing in the
            // current project return -1 and are skipped.
            int m = -1;
            string[] rm = new[] { "Player", "PlayerAndNpc", "PlayerOnly", "HandOnly", "Interactable", "Socket", "Plug", "Dynamic", "EnemyColliders", "Enemy", "NPC", "NoCollide", "Trigger", "Ignore Raycast", "UI", "Water", "EntityTrigger", "ObserverTrigger", "Beacon", "Footsteps", "Decal", "FX" };
            for (int i = 0; i < rm.Length; i++) { int li = LayerMask.NameToLayer(rm[i]); if (li >= 0 && li < 32) m &= ~(1 << li); }
            return m;
        }

        private static Material BloodMat(Texture2D t)
        {
            // Returns null when the shader can't be found, and every caller checks for that.
            Shader sh = Shader.Find("Sprites/Default"); if (sh == null) return null;
            // Creates a new material on each call; the caller owns it and schedules its destroy.
            Material m = new Material(sh); m.hideFlags = HideFlags.DontUnloadUnusedAsset; m.mainTexture = t; m.color = Color.white; return m;
        }

        private static Material GlobMat()
        {
            // Falls back from the URP lit shaders to the sprite shader; smoothness is set only
            // when the shader has that property.
            Shader sh = Shader.Find("Universal Render Pipeline/Lit (PBR Workflow)") ?? Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Sprites/Default");
            if (sh == null) return null;
            Material m = new Material(sh); m.hideFlags = HideFlags.DontUnloadUnusedAsset; m.color = new Color(0.28f, 0.008f, 0.008f, 1f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.92f);
            return m;
        }

        private static Texture2D DropTex()
        {
            if (_dropTex != null) return _dropTex;
            // A 64×64 round droplet texture, built once.
            _dropTex = new Texture2D(64, 64, TextureFormat.RGBA32, false); _dropTex.wrapMode = TextureWrapMode.Clamp; _dropTex.filterMode = FilterMode.Bilinear; _dropTex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Alpha is the square of a linear radial falloff: 1 at the center, 0.25 halfway out, 0
            // at the edge and corners.
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++) { float al = Mathf.Clamp01(1f - Mathf.Sqrt(Mathf.Pow((x - 31.5f)/31.5f, 2) + Mathf.Pow((y - 31.5f)/31.5f, 2))); _dropTex.SetPixel(x, y, new Color(1f, 1f, 1f, al * al)); }
            _dropTex.Apply(); return _dropTex;
        }

        private static Texture2D SplatTex()
        {
            if (_splatTex != null) return _splatTex;
            _splatTex = new Texture2D(128, 128, TextureFormat.RGBA32, false); _splatTex.wrapMode = TextureWrapMode.Clamp; _splatTex.filterMode = FilterMode.Bilinear; _splatTex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The fixed seed gives the same splat shape every session.
            System.Random r = new System.Random(1337);
            // A central blob of radius 0.42 plus 18 medium blobs 0.18–0.64 out and 16 small ones
            // 0.52–0.86 out, in normalized coordinates.
            List<(float cx, float cy, float rad)> blobs = new List<(float,float,float)> { (0f, 0f, 0.42f) };
            for (int i = 0; i < 18; i++) blobs.Add((Mathf.Cos((float)(r.NextDouble() * 6.283)) * (float)(0.18 + r.NextDouble() * 0.46), Mathf.Sin((float)(r.NextDouble() * 6.283)) * (float)(0.18 + r.NextDouble() * 0.46), (float)(0.07 + r.NextDouble() * 0.22)));
            for (int i = 0; i < 16; i++) blobs.Add((Mathf.Cos((float)(r.NextDouble() * 6.283)) * (float)(0.52 + r.NextDouble() * 0.34), Mathf.Sin((float)(r.NextDouble() * 6.283)) * (float)(0.52 + r.NextDouble() * 0.34), (float)(0.03 + r.NextDouble() * 0.06)));
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float nx = (x - 63.5f)/63.5f, ny = (y - 63.5f)/63.5f;
                    // A 3% border is forced transparent, so clamped edges never show a hard line.
                    if (Mathf.Max(Mathf.Abs(nx), Mathf.Abs(ny)) > 0.94f) { _splatTex.SetPixel(x, y, Color.clear); continue; }
                    float al = 0f;
                    // Each pixel takes the strongest blob coverage; (1-d)*2.4 reaches full alpha
                    // within about 58% of a blob's radius, which keeps edges crisp.
                    for (int k=0; k<blobs.Count; k++) { float d = Mathf.Sqrt((nx - blobs[k].cx) * (nx - blobs[k].cx) + (ny - blobs[k].cy) * (ny - blobs[k].cy)) / blobs[k].rad; if (d < 1f) al = Mathf.Max(al, Mathf.Clamp01((1f - d) * 2.4f)); }
                    // Brightness runs from 1 at the center to 0.72 at the rim, and the material
                    // tint colors it.
                    float s = 0.72f + 0.28f*Mathf.Clamp01(1f - Mathf.Sqrt(nx*nx+ny*ny)); _splatTex.SetPixel(x, y, new Color(s,s,s,al));
                }
            }
            _splatTex.Apply(); return _splatTex;
        }

        private static void Toast(string t, string m)
        {
            // Quiet mode suppresses every popup; otherwise the title and message show for 3 s.
            if (!_quietToasts.Value) Notifier.Send(new Notification { Title=new NotificationText(t), Message=new NotificationText(m), ShowTitleOnPopup=true, PopupLength=3f });
        }
    }
}
