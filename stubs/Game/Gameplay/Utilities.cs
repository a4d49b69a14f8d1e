// Plain stand-in for the game's stats and modifier rules (Gameplay.Utilities), written from the
// plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Space;
using UnityEngine;

namespace Gameplay.Utilities
{
    // A value whose changes pass through validators, unless forced.
    public class ValidatedValue<T>
    {
        public ValidatedValue(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }

        public List<Func<T, T, bool>> ChangeValidators { get; } = new List<Func<T, T, bool>>();

        public event Action<T> Changed;

        public bool RequestChange(T newValue)
        {
            foreach (Func<T, T, bool> validator in ChangeValidators.ToArray())
            {
                if (!validator(Value, newValue))
                {
                    return false;
                }
            }
            ForceChange(newValue);
            return true;
        }

        public void ForceChange(T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(Value, newValue))
            {
                return;
            }
            Value = newValue;
            Changed?.Invoke(newValue);
        }
    }

    // Whatever gives a modifier (an item, a player, a module).
    public interface IModifierSource
    {
    }

    // Whatever holds a stat collection.
    public interface IStatCollectionHolder
    {
        Transform HolderTransform { get; }
    }

    // One number a modifier changes.
    public class ModifiablePrimitive
    {
        public float BaseValue;
        public float Value;
    }

    public class StatTagConfiguration
    {
        public List<string> Tags = new List<string>();
    }

    // The change itself: how much, to what, and who gives it.
    public class StatModifier
    {
        public float Amount;
        public IModifierSource Source;
        public IModifierSource InformationSource;
        public ModifiablePrimitive AffectedMod;
    }

    // A modifier as a stat collection holds it, with its optional dynamic rules.
    public class StatMod
    {
        public StatModifier Mod;
        public StatTagConfiguration TagConfiguration;
        public ModDynamicCondition DynamicCondition;
        public ModDynamicValue DynamicValue;

        public bool IsDynamic => DynamicCondition != null || DynamicValue != null;

        // True unless a dynamic condition says otherwise.
        public bool IsActive => DynamicCondition == null || DynamicCondition.IsActive;

        public void DestroyDynamicRules()
        {
            DynamicCondition?.Destroy();
            DynamicValue?.Destroy();
        }
    }

    public class StatCollection
    {
        public IStatCollectionHolder Holder;

        public List<StatMod> ActiveModifiers { get; } = new List<StatMod>();
    }

    // A stat collection of tagged stats; a child collection has a parent.
    public class StatTagCollection : StatCollection
    {
        public StatTagCollection ParentCollection;

        public List<StatMod> InactiveModifiers { get; } = new List<StatMod>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyModifier(StatMod mod)
        {
            if (mod == null)
            {
                return;
            }
            if (mod.DynamicCondition != null && !mod.DynamicCondition.IsInitialized)
            {
                mod.DynamicCondition.Init(mod);
            }
            if (mod.DynamicValue != null && !mod.DynamicValue.IsInitialized)
            {
                mod.DynamicValue.Init(mod);
            }
            (mod.IsActive ? ActiveModifiers : InactiveModifiers).Add(mod);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyModifiers(IEnumerable<StatMod> mods)
        {
            foreach (StatMod mod in mods)
            {
                ApplyModifier(mod);
            }
        }
    }

    // A rule deciding when a modifier applies; set up once for the modifier it belongs to.
    public abstract class ModDynamicCondition
    {
        protected StatMod mod;

        public bool IsInitialized { get; private set; }

        public bool IsActive { get; private set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(StatMod mod)
        {
            if (IsInitialized)
            {
                return;
            }
            this.mod = mod;
            IsInitialized = true;
            OnInitialize();
            CheckIfActive();
        }

        protected void CheckIfActive()
        {
            IsActive = ShouldApply();
        }

        protected abstract bool ShouldApply();

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public void Destroy()
        {
            if (!IsInitialized)
            {
                return;
            }
            OnDestroy();
            IsInitialized = false;
        }
    }

    // A rule giving the modifier's amount; set up once for the modifier it belongs to.
    public abstract class ModDynamicValue
    {
        protected StatMod statMod;

        public bool IsInitialized { get; private set; }

        public float Value { get; protected set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(StatMod statMod)
        {
            if (IsInitialized)
            {
                return;
            }
            this.statMod = statMod;
            IsInitialized = true;
            OnInitialize();
        }

        protected virtual void OnInitialize()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public void Destroy()
        {
            if (!IsInitialized)
            {
                return;
            }
            OnDestroy();
            IsInitialized = false;
        }
    }

    // Applies while the ship holds more (or less) of a resource than Value.
    public class ResourceCountModRule : ModDynamicCondition
    {
        public ResourceType ResourceType;
        public int Value;
        private bool isLess;
        private int _amount;

        public void SetAmount(int amount)
        {
            _amount = amount;
            CheckIfActive();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool ShouldApply()
        {
            return isLess ? _amount < Value : _amount > Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnInitialize()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDestroy()
        {
        }
    }

    // An amount that follows how much of a resource the ship holds.
    public class ModValueResourceCount : ModDynamicValue
    {
        public ResourceType ResourceType;
        public float PerItem = 1f;
        private int _currentAmount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnInitialize()
        {
            Value = _currentAmount * PerItem;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnDestroy()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnResourceChanged(int newAmount)
        {
            _currentAmount = newAmount;
            Value = _currentAmount * PerItem;
        }
    }

    // An amount that follows the ship's speed.
    public class ModValueShipSpeed : ModDynamicValue
    {
        public float Speed { get; private set; }

        // Reads the player ship's speed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpeedCheck()
        {
            ClientGame game = ClientGame.Current;
            PlayerControlledShip ship = game != null ? game.PlayerShip : null;
            Speed = ship != null && ship.Platform != null ? ship.Platform.Velocity.magnitude : 0f;
            Value = Speed;
        }
    }
}
