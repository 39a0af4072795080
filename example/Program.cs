// Example host: does the loader's, engine's and game's part over the stand-ins in stubs/ and runs
// a session typed on standard input, one command a line (see README).
using System;
using System.Collections.Generic;
using System.Globalization;
using InvisibleTeammates;
using MelonLoader;
using Mimic.Actors;
using Mimic.Animation;
using Mimic.InputSystem;
using UnityEngine;
using UnityEngine.InputSystem;

// Builds a camera, an input manager that starts out capturing and the Hub holding both, loads the
// mod, then turns each typed line into one action on the world. Actors sit in two dictionaries:
// one keyed by the typed name for commands, and one keyed by instance id that every scene command
// hands to the new scene. Spawn and remove keep the two in step. Only press, click and wait
// advance time, through host.Frame, which runs the mod's OnUpdate before the engine frame; show
// prints without running a frame.
const float FrameTime = 1f / 60f;
Dictionary<int, ProtoActor> actorMap = new Dictionary<int, ProtoActor>();
Dictionary<string, ProtoActor> actors = new Dictionary<string, ProtoActor>();
CameraManager camera = new CameraManager();
InputManager input = new GameObject("Hub").AddComponent<InputManager>();
input.SetCapturing(true);
Hub.s = new Hub(camera, input);
MelonHost host = MelonHost.Load(typeof(InvisibleTeammatesMod).Assembly);

string line;
while ((line = Console.ReadLine()) != null)
{
    // Splits into at most two pieces, the command and the rest of the line: "spawn bob player"
    // gives "spawn" and "bob player", and the rest is split again into parts "bob" and "player".
    string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#"))
    {
        continue;
    }

    string argument = words.Length > 1 ? words[1].Trim() : "";
    string[] parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    ActorKind kind;
    Key key;
    float seconds;
    // The kind is matched ignoring case, so "Mimic" and "mimic" both spawn a mimic; spawn with any
    // other number of parts falls through to unknown command.
    if (words[0] == "spawn" && parts.Length == 2 && Enum.TryParse(parts[1], true, out kind))
    {
        ProtoActor actor = ProtoActor.Spawn(parts[0], kind);
        actors[parts[0]] = actor;
        actorMap[actor.GetInstanceID()] = actor;
    }
    else if ((words[0] == "remove" || words[0] == "reveal") && !actors.ContainsKey(argument))
    {
        Console.WriteLine("unknown actor: " + argument);
    }
    else if (words[0] == "remove")
    {
        UnityEngine.Object.Destroy(actors[argument].gameObject);
        actorMap.Remove(actors[argument].GetInstanceID());
        actors.Remove(argument);
    }
    else if (words[0] == "reveal")
    {
        Renderer[] renderers = actors[argument].GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            renderers[i].enabled = true;
        }
    }
    else if (words[0] == "scene" && (argument == "dungeon" || argument == "tram" || argument == "none"))
    {
        Hub.Main = argument == "dungeon" ? new GamePlayScene(actorMap) : argument == "tram" ? new GameMainBase(actorMap) : null;
    }
    else if (words[0] == "spectate" && (argument == "on" || argument == "off"))
    {
        camera.IsSpectatorMode = argument == "on";
    }
    else if (words[0] == "press" && Enum.TryParse(argument, true, out key))
    {
        // A press is followed by exactly one frame, and RunFrame ends by calling
        // Keyboard.current.Release.
        Keyboard.current.Press(key);
        host.Frame(FrameTime);
    }
    else if (words[0] == "click" && argument.Length > 0)
    {
        // The first button drawn in this frame whose text contains the argument takes the click;
        // RunFrame clears it at the end, so a click that matches no button is dropped.
        EngineHost.Click(argument);
        host.Frame(FrameTime);
    }
    else if (words[0] == "wait" && float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
    {
        // Runs frames until the summed time reaches the argument: "wait 0.04" runs three frames
        // (0, 1/60 and 2/60 are below 0.04), and zero or a negative number runs none.
        for (float waited = 0f; waited < seconds; waited += FrameTime)
        {
            host.Frame(FrameTime);
        }
    }
    else if (words[0] == "show")
    {
        Show();
    }
    else
    {
        Console.WriteLine("unknown command: " + line.Trim());
    }
}

host.Unload();
// One more engine frame, so the panel object destroyed on unload is gone from the screen.
EngineHost.RunFrame(FrameTime);
Show();

void Show()
{
    string scene = Hub.Main == null ? "none" : Hub.Main is GamePlayScene ? "dungeon" : "tram";
    // The panel counts as open when any Label or Button was drawn in the last frame.
    bool panelOpen = EngineHost.Drawn.Count > 0;
    Console.WriteLine("t=" + Time.unscaledTime.ToString("0.00", CultureInfo.InvariantCulture) + "s scene=" + scene +
        " spectating=" + camera.IsSpectatorMode + " panel=" + (panelOpen ? "open" : "closed") +
        " cursor=" + (Cursor.visible ? "visible" : "hidden") + "/" + Cursor.lockState + " captured=" + input.IsCapturing());
    foreach (KeyValuePair<string, ProtoActor> kvp in actors)
    {
        ProtoActor shown = kvp.Value;
        // Checked in this order, so an actor for which several of these hold gets the first name.
        string kindName = shown.AmIAvatar() ? "avatar" : shown.IsMimic() ? "mimic" : shown.IsPlayer() ? "player" : "monster";
        Console.WriteLine("  " + kvp.Key + " (" + kindName + "):" +
            " body " + OnOff(shown.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].enabled) +
            ", item " + OnOff(shown.GetComponentsInChildren<MeshRenderer>(true)[0].enabled) +
            ", flashlight " + OnOff(shown.GetComponentsInChildren<Light>(true)[0].enabled) +
            ", footsteps " + OnOff(shown.GetComponentsInChildren<FootstepAudioPlayer>(true)[0].enabled) +
            ", nameplate " + OnOff(shown.transform.Find("Nameplate").gameObject.activeSelf) +
            ", speaking icon " + OnOff(shown.transform.Find("SpeakingIcon").gameObject.activeSelf) +
            ", prompt " + OnOff(shown.transform.Find("InteractionPrompt").gameObject.activeSelf));
    }

    if (panelOpen)
    {
        Console.WriteLine("  panel: " + string.Join(" | ", EngineHost.Drawn));
    }
}

static string OnOff(bool on)
{
    return on ? "on" : "off";
}
