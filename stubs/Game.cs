// Stand-in for the game's classes that the mod reads: the hub and its managers, the scenes with
// their actor map, actors and their footstep players. It spawns actors with the parts the game
// gives them; nothing is rendered or played.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mimic.Actors;
using Mimic.InputSystem;
using UnityEngine;

public sealed class Hub
{
    public static Hub s;
    public static GameMainBase Main;

    public Hub(CameraManager cameraman, InputManager inputman)
    {
        this.cameraman = cameraman;
        this.inputman = inputman;
    }

    private CameraManager cameraman { get; }
    private InputManager inputman { get; }
}

public sealed class CameraManager
{
    public bool IsSpectatorMode { get; set; }
}

/// <summary>
/// A scene outside the dungeon, such as the tram. The actor map is handed in so that actors stay
/// when the scene changes.
/// </summary>
public class GameMainBase
{
    private readonly Dictionary<int, ProtoActor> _actors;

    public GameMainBase(Dictionary<int, ProtoActor> actors)
    {
        _actors = actors;
    }

    public Dictionary<int, ProtoActor> GetProtoActorMap()
    {
        return _actors;
    }
}

public sealed class GamePlayScene : GameMainBase
{
    public GamePlayScene(Dictionary<int, ProtoActor> actors) : base(actors)
    {
    }
}

namespace Mimic.InputSystem
{
    public sealed class InputManager : MonoBehaviour
    {
        private bool _capturing;

        /// <summary>
        /// Never inlined, so that a Harmony patch on it reaches every caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsCapturing()
        {
            return _capturing;
        }

        public void SetCapturing(bool capturing)
        {
            _capturing = capturing;
        }

        /// <summary>
        /// While input is captured for gameplay, the cursor is locked and hidden every frame.
        /// </summary>
        private void Update()
        {
            if (IsCapturing())
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
        }
    }
}

namespace Mimic.Animation
{
    /// <summary>
    /// Plays an actor's step sounds in the game; here there is no audio, only its enabled state.
    /// </summary>
    public sealed class FootstepAudioPlayer : MonoBehaviour
    {
    }
}

namespace Mimic.Actors
{
    public enum ActorKind
    {
        Avatar,
        Player,
        Mimic,
        Monster
    }

    public sealed class ProtoActor : MonoBehaviour
    {
        private ActorKind _kind;
        private GameObject _nameplate;
        private GameObject _speakingIcon;
        private GameObject _interactionPrompt;

        public bool AmIAvatar()
        {
            return _kind == ActorKind.Avatar;
        }

        public bool IsPlayer()
        {
            return _kind == ActorKind.Avatar || _kind == ActorKind.Player;
        }

        public bool IsMimic()
        {
            return _kind == ActorKind.Mimic;
        }

        /// <summary>
        /// Builds an actor with a body model, a held item, a flashlight, a footstep player and the
        /// head-up objects Nameplate, SpeakingIcon and InteractionPrompt.
        /// </summary>
        public static ProtoActor Spawn(string name, ActorKind kind)
        {
            GameObject root = new GameObject(name);
            ProtoActor actor = root.AddComponent<ProtoActor>();
            actor._kind = kind;
            root.AddComponent<Mimic.Animation.FootstepAudioPlayer>();
            AddChild(root, "Body").AddComponent<SkinnedMeshRenderer>();
            AddChild(root, "HeldItem").AddComponent<MeshRenderer>();
            AddChild(root, "Flashlight").AddComponent<Light>();
            actor._nameplate = AddChild(root, "Nameplate");
            actor._speakingIcon = AddChild(root, "SpeakingIcon");
            actor._interactionPrompt = AddChild(root, "InteractionPrompt");
            return actor;
        }

        private static GameObject AddChild(GameObject parent, string name)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }
    }
}
