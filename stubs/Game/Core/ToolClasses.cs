// Plain stand-in for the game's generic singletons (ToolClasses), written from the plug-in's calls; not the game's code.
using System;
using Photon.Pun;
using UnityEngine;

namespace ToolClasses
{
    // Instance is whatever the host's part set, else the first live object of type T.
    public class Singleton<T> : MonoBehaviour where T : class
    {
        static T instance;

        public static T Instance
        {
            get => SingletonLookup<T>.Get(ref instance);
            set => instance = value;
        }

        public static T I
        {
            get => Instance;
            set => Instance = value;
        }
    }

    public class PunSingleton<T> : MonoBehaviourPunCallbacks where T : class
    {
        static T instance;

        public static T Instance
        {
            get => SingletonLookup<T>.Get(ref instance);
            set => instance = value;
        }

        public static T I
        {
            get => Instance;
            set => Instance = value;
        }
    }

    internal static class SingletonLookup<T> where T : class
    {
        public static T Get(ref T held)
        {
            // A destroyed engine object counts as gone, as Unity's == null says.
            if (held is UnityEngine.Object o && o == null)
            {
                held = null;
            }
            if (held == null && typeof(UnityEngine.Object).IsAssignableFrom(typeof(T)))
            {
                held = UnityEngine.Object.FindObjectOfType(typeof(T)) as T;
            }
            return held;
        }
    }
}
