// Plain stand-in for the FMOD audio API (FMOD, FMOD.Studio, FMODUnity), written from the plug-in's calls; not
// FMOD's code. Event instances are handles into a small table that keeps each one's volume.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FMOD
{
    public enum RESULT
    {
        OK = 0,
        ERR_INVALID_HANDLE = 30,
        ERR_INVALID_PARAM = 31,
    }
}

namespace FMOD.Studio
{
    public struct EventInstance
    {
        private static readonly Dictionary<IntPtr, float> Volumes = new Dictionary<IntPtr, float>();
        private static long _next;

        public IntPtr handle;

        public EventInstance(IntPtr ptr)
        {
            handle = ptr;
        }

        // Stand-in only: a new live instance at full volume.
        internal static EventInstance Create()
        {
            var instance = new EventInstance(new IntPtr(++_next));
            Volumes[instance.handle] = 1f;
            return instance;
        }

        public bool isValid() => handle != IntPtr.Zero && Volumes.ContainsKey(handle);

        public RESULT setVolume(float volume)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            if (float.IsNaN(volume) || volume < 0f) return RESULT.ERR_INVALID_PARAM;
            Volumes[handle] = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            volume = 0f;
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            volume = Volumes[handle];
            return RESULT.OK;
        }

        public RESULT release()
        {
            return Volumes.Remove(handle) ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        // Stand-in only: the one-shot sounds played, in order (event path, where).
        public static readonly List<KeyValuePair<string, object>> PlayedOneShots = new List<KeyValuePair<string, object>>();

        public static FMOD.Studio.EventInstance CreateInstance(string path) => FMOD.Studio.EventInstance.Create();

        public static void PlayOneShot(string path, Vector3 position = default(Vector3))
        {
            PlayedOneShots.Add(new KeyValuePair<string, object>(path, position));
        }

        public static void PlayOneShotAttached(string path, GameObject gameObject)
        {
            PlayedOneShots.Add(new KeyValuePair<string, object>(path, gameObject));
        }
    }
}
