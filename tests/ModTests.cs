/*
 * Checks the mod end to end by running it through MelonHost frames against a hub, a dungeon scene
 * and actors spawned into the id map that scene is given. Press sets a key and runs one frame,
 * Click names a panel button and runs one frame, and Toggle flips one row through the panel.
 * Assertions then read actor parts, the text drawn by OnGUI, cursor and capture state, the
 * preferences file and the console output captured in _log. After a setting changes the tests wait
 * a whole Tick, but after a body is turned back on from outside only one Frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using Mimic.Actors;
using Mimic.Animation;
using Mimic.InputSystem;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The mod keeps static state (preferences, the panel's IsOpen, Hub.s, the keyboard).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InvisibleTeammates.Tests
{
    /// <summary>
    /// Each test starts from no preferences file and a fresh world: a dungeon, input captured for
    /// gameplay, and the mod loaded as the loader loads it. It ends with the mod unloaded.
    /// </summary>
    public sealed class ModTests : IDisposable
    {
        private const string PreferencesPath = "UserData/MelonPreferences.cfg";
        private readonly Dictionary<int, ProtoActor> _actorMap = new Dictionary<int, ProtoActor>();
        private readonly CameraManager _camera = new CameraManager();
        private readonly InputManager _input = new GameObject("Hub").AddComponent<InputManager>();
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private MelonHost _host;

        public ModTests()
        {
            // Created first because File.Delete throws when the folder is missing, though not when
            // only the file is.
            Directory.CreateDirectory("UserData");
            File.Delete(PreferencesPath);
            // Redirected before the load, so the mod's load message lands in _log for the first
            // test to find.
            Console.SetOut(_log);
            _input.SetCapturing(true);
            Hub.s = new Hub(_camera, _input);
            // The scene is given the same dictionary that Spawn later adds actors to.
            Hub.Main = new GamePlayScene(_actorMap);
            _host = MelonHost.Load(typeof(InvisibleTeammatesMod).Assembly);
        }

        public void Dispose()
        {
            _host.Unload();
            // The hub's input object and every spawned actor are destroyed so none of this test's
            // behaviours run in the next one.
            UnityEngine.Object.Destroy(_input.gameObject);
            foreach (KeyValuePair<int, ProtoActor> kvp in _actorMap)
            {
                UnityEngine.Object.Destroy(kvp.Value.gameObject);
            }

            // A zero-length frame sends OnDestroy to the destroyed behaviours and drops them from
            // the engine's list without moving Time.unscaledTime on.
            EngineHost.RunFrame(0f);
            Console.SetOut(_console);
        }

        [Fact]
        public void LoadSavesTheTenEntriesAndReadsSavedValuesBack()
        {
            // The constructor deleted any earlier file, so this one was written when the mod
            // loaded.
            string saved = File.ReadAllText(PreferencesPath);
            string[] keys = { "Enabled", "HideTeammates", "HideNameplates", "HideHeldItems", "HideFootsteps", "HideMimics", "HideFlashlight", "ShowTeammatesWhileSpectating", "HideOnlyInDungeon", "ToggleKey" };
            for (int i = 0; i < keys.Length; i++)
            {
                Assert.Contains(keys[i] + " = ", saved);
            }

            Assert.Contains("Invisible Teammates v1.1.0 loaded", _log.ToString());
            Assert.DoesNotContain("Warning", _log.ToString());

            // The reloaded file holds only this key, so every other entry takes its default; a
            // player's body then stays shown after one frame.
            Reload("HideTeammates = false");
            ProtoActor player = Spawn(ActorKind.Player);
            Frame();
            Assert.True(Part<SkinnedMeshRenderer>(player).enabled);
        }

        [Fact]
        public void BodiesOfOtherPlayersAreHiddenInASessionOnly()
        {
            ProtoActor avatar = Spawn(ActorKind.Avatar);
            ProtoActor player = Spawn(ActorKind.Player);
            ProtoActor monster = Spawn(ActorKind.Monster);
            Frame();
            // Only another player's body is hidden by default; the avatar and monsters keep
            // theirs.
            Assert.False(Part<SkinnedMeshRenderer>(player).enabled);
            Assert.True(Part<SkinnedMeshRenderer>(avatar).enabled);
            Assert.True(Part<SkinnedMeshRenderer>(monster).enabled);

            // With no scene the body comes back within one tick, and it does the same with the
            // 看见队友模型 row flipped or with the mod switched off through the 启用 Mod row.
            Hub.Main = null;
            Tick();
            Assert.True(Part<SkinnedMeshRenderer>(player).enabled);
            Hub.Main = new GamePlayScene(_actorMap);
            Toggle("看见队友模型");
            Tick();
            Assert.True(Part<SkinnedMeshRenderer>(player).enabled);
            Toggle("看见队友模型");
            Toggle("启用 Mod");
            Tick();
            Assert.True(Part<SkinnedMeshRenderer>(player).enabled);
            Toggle("启用 Mod");
            Tick();
            Assert.False(Part<SkinnedMeshRenderer>(player).enabled);

            // Once the id leaves the map, the actor's body is given back within a tick.
            _actorMap.Remove(player.GetInstanceID());
            Tick();
            Assert.True(Part<SkinnedMeshRenderer>(player).enabled);
        }

        [Fact]
        public void BodyTurnedBackOnByTheGameIsOffAfterTheNextFrame()
        {
            ProtoActor player = Spawn(ActorKind.Player);
            Frame();
            // Turned back on from outside the mod; a single frame, not a whole tick, is enough for
            // the mod to hide it again.
            Part<SkinnedMeshRenderer>(player).enabled = true;
            Frame();
            Assert.False(Part<SkinnedMeshRenderer>(player).enabled);
        }

        [Fact]
        public void NameplatesAreHiddenWhileHideNameplates()
        {
            ProtoActor player = Spawn(ActorKind.Player);
            Frame();
            Assert.False(HeadUp(player, "Nameplate") || HeadUp(player, "SpeakingIcon") || HeadUp(player, "InteractionPrompt"));
            Toggle("看见队友名字");
            Tick();
            Assert.True(HeadUp(player, "Nameplate") && HeadUp(player, "SpeakingIcon") && HeadUp(player, "InteractionPrompt"));
        }

        [Fact]
        public void HeldItemsAreHiddenWhileHideHeldItems()
        {
            ProtoActor player = Spawn(ActorKind.Player);
            Frame();
            Assert.False(Part<MeshRenderer>(player).enabled);
            Toggle("看见队友手持物品");
            Tick();
            Assert.True(Part<MeshRenderer>(player).enabled);
            Assert.False(Part<SkinnedMeshRenderer>(player).enabled);
        }

        [Fact]
        public void FlashlightIsHiddenOnlyWhileHideFlashlight()
        {
            ProtoActor player = Spawn(ActorKind.Player);
            Frame();
            Assert.True(Part<Light>(player).enabled);
            Toggle("看见队友手电光");
            Tick();
            Assert.False(Part<Light>(player).enabled);
        }

        [Fact]
        public void MimicsAreHiddenOnlyWhileHideMimicsAndMonstersNever()
        {
            ProtoActor mimic = Spawn(ActorKind.Mimic);
            ProtoActor monster = Spawn(ActorKind.Monster);
            Frame();
            Assert.True(Part<SkinnedMeshRenderer>(mimic).enabled);
            Toggle("看见伪人");
            Tick();
            Assert.False(Part<SkinnedMeshRenderer>(mimic).enabled);
            Assert.True(Part<SkinnedMeshRenderer>(monster).enabled);
        }

        [Fact]
        public void FootstepsOfPlayersAndHiddenMimicsAreMutedWhileHideFootsteps()
        {
            ProtoActor player = Spawn(ActorKind.Player);
            ProtoActor mimic = Spawn(ActorKind.Mimic);
            ProtoActor monster = Spawn(ActorKind.Monster);
            Frame();
            // A player's footsteps are muted by default and a mimic's only once mimics are hidden;
            // flipping 听见队友 gives both back.
            Assert.False(Part<FootstepAudioPlayer>(player).enabled);
            Assert.True(Part<FootstepAudioPlayer>(mimic).enabled);
            Toggle("看见伪人");
            Tick();
            Assert.False(Part<FootstepAudioPlayer>(mimic).enabled);
            Assert.True(Part<FootstepAudioPlayer>(monster).enabled);
            Toggle("听见队友");
            Tick();
            Assert.True(Part<FootstepAudioPlayer>(player).enabled && Part<FootstepAudioPlayer>(mimic).enabled);
        }

        [Fact]
        public void DungeonOnlyHidesAndMutesNothingOutsideTheDungeon()
        {
            ProtoActor player = Spawn(ActorKind.Player);
            Toggle("仅地牢内生效");
            // With the dungeon-only row flipped, a GameMainBase scene hides and mutes nothing,
            // while a GamePlayScene does both again within a tick.
            Hub.Main = new GameMainBase(_actorMap);
            Tick();
            Assert.True(Part<SkinnedMeshRenderer>(player).enabled && Part<FootstepAudioPlayer>(player).enabled);
            Hub.Main = new GamePlayScene(_actorMap);
            Tick();
            Assert.False(Part<SkinnedMeshRenderer>(player).enabled || Part<FootstepAudioPlayer>(player).enabled);
        }

        [Fact]
        public void HiddenActorsAreShownWhileSpectating()
        {
            ProtoActor player = Spawn(ActorKind.Player);
            Frame();
            _camera.IsSpectatorMode = true;
            Tick();
            Assert.True(Part<SkinnedMeshRenderer>(player).enabled);
            _camera.IsSpectatorMode = false;
            Tick();
            Assert.False(Part<SkinnedMeshRenderer>(player).enabled);
        }

        [Fact]
        public void HotkeyFreesTheCursorAndGivesCaptureBackAndSaves()
        {
            Frame();
            Press(Key.F9);
            // The panel is drawn in the same frame as the F9 press, F9 being the toggle key when
            // nothing is saved.
            Assert.NotEmpty(EngineHost.Drawn);
            // The game captures input again while the panel is open.
            _input.SetCapturing(true);
            Frame();
            Assert.False(_input.IsCapturing());
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            Click("看见伪人");
            // The click saves the file within its own frame, before the panel is closed; closing
            // hands capture back, hides and locks the cursor, and saves again.
            Assert.Contains("HideMimics = false", File.ReadAllText(PreferencesPath));
            Press(Key.F9);
            Assert.Empty(EngineHost.Drawn);
            Assert.True(_input.IsCapturing());
            Assert.False(Cursor.visible);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.Contains("HideMimics = true", File.ReadAllText(PreferencesPath));
        }

        [Fact]
        public void PanelRowsFlipSettingsAndButtonsResetAndClose()
        {
            Reload("ToggleKey = \"F10\"");
            Press(Key.F10);
            Assert.Contains("Invisible Teammates", EngineHost.Drawn);
            Assert.Contains("真人队友", EngineHost.Drawn);
            // An off row is drawn as a button with the ✗ mark and an on row with the ✓ mark,
            // rich-text colour tags included.
            Assert.Contains("[<color=#8892A4>✗</color>   看见队友模型]", EngineHost.Drawn);
            Click("看见队友模型");
            Frame();
            Assert.Contains("[<color=#79E0A3>✓</color>   看见队友模型]", EngineHost.Drawn);

            Click("恢复默认");
            Frame();
            // 恢复默认 resets every entry, ToggleKey included, and saves, so the close button then
            // names F9.
            Assert.Contains("[<color=#8892A4>✗</color>   看见队友模型]", EngineHost.Drawn);
            Assert.Contains("ToggleKey = \"F9\"", File.ReadAllText(PreferencesPath));
            Click("关闭 (F9)");
            Frame();
            Assert.Empty(EngineHost.Drawn);
            Press(Key.F9);
            Assert.NotEmpty(EngineHost.Drawn);
            // Closed again because the panel's IsOpen is static and would carry into the next
            // test.
            Press(Key.F9);
        }

        [Fact]
        public void UnloadShowsAndUnmutesAllAndRemovesPanelAndPatch()
        {
            ProtoActor player = Spawn(ActorKind.Player);
            Frame();
            Press(Key.F9);
            _host.Unload();
            // Unload gives every part back at once, with no frame in between, even though the
            // panel was open.
            Assert.True(Part<SkinnedMeshRenderer>(player).enabled && Part<FootstepAudioPlayer>(player).enabled && HeadUp(player, "Nameplate"));
            _input.SetCapturing(true);
            Frame();
            Assert.True(_input.IsCapturing());
            // After unload the mod no longer takes capture or draws, even though the game captured
            // input again.
            Assert.Empty(EngineHost.Drawn);

            // The panel was still open at unload; a new load opens and closes it again.
            _host = MelonHost.Load(typeof(InvisibleTeammatesMod).Assembly);
            Press(Key.F9);
            Press(Key.F9);
        }

        /// <summary>
        /// The saved key is matched ignoring case and also accepts the BackQuote and Alpha1 names;
        /// an empty value falls back to F9 without a warning, and an unknown name falls back to F9
        /// with one.
        /// </summary>
        [Theory]
        [InlineData("f10", Key.F10, true)]
        [InlineData("BackQuote", Key.Backquote, true)]
        [InlineData("Alpha1", Key.Digit1, true)]
        [InlineData("", Key.F9, false)]
        [InlineData("Nope", Key.F9, false)]
        public void ToggleKeyForms(string toggleKey, Key key, bool opens)
        {
            Reload("ToggleKey = \"" + toggleKey + "\"");
            Press(key);
            Assert.Equal(opens, EngineHost.Drawn.Count > 0);
            Assert.Equal(toggleKey == "Nope", _log.ToString().Contains("[Warning] Unrecognized ToggleKey"));
            // Only a key that opened the panel is pressed again, to close it before the next test.
            if (opens)
            {
                Press(key);
            }
        }

        [Fact]
        public void PartsThatWereOffBeforeStayOffWhenGivenBack()
        {
            ProtoActor player = Spawn(ActorKind.Player);
            Part<MeshRenderer>(player).enabled = false;
            Part<FootstepAudioPlayer>(player).enabled = false;
            player.transform.Find("Nameplate").gameObject.SetActive(false);
            Frame();
            Toggle("看见队友模型");
            Toggle("听见队友");
            Tick();
            Assert.True(Part<SkinnedMeshRenderer>(player).enabled && HeadUp(player, "SpeakingIcon"));
            // Parts that were already off when the mod hid them stay off when it gives them back;
            // the speaking icon, which was on, comes back.
            Assert.False(Part<MeshRenderer>(player).enabled || Part<FootstepAudioPlayer>(player).enabled || HeadUp(player, "Nameplate"));
        }

        [Fact]
        public void ActorDestroyedWhileItsIdStaysInTheMapIsRestored()
        {
            ProtoActor player = Spawn(ActorKind.Player);
            Frame();
            // The held item was dropped before the actor was destroyed.
            MeshRenderer item = Part<MeshRenderer>(player);
            // Detached first, so the item outlives the destroyed actor while the actor's id is
            // still in the map; one tick later the item is on again.
            item.transform.SetParent(null);
            UnityEngine.Object.Destroy(player.gameObject);
            Tick();
            Assert.True(item.enabled);
        }

        [Fact]
        public void ClosingThePanelWhenInputWasNotCapturedLeavesTheCursorFree()
        {
            _input.SetCapturing(false);
            Frame();
            Press(Key.F9);
            Press(Key.F9);
            // Closing gives back the state from before opening, which here is capture off and the
            // cursor free.
            Assert.False(_input.IsCapturing());
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
        }

        private static T Part<T>(ProtoActor actor)
        {
            return actor.GetComponentsInChildren<T>(true)[0];
        }

        private static bool HeadUp(ProtoActor actor, string name)
        {
            return actor.transform.Find(name).gameObject.activeSelf;
        }

        private ProtoActor Spawn(ActorKind kind)
        {
            // The kind's name doubles as the object name, and the actor is added to the map the
            // scene was given.
            ProtoActor actor = ProtoActor.Spawn(kind.ToString(), kind);
            _actorMap[actor.GetInstanceID()] = actor;
            return actor;
        }

        /// <summary>
        /// Unloads the mod, saves one line to its category, and loads it again.
        /// </summary>
        private void Reload(string entry)
        {
            _host.Unload();
            File.WriteAllText(PreferencesPath, "[InvisibleTeammates]\n" + entry + "\n");
            _host = MelonHost.Load(typeof(InvisibleTeammatesMod).Assembly);
        }

        private void Frame()
        {
            _host.Frame(1f / 60f);
        }

        /// <summary>
        /// Thirteen frames always hold one 0.2 s tick.
        /// </summary>
        private void Tick()
        {
            // Thirteen frames come to 13/60 ≈ 0.217 s; twelve would make exactly 0.2 s only up to
            // float rounding.
            for (int i = 0; i < 13; i++)
            {
                Frame();
            }
        }

        private void Press(Key key)
        {
            // RunFrame calls Keyboard.current.Release at the end of this frame.
            Keyboard.current.Press(key);
            Frame();
        }

        private void Click(string text)
        {
            // The first button drawn this frame whose text contains the given text takes the
            // click; if none does, the click is cleared at frame end.
            EngineHost.Click(text);
            Frame();
        }

        /// <summary>
        /// Flips one panel row: opens the panel, clicks the row, closes the panel.
        /// </summary>
        private void Toggle(string row)
        {
            // Assumes the panel is closed and F9 is the toggle key, so tests that change ToggleKey
            // do not call this.
            Press(Key.F9);
            Click(row);
            Press(Key.F9);
        }
    }
}
