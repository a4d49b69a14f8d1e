// Plain stand-in for the game's client helpers (Client.Player.Interactions, Client.Utils), written from the plug-in's calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CG.Game;
using CG.Space;
using ResourceAssets;
using UnityEngine;

namespace Client.Player.Interactions
{
    // The texts and icon shown for an asset.
    public class ContextInfo : ScriptableObject, IResourceAssetContextInfo
    {
        public Sprite Icon;
        public string HeaderText;
        public string BodyText;

        Sprite IResourceAssetContextInfo.Icon => Icon;
        string IResourceAssetContextInfo.HeaderText => HeaderText;

        public static ContextInfo Create(Sprite icon, string header, string body)
        {
            ContextInfo info = CreateInstance<ContextInfo>();
            info.Icon = icon;
            info.HeaderText = header;
            info.BodyText = body;
            return info;
        }
    }

    // A context-info modifier that shows a module's stats; its target is read from the player ship.
    public class ModuleStatsContextModifierData
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerControlledShip GetTarget()
        {
            ClientGame game = ClientGame.Current;
            return game != null ? game.PlayerShip : null;
        }
    }
}

namespace Client.Utils
{
    public static class ArrayExtensions
    {
        // One element chosen by a seed (the same seed picks the same element).
        public static T Pick<T>(IList<T> list, int seed)
        {
            if (list == null || list.Count == 0)
            {
                return default;
            }
            return list[(int)((uint)seed % (uint)list.Count)];
        }
    }

    public static class ObjectExtensions
    {
        // A copy of the object graph: fields, arrays and lists are copied; engine objects,
        // strings and delegates are shared.
        public static T DeepCopy<T>(T source)
        {
            return (T)Copy(source, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        }

        static object Copy(object source, Dictionary<object, object> done)
        {
            if (source == null)
            {
                return null;
            }
            Type type = source.GetType();
            if (type.IsPrimitive || type.IsEnum || source is string || source is Delegate || source is UnityEngine.Object || source is Type)
            {
                return source;
            }
            if (done.TryGetValue(source, out object copied))
            {
                return copied;
            }
            if (source is Array array)
            {
                Array copy = (Array)array.Clone();
                done[source] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(Copy(array.GetValue(i), done), i);
                }
                return copy;
            }
            object clone = MemberwiseCloneMethod.Invoke(source, null);
            if (!type.IsValueType)
            {
                done[source] = clone;
            }
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (!field.FieldType.IsPrimitive && !field.FieldType.IsEnum)
                    {
                        field.SetValue(clone, Copy(field.GetValue(source), done));
                    }
                }
            }
            return clone;
        }

        static readonly System.Reflection.MethodInfo MemberwiseCloneMethod =
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    }
}
