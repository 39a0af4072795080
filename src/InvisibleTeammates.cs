/*
 * Hides other players, and optionally mimics, on the local client only, and silences their
 * footstep components, while a hotkey toggles an in-game settings panel. Every frame OnUpdate
 * polls the hotkey, keeps the cursor free while the panel is open and re-applies body hiding
 * through the stored hiders. Every 0.2 seconds Tick walks the game's actor map, creating,
 * refreshing or restoring one TeammateHider per actor instance ID, then UpdateFootsteps mutes or
 * unmutes matching footstep players. The hider and footstep dictionaries are shared state that
 * RestoreAll empties when no game main exists or the mod unloads. Opening the panel sets
 * SettingsPanel.IsOpen, which the Harmony prefix on InputManager.IsCapturing reads to report that
 * gameplay input is not captured.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mimic.Actors;
using Mimic.Animation;
using Mimic.InputSystem;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

[assembly: MelonInfo(typeof(InvisibleTeammates.InvisibleTeammatesMod), "Invisible Teammates", "1.1.0", null)]

namespace InvisibleTeammates
{
    public sealed class InvisibleTeammatesMod : MelonMod
    {
        /// <summary>
        /// Set in OnInitializeMelon; the settings panel reaches ParsePanelKey and ClosePanel
        /// through it.
        /// </summary>
        internal static InvisibleTeammatesMod Instance { get; private set; }

        /// <summary>
        /// Live hiders keyed by the actor's Unity instance ID; an entry exists only while that
        /// actor is being hidden, and RestoreHider restores the hider before removing it.
        /// </summary>
        private readonly Dictionary<int, TeammateHider> _hiders = new Dictionary<int, TeammateHider>();
        /// <summary>
        /// Reused buffer of IDs to drop, needed because RestoreHider removes from _hiders and a
        /// dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private readonly List<int> _staleHiderIds = new List<int>();
        /// <summary>
        /// Footstep players disabled per actor ID, paired with each player's enabled state as first
        /// seen, so unmuting turns back on only what was on before.
        /// </summary>
        private readonly Dictionary<int, List<FootstepAudioPlayer>> _mutedFootsteps = new Dictionary<int, List<FootstepAudioPlayer>>();
        private readonly Dictionary<FootstepAudioPlayer, bool> _footstepOriginalEnabled = new Dictionary<FootstepAudioPlayer, bool>();
        private readonly List<int> _staleFootstepIds = new List<int>();
        private HarmonyLib.Harmony _harmony;
        private GameObject _panelObject;
        private float _nextTick;
        private bool _panelOpen;
        private bool _captureBefore;
        private int _loggedErrors;
        private Key _panelKey = Key.F9;

        /// <summary>
        /// Looked up by reflection with public and non-public flags; GetProperty yields null if the
        /// property is absent, and both users then fall back to null or false.
        /// </summary>
        private static readonly PropertyInfo HubCameramanProperty = typeof(Hub).GetProperty(
            "cameraman",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        private static readonly PropertyInfo HubInputmanProperty = typeof(Hub).GetProperty(
            "inputman",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        public override void OnInitializeMelon()
        {
            Instance = this;
            // Preferences must exist before ParsePanelKey reads ToggleKey; the save afterwards
            // writes the created entries to the preferences file.
            ModPreferences.Initialize();
            ParsePanelKey();
            MelonPreferences.Save();

            // The panel lives on its own GameObject kept across scene loads, so it survives level
            // changes.
            _panelObject = new GameObject("InvisibleTeammates_SettingsPanel");
            UnityEngine.Object.DontDestroyOnLoad(_panelObject);
            _panelObject.AddComponent<SettingsPanel>();

            _harmony = new HarmonyLib.Harmony("com.invisibleteammates.mimesis");
            // Only the input-capture prefix is patched, and UnpatchSelf removes it on
            // deinitialize.
            _harmony.PatchAll(typeof(InputCapturePatch));

            if (TeammateHider.HasMissingReflectionTargets)
            {
                LoggerInstance.Warning("Some private game fields were not found (game update?). Body/inventory hiding still works; nameplate hiding may be limited.");
            }

            LoggerInstance.Msg("Invisible Teammates v1.1.0 loaded. Press F9 to open the settings panel.");
        }

        public override void OnUpdate()
        {
            HandlePanelHotkey();

            if (_panelOpen)
            {
                // Fight the game re-locking the cursor for gameplay every frame.
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }

            if (ModPreferences.Enabled.Value)
            {
                // Runs every frame rather than on the 0.2 s tick, and only touches actors that
                // already have a hider.
                ReassertBodyHidden();
            }

            if (Time.unscaledTime < _nextTick)
            {
                return;
            }

            // Throttle: with unscaledTime at 10.05 the next Tick runs no earlier than 10.25;
            // unscaled time keeps the rate independent of the game's time scale.
            _nextTick = Time.unscaledTime + 0.2f;

            try
            {
                Tick();
            }
            catch (Exception exception)
            {
                // The post-increment logs the first five exceptions (counter 0 to 4) and swallows
                // later ones; the throttle has already advanced, so a failing Tick is retried next
                // interval.
                if (_loggedErrors++ < 5)
                {
                    LoggerInstance.Warning("[InvisibleTeammates] Tick exception: " + exception);
                }
            }
        }

        public override void OnDeinitializeMelon()
        {
            RestoreAll();

            if (_panelObject != null)
            {
                UnityEngine.Object.Destroy(_panelObject);
            }

            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }

        private void Tick()
        {
            // Without a main scene object there are no actors to track, so every hidden object is
            // put back.
            GameMainBase main = Hub.Main;
            if (main == null)
            {
                RestoreAll();
                return;
            }

            bool enabled = ModPreferences.Enabled.Value;
            // Teammates (players that are not the local avatar) and AI mimics are both
            // valid hiding targets. Normal monsters never qualify.
            bool hideTeammates = enabled && ModPreferences.HideTeammates.Value;
            bool hideMimics = enabled && ModPreferences.HideMimics.Value;

            // Optional: dungeon only. Electric cart and maintenance stay vanilla.
            if (enabled && ModPreferences.HideOnlyInDungeon.Value &&
                !(main is GamePlayScene))
            {
                hideTeammates = false;
                hideMimics = false;
            }

            // While you are dead the game camera detaches to spectate a teammate.
            // Restoring teammates for that mode means your spectate target
            // is never hidden.
            if (enabled &&
                ModPreferences.ShowTeammatesWhileSpectating.Value &&
                IsSpectating())
            {
                hideTeammates = false;
                hideMimics = false;
            }

            // IDs seen this pass; any hider whose ID is missing belongs to an actor that has left
            // the map.
            HashSet<int> seen = new HashSet<int>();

            foreach (KeyValuePair<int, ProtoActor> kvp in main.GetProtoActorMap())
            {
                ProtoActor actor = kvp.Value;
                if (actor == null)
                {
                    continue;
                }

                int id = actor.GetInstanceID();
                seen.Add(id);

                // The local avatar is never hidden; restoring here also clears a stale hider held
                // under the same ID.
                if (actor.AmIAvatar())
                {
                    RestoreHider(id);
                    continue;
                }

                bool isMimic = actor.IsMimic();
                // Example: with hideTeammates true and hideMimics false, a non-mimic player is
                // hidden, while a mimic falls to the else branch and is restored.
                bool want = (hideTeammates && actor.IsPlayer() && !isMimic) ||
                            (hideMimics && isMimic);

                if (want)
                {
                    TeammateHider hider;
                    // A destroyed actor compares equal to null under Unity's object rules, so a
                    // fresh hider is built when the stored one points at a dead actor.
                    if (!_hiders.TryGetValue(id, out hider) || hider.Actor == null)
                    {
                        hider = new TeammateHider(actor);
                        _hiders[id] = hider;
                    }

                    // Hide is called every tick, so changes to the nameplate, held item and
                    // flashlight options apply within one interval.
                    hider.Hide(
                        ModPreferences.HideNameplates.Value,
                        ModPreferences.HideHeldItems.Value,
                        ModPreferences.HideFlashlight.Value);
                }
                else
                {
                    RestoreHider(id);
                }
            }

            // IDs are collected first and restored afterwards because RestoreHider removes entries
            // from _hiders.
            _staleHiderIds.Clear();
            foreach (KeyValuePair<int, TeammateHider> kvp in _hiders)
            {
                if (!seen.Contains(kvp.Key) || kvp.Value.Actor == null)
                {
                    _staleHiderIds.Add(kvp.Key);
                }
            }

            for (int i = 0; i < _staleHiderIds.Count; i++)
            {
                RestoreHider(_staleHiderIds[i]);
            }

            // hideMimics arrives already cleared by the dungeon and spectating rules above.
            UpdateFootsteps(main, enabled, hideMimics);
        }

        private void UpdateFootsteps(GameMainBase main, bool enabled, bool hideMimics)
        {
            // The dungeon-only rule is evaluated again here because this flag is built from the
            // preferences rather than from Tick's locals.
            bool muteFootsteps =
                enabled &&
                ModPreferences.HideFootsteps.Value &&
                (!ModPreferences.HideOnlyInDungeon.Value || main is GamePlayScene);

            HashSet<int> seen = new HashSet<int>();
            foreach (KeyValuePair<int, ProtoActor> kvp in main.GetProtoActorMap())
            {
                ProtoActor actor = kvp.Value;
                if (actor == null || actor.AmIAvatar())
                {
                    continue;
                }

                bool isMimic = actor.IsMimic();
                // Candidates are non-mimic players, plus mimics only when hideMimics is true;
                // skipped actors are not added to seen, so any earlier mute for them is undone
                // below.
                if (!(actor.IsPlayer() && !isMimic) && !(hideMimics && isMimic))
                {
                    continue;
                }

                int id = actor.GetInstanceID();
                seen.Add(id);

                if (muteFootsteps)
                {
                    MuteFootsteps(actor, id);
                }
                else
                {
                    UnmuteFootsteps(id);
                }
            }

            _staleFootstepIds.Clear();
            foreach (KeyValuePair<int, List<FootstepAudioPlayer>> kvp in _mutedFootsteps)
            {
                if (!seen.Contains(kvp.Key))
                {
                    _staleFootstepIds.Add(kvp.Key);
                }
            }

            for (int i = 0; i < _staleFootstepIds.Count; i++)
            {
                UnmuteFootsteps(_staleFootstepIds[i]);
            }
        }

        /// <summary>
        /// Disables every FootstepAudioPlayer under the actor, including ones on inactive children,
        /// and records each player once under the actor's ID.
        /// </summary>
        private void MuteFootsteps(ProtoActor actor, int id)
        {
            List<FootstepAudioPlayer> players;
            if (!_mutedFootsteps.TryGetValue(id, out players))
            {
                players = new List<FootstepAudioPlayer>();
                _mutedFootsteps[id] = players;
            }

            FootstepAudioPlayer[] found =
                actor.GetComponentsInChildren<FootstepAudioPlayer>(true);
            for (int i = 0; i < found.Length; i++)
            {
                FootstepAudioPlayer player = found[i];
                if (player == null)
                {
                    continue;
                }

                // The original state is stored only the first time a player is met; on later ticks
                // it would otherwise be recorded as false after this method disabled it.
                if (!_footstepOriginalEnabled.ContainsKey(player))
                {
                    _footstepOriginalEnabled[player] = player.enabled;
                    players.Add(player);
                }

                if (player.enabled)
                {
                    // Disabling the component silences its step sounds.
                    player.enabled = false;
                }
            }
        }

        /// <summary>
        /// Re-enables only players that were enabled when first recorded and are still disabled,
        /// then forgets them and the actor entry; destroyed players are skipped.
        /// </summary>
        private void UnmuteFootsteps(int id)
        {
            List<FootstepAudioPlayer> players;
            if (!_mutedFootsteps.TryGetValue(id, out players))
            {
                return;
            }

            for (int i = 0; i < players.Count; i++)
            {
                FootstepAudioPlayer player = players[i];
                bool originalEnabled;
                if (player != null &&
                    _footstepOriginalEnabled.TryGetValue(player, out originalEnabled) &&
                    originalEnabled &&
                    !player.enabled)
                {
                    player.enabled = true;
                }
            }

            for (int i = 0; i < players.Count; i++)
            {
                if (players[i] != null)
                {
                    _footstepOriginalEnabled.Remove(players[i]);
                }
            }

            _mutedFootsteps.Remove(id);
        }

        private void RestoreHider(int id)
        {
            TeammateHider hider;
            if (_hiders.TryGetValue(id, out hider))
            {
                hider.Restore();
                _hiders.Remove(id);
            }
        }

        /// <summary>
        /// Restores every hider and footstep mute. The key list is copied because UnmuteFootsteps
        /// removes from _mutedFootsteps inside the loop; the final clears drop records whose
        /// players were destroyed.
        /// </summary>
        private void RestoreAll()
        {
            foreach (KeyValuePair<int, TeammateHider> kvp in _hiders)
            {
                kvp.Value.Restore();
            }

            _hiders.Clear();

            List<int> footstepIds = new List<int>(_mutedFootsteps.Keys);
            for (int i = 0; i < footstepIds.Count; i++)
            {
                UnmuteFootsteps(footstepIds[i]);
            }

            _mutedFootsteps.Clear();
            _footstepOriginalEnabled.Clear();
        }

        private void HandlePanelHotkey()
        {
            // Key.None is stored when ToggleKey is blank or unparseable, and disables the hotkey.
            if (_panelKey == Key.None)
            {
                return;
            }

            // Keyboard.current is null when no keyboard device is present.
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            KeyControl control = keyboard[_panelKey];
            if (control == null || !control.wasPressedThisFrame)
            {
                return;
            }

            TogglePanel();
        }

        private void TogglePanel()
        {
            if (_panelOpen)
            {
                ClosePanel();
            }
            else
            {
                OpenPanel();
            }
        }

        private void OpenPanel()
        {
            _panelOpen = true;

            InputManager input = GetInputManager();
            // Read before IsOpen is set, while the IsCapturing prefix still lets the game answer.
            _captureBefore = input != null && input.IsCapturing();
            SettingsPanel.IsOpen = true;
            if (input != null)
            {
                // Tells the game we are not capturing input for gameplay.
                input.SetCapturing(false);
            }

            // The cursor is freed at once; OnUpdate and the panel keep reasserting it while open.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        internal void ClosePanel()
        {
            // The guard makes a second close, for example the button and then the hotkey, a no-op.
            if (!_panelOpen)
            {
                return;
            }

            _panelOpen = false;
            SettingsPanel.IsOpen = false;

            InputManager input = GetInputManager();
            if (input != null)
            {
                // Restores the capture state saved at open time: if gameplay had input captured,
                // capture is turned back on and the cursor is hidden and locked, otherwise it
                // stays visible and unlocked.
                input.SetCapturing(_captureBefore);
            }

            Cursor.visible = !_captureBefore;
            if (_captureBefore)
            {
                Cursor.lockState = CursorLockMode.Locked;
            }

            // Panel edits take effect immediately but are persisted only here.
            MelonPreferences.Save();
        }

        /// <summary>
        /// Reaches the hub's input manager through reflection; returns null if the hub, the
        /// property or a matching value is missing.
        /// </summary>
        private static InputManager GetInputManager()
        {
            Hub hub = Hub.s;
            if (hub == null || HubInputmanProperty == null)
            {
                return null;
            }

            return HubInputmanProperty.GetValue(hub, null) as InputManager;
        }

        /// <summary>
        /// True only when the camera manager reports spectator mode; a missing hub, property or
        /// manager counts as not spectating.
        /// </summary>
        private static bool IsSpectating()
        {
            Hub hub = Hub.s;
            if (hub == null || HubCameramanProperty == null)
            {
                return false;
            }

            CameraManager camera = HubCameramanProperty.GetValue(hub, null) as CameraManager;
            return camera != null && camera.IsSpectatorMode;
        }

        // Re-applied every frame so hidden bodies stay hidden.
        private void ReassertBodyHidden()
        {
            foreach (KeyValuePair<int, TeammateHider> kvp in _hiders)
            {
                kvp.Value.ReassertBodyHidden();
            }
        }

        internal void ParsePanelKey()
        {
            // Parsing ignores case and rejects Key.None; for example "f10" yields F10.
            string value = ModPreferences.ToggleKey.Value;
            if (string.IsNullOrWhiteSpace(value))
            {
                _panelKey = Key.None;
                return;
            }

            string name = value.Trim();
            Key key;
            if (Enum.TryParse(name, true, out key) && key != Key.None)
            {
                _panelKey = key;
                return;
            }

            // Tolerate a couple of forms players commonly configure.
            string alternate = name
                .Replace("BackQuote", "Backquote")
                .Replace("Alpha", "Digit");
            // Example: "Alpha1" fails the first parse, becomes "Digit1" and then succeeds.
            if (Enum.TryParse(alternate, true, out key) && key != Key.None)
            {
                _panelKey = key;
                return;
            }

            // On failure the hotkey is disabled rather than left at its previous value.
            LoggerInstance.Warning("Unrecognized ToggleKey \"" + value +
                "\". Use Input System Key names (F9, F10, LeftAlt, Backquote, KeyA). Panel hotkey disabled.");
            _panelKey = Key.None;
        }

    }

    // Reports that the game is not capturing input while our panel is open,
    // so nothing re-locks the cursor.
    [HarmonyPatch(typeof(InputManager), "IsCapturing")]
    internal static class InputCapturePatch
    {
        /// <summary>
        /// Returning true runs the game's IsCapturing unchanged; while the panel is open the
        /// original is skipped and false is reported instead.
        /// </summary>
        private static bool Prefix(ref bool __result)
        {
            if (!SettingsPanel.IsOpen)
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

}
