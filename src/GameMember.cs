/*
 * Wraps HarmonyLib's AccessTools lookups so that a missing type, field, method or property comes
 * back as null with a logged warning. The by-name overloads resolve the type through Type first
 * and return null without a second warning when it is missing; the Type overloads skip that step.
 * Each warning key joins the member kind and its name, so a member that is looked up many times
 * warns once. Read turns a possibly missing field into a value with a fallback.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace VoidCrewFleet
{
    // Looks up the game's members by name, warning once for each one that is missing.
    internal static class GameMember
    {
        /// <summary>
        /// AccessTools.TypeByName searches loaded types by name; nested types use the '+' form, as
        /// in "GalaxyMapUIController+GameModeEntry".
        /// </summary>
        public static Type Type(string typeName)
        {
            Type type = AccessTools.TypeByName(typeName);
            if (type == null)
                Log.WarnOnce("type " + typeName, "Game type " + typeName + " was not found; the game may have changed.");
            return type;
        }

        public static FieldInfo Field(string typeName, string fieldName)
        {
            Type type = Type(typeName);
            if (type == null) return null;
            FieldInfo field = AccessTools.Field(type, fieldName);
            if (field == null)
                Log.WarnOnce("field " + typeName + "." + fieldName,
                    "Game field " + typeName + "." + fieldName + " was not found; the game may have changed.");
            return field;
        }

        public static MethodInfo Method(string typeName, string methodName)
        {
            Type type = Type(typeName);
            if (type == null) return null;
            // Null parameter and generic lists mean the method is matched by name alone.
            MethodInfo method = AccessTools.Method(type, methodName, null, null);
            if (method == null)
                Log.WarnOnce("method " + typeName + "." + methodName,
                    "Game method " + typeName + "." + methodName + " was not found; the game may have changed.");
            return method;
        }

        public static PropertyInfo Property(string typeName, string propertyName)
        {
            Type type = Type(typeName);
            if (type == null) return null;
            PropertyInfo property = AccessTools.Property(type, propertyName);
            if (property == null)
                Log.WarnOnce("property " + typeName + "." + propertyName,
                    "Game property " + typeName + "." + propertyName + " was not found; the game may have changed.");
            return property;
        }

        /// <summary>
        /// The caller supplies the Type, so no type warning can arise here; the key and message use
        /// the type's FullName.
        /// </summary>
        public static FieldInfo Field(Type type, string fieldName)
        {
            FieldInfo field = AccessTools.Field(type, fieldName);
            if (field == null)
                Log.WarnOnce("field " + type.FullName + "." + fieldName,
                    "Game field " + type.FullName + "." + fieldName + " was not found; the game may have changed.");
            return field;
        }

        public static MethodInfo Method(Type type, string methodName)
        {
            MethodInfo method = AccessTools.Method(type, methodName, null, null);
            if (method == null)
                Log.WarnOnce("method " + type.FullName + "." + methodName,
                    "Game method " + type.FullName + "." + methodName + " was not found; the game may have changed.");
            return method;
        }

        public static PropertyInfo Property(Type type, string propertyName)
        {
            PropertyInfo property = AccessTools.Property(type, propertyName);
            if (property == null)
                Log.WarnOnce("property " + type.FullName + "." + propertyName,
                    "Game property " + type.FullName + "." + propertyName + " was not found; the game may have changed.");
            return property;
        }

        // the field's value when it is there and of the asked type, else the fallback.
        public static T Read<T>(FieldInfo field, object instance, T fallback)
        {
            // Returns fallback for a null field, for any exception from GetValue, and for a value
            // that is not a T, null included. The check is an exact type test, not a conversion: a
            // field holding a boxed long read as Read<int>(f, x, 0) gives 0.
            if (field == null) return fallback;
            try
            {
                object value = field.GetValue(instance);
                return value is T ? (T)value : fallback;
            }
            catch { return fallback; }
        }
    }
}
