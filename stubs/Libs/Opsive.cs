// Plain stand-in for the character controller library the game uses (Opsive.*), written from the plug-in's
// calls; not its code.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Opsive.Shared.Events
{
    // Global named events: handlers registered under a name run when that name is executed.
    public static class EventHandler
    {
        private static readonly Dictionary<string, List<Delegate>> Handlers = new Dictionary<string, List<Delegate>>();

        public static void RegisterEvent<T1, T2>(string eventName, Action<T1, T2> handler)
        {
            if (!Handlers.TryGetValue(eventName, out var list)) Handlers[eventName] = list = new List<Delegate>();
            list.Add(handler);
        }

        public static void UnregisterEvent<T1, T2>(string eventName, Action<T1, T2> handler)
        {
            if (Handlers.TryGetValue(eventName, out var list)) list.Remove(handler);
        }

        public static void ExecuteEvent<T1, T2>(string eventName, T1 arg1, T2 arg2)
        {
            if (!Handlers.TryGetValue(eventName, out var list)) return;
            foreach (var handler in list.ToArray())
                if (handler is Action<T1, T2> action) action(arg1, arg2);
        }
    }
}

namespace Opsive.Shared.Game
{
}

namespace Opsive.UltimateCharacterController.Motion
{
}

namespace Opsive.UltimateCharacterController.ThirdPersonController
{
}

namespace Opsive.UltimateCharacterController.Traits.Damage
{
}

namespace Opsive.UltimateCharacterController.Character.Identifiers
{
    // Marks a renderer object that only the third-person view shows.
    public class ThirdPersonObject : MonoBehaviour
    {
        // Shown even in the first-person view while true.
        public bool ForceVisible { get; set; }
    }
}

namespace Opsive.UltimateCharacterController.Character.Abilities
{
    // One thing a character can do; the locomotion starts and stops it. Subclasses override the hooks.
    public class Ability
    {
        public bool Enabled = true;
        public bool IsActive { get; private set; }
        public UltimateCharacterLocomotion CharacterLocomotion { get; internal set; }

        public virtual bool CanStartAbility() => Enabled && !IsActive;

        public bool StartAbility()
        {
            if (!CanStartAbility()) return false;
            IsActive = true;
            AbilityStarted();
            return true;
        }

        public void StopAbility()
        {
            if (!IsActive) return;
            IsActive = false;
            AbilityStopped();
        }

        public virtual void AbilityStarted()
        {
        }

        public virtual void AbilityStopped()
        {
        }
    }
}

namespace Opsive.UltimateCharacterController.Character
{
    using Opsive.UltimateCharacterController.Character.Abilities;

    public class UltimateCharacterLocomotion : MonoBehaviour
    {
        private Ability[] _abilities = new Ability[0];

        public Ability[] Abilities
        {
            get => _abilities;
            set
            {
                _abilities = value ?? new Ability[0];
                foreach (var ability in _abilities)
                    if (ability != null) ability.CharacterLocomotion = this;
            }
        }

        // The first ability of that type; with an index of 0 or more, the one at that place in Abilities.
        public T GetAbility<T>(int index = -1) where T : Ability
        {
            if (index >= 0) return index < _abilities.Length ? _abilities[index] as T : null;
            foreach (var ability in _abilities)
                if (ability is T found) return found;
            return null;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation, bool snapAnimator = true, bool stopAllAbilities = true)
        {
            if (stopAllAbilities)
                foreach (var ability in _abilities)
                    ability?.StopAbility();
            transform.SetPositionAndRotation(position, rotation);
        }
    }
}
