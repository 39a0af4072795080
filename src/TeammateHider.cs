using System;
using System.Collections.Generic;
using System.Reflection;
using Mimic.Actors;
using UnityEngine;

namespace InvisibleTeammates
{
    /// <summary>
    /// Hides one actor's parts on this client only. Each part's own state is recorded the first
    /// time it is hidden, so giving it back returns it to that state instead of simply turning it
    /// on.
    /// </summary>
    internal sealed class TeammateHider
    {
        /// <summary>
        /// The private ProtoActor fields holding the nameplate, speaking icon and interaction
        /// prompt. An entry is null if the game has no such field, and that object is then left
        /// alone.
        /// </summary>
        private static readonly FieldInfo[] HeadUpFields =
        {
            FindActorField("_nameplate"),
            FindActorField("_speakingIcon"),
            FindActorField("_interactionPrompt")
        };

        internal static readonly bool HasMissingReflectionTargets = Array.IndexOf(HeadUpFields, null) >= 0;

        private readonly Dictionary<Renderer, bool> _bodies = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Renderer, bool> _items = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Light, bool> _lights = new Dictionary<Light, bool>();
        private readonly Dictionary<GameObject, bool> _headUps = new Dictionary<GameObject, bool>();

        internal TeammateHider(ProtoActor actor)
        {
            Actor = actor;
        }

        internal ProtoActor Actor { get; }

        /// <summary>
        /// Called every tick, so parts that appear later, such as a picked-up item, are caught
        /// within one tick.
        /// </summary>
        internal void Hide(bool hideNameplates, bool hideHeldItems, bool hideFlashlight)
        {
            // Inactive children are included, so a part the game activates later is already off.
            Renderer[] renderers = Actor.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer is SkinnedMeshRenderer)
                {
                    TurnOff(_bodies, renderer, renderer.enabled, SetEnabled);
                }
                else if (hideHeldItems)
                {
                    TurnOff(_items, renderer, renderer.enabled, SetEnabled);
                }
            }

            if (!hideHeldItems)
            {
                GiveBack(_items, SetEnabled);
            }

            if (hideFlashlight)
            {
                Light[] lights = Actor.GetComponentsInChildren<Light>(true);
                for (int i = 0; i < lights.Length; i++)
                {
                    TurnOff(_lights, lights[i], lights[i].enabled, SetEnabled);
                }
            }
            else
            {
                GiveBack(_lights, SetEnabled);
            }

            if (hideNameplates)
            {
                for (int i = 0; i < HeadUpFields.Length; i++)
                {
                    GameObject headUp = HeadUpFields[i] == null ? null : HeadUpFields[i].GetValue(Actor) as GameObject;
                    if (headUp != null)
                    {
                        TurnOff(_headUps, headUp, headUp.activeSelf, SetActive);
                    }
                }
            }
            else
            {
                GiveBack(_headUps, SetActive);
            }
        }

        /// <summary>
        /// Called every frame, because the game may turn a body back on between ticks.
        /// </summary>
        internal void ReassertBodyHidden()
        {
            foreach (KeyValuePair<Renderer, bool> kvp in _bodies)
            {
                if (kvp.Key != null && kvp.Key.enabled)
                {
                    kvp.Key.enabled = false;
                }
            }
        }

        internal void Restore()
        {
            GiveBack(_bodies, SetEnabled);
            GiveBack(_items, SetEnabled);
            GiveBack(_lights, SetEnabled);
            GiveBack(_headUps, SetActive);
        }

        private static FieldInfo FindActorField(string name)
        {
            return typeof(ProtoActor).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }

        /// <summary>
        /// Only the first sight is recorded; later ticks would record the hidden state.
        /// </summary>
        private static void TurnOff<T>(Dictionary<T, bool> recorded, T part, bool state, Action<T, bool> setState)
        {
            if (!recorded.ContainsKey(part))
            {
                recorded[part] = state;
            }

            setState(part, false);
        }

        /// <summary>
        /// Destroyed parts compare equal to null and are skipped.
        /// </summary>
        private static void GiveBack<T>(Dictionary<T, bool> recorded, Action<T, bool> setState) where T : UnityEngine.Object
        {
            foreach (KeyValuePair<T, bool> kvp in recorded)
            {
                if (kvp.Key != null)
                {
                    setState(kvp.Key, kvp.Value);
                }
            }

            recorded.Clear();
        }

        private static void SetEnabled(Renderer renderer, bool enabled)
        {
            renderer.enabled = enabled;
        }

        private static void SetEnabled(Light light, bool enabled)
        {
            light.enabled = enabled;
        }

        private static void SetActive(GameObject headUp, bool active)
        {
            headUp.SetActive(active);
        }
    }
}
