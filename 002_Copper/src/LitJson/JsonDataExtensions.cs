/*
 * Reads typed values out of JsonData objects by key so that lookup and conversion exceptions never
 * escape. Each typed getter checks for a non-null object that holds the key, casts the child, and
 * on an exception logs through LogConversionError and returns the caller's fallback. GetChildDT
 * builds on GetChildS, and ReplaceNone retypes untyped nodes recursively.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace LitJson
{
    /// <summary>
    /// Supports commonly requested getChildX functions on objects in order to funnel through json SDK and avoid common
    /// exceptions. Supports fallback values for all child'y'ers functions.
    /// </summary>
    public static class JsonDataExtensions
    {
        /// <summary>
        /// Logs the key, the target type and the whole receiver serialized to JSON, then the
        /// exception; a null receiver prints as "null".
        /// </summary>
        private static void LogConversionError(Exception e, JsonData data, string key, string msg)
        {
            Debug.LogWarningFormat("Conversion error for key {0}: {1} json {2}", key, msg, data != null ? data.ToJson() : "null");
            Debug.LogException(e);
        }

        public static bool GetChildB(this JsonData self, string key, bool fallback = false)
        {
            try
            {
                // Checking IsObject before Keys lets arrays, scalars and a null receiver return
                // the fallback directly instead of going through the catch.
                if (self != null && self.IsObject && self.Keys.Contains(key))
                {
                    var child = self[key];
                    // If the cast throws for a child of another JSON type, the catch below logs it
                    // and returns the fallback.
                    return child != null ? (bool)child : fallback;
                }
                return fallback;
            }
            catch (Exception e)
            {
                LogConversionError(e, self, key, "boolean");
                return fallback;
            }
        }

        public static string GetChildS(this JsonData self, string key, string fallback = null)
        {
            try
            {
                if (self != null && self.IsObject && self.Keys.Contains(key))
                {
                    var child = self[key];
                    return child != null ? (string)child : fallback;
                }
                return fallback;
            }
            catch (Exception e)
            {
                LogConversionError(e, self, key, "string");
                return fallback;
            }
        }

        public static int GetChildI(this JsonData self, string key, int fallback = 0)
        {
            try
            {
                if (self != null && self.IsObject && self.Keys.Contains(key))
                {
                    var child = self[key];
                    return child != null ? (int)child : fallback;
                }
                return fallback;
            }
            catch (Exception e)
            {
                LogConversionError(e, self, key, "int");
                return fallback;
            }
        }

        public static float GetChildF(this JsonData self, string key, float fallback = 0.0f)
        {
            try
            {
                if (self != null && self.IsObject && self.Keys.Contains(key))
                {
                    var child = self[key];
                    // Doubles are narrowed to float; other children go through a long cast and
                    // widen to float, so a long 3 yields 3.0f.
                    return child != null ? (child.IsDouble ? (float)(double)child : (long)child) : fallback;
                }
                return fallback;
            }
            catch (Exception e)
            {
                LogConversionError(e, self, key, "float");
                return fallback;
            }
        }

        public static DateTime GetChildDT(this JsonData self, string key, DateTime fallback = new DateTime())
        {
            try
            {
                // GetChildS catches and logs its own failures and returns null, so a missing key,
                // a null child or a non-string child all reach the fallback here.
                var s = GetChildS(self, key);
                // RoundtripKind keeps the kind stated in the text, so a trailing Z parses as UTC;
                // unparseable text throws into the catch.
                return string.IsNullOrEmpty(s) ? fallback : DateTime.Parse(s, null, DateTimeStyles.RoundtripKind);
            }
            catch (Exception e)
            {
                LogConversionError(e, self, key, "DateTime");
                return fallback;
            }
        }

        public static JsonData GetChild(this JsonData self, string key)
        {
            return self != null && self.IsObject && self.Keys.Contains(key) ? self[key] : null;
        }

        public static bool Has(this JsonData self, string key)
        {
            return self != null && self.IsObject && self.Keys.Contains(key);
        }

        public static int ToInt(this JsonData self, int def=0)
        {
            // Unlike the GetChild getters, this method swallows a failed cast without logging it.
            if (self == null) return def;
            try
            {
                return (int)self;
            }
            catch
            {
                return def;
            }                      
        }


        public static JsonData ReplaceNone(this JsonData self, JsonType newType)
        {
            if (self == null) return null;

            if (self.IsArray || self.IsObject)
            {
                // Objects are walked by position too, so every member value is visited whatever
                // its key.
                for (int i =0; i < self.Count; i++)
                {
                    var child = self[i];
                    if (child != null)
                    {
                        if (child.GetJsonType() == JsonType.None)
                        {
                            // The untyped child is retyped in place and written back at the same
                            // index; typed children are recursed into, which reaches nested
                            // containers and returns scalars unchanged.
                            child.SetJsonType(newType);
                            self[i] = child;
                        }
                        else
                        {
                            self[i] = ReplaceNone(child, newType);
                        }
                    }
                }
            }

            return self;
        }


    }
}
