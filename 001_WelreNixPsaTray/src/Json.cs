using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace WelreNix.PsaTray
{
    /// <summary>Minimal JSON value helpers for data we already know the shape of.</summary>
    internal static class Json
    {
        public static string Str(Dictionary<string, object> d, string k)
        {
            // A missing key, a null value or a null dictionary gives "", never null.
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v);
        }
        public static int Int(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            // Missing, null or unconvertible values give 0. Convert.ToInt32 rounds doubles to the
            // nearest even number on ties: 2.7 gives 3, 2.5 gives 2.
            try { return Convert.ToInt32(v); } catch { return 0; }
        }
        public static double Num(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            // Invariant culture makes a string such as "1.5" parse the same under any system
            // locale.
            try { return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); } catch { return 0; }
        }
        public static bool Bool(Dictionary<string, object> d, string k) { return Bool(d, k, false); }
        public static bool Bool(Dictionary<string, object> d, string k, bool fallback)
        {
            // Only a real bool counts; the string "true" or a number returns fallback.
            object v; if (d == null || !d.TryGetValue(k, out v) || !(v is bool)) return fallback;
            return (bool)v;
        }
        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v)) return null;
            // Null both when the key is missing and when the value is not an object.
            return v as Dictionary<string, object>;
        }
        /// <summary>JSON arrays arrive as object[] when deserialised loosely, or as
        /// another collection if a different route produced them — accept either.</summary>
        public static object[] Arr(Dictionary<string, object> d, string k)
        {
            object v; if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            object[] a = v as object[]; if (a != null) return a;
            System.Collections.ArrayList l = v as System.Collections.ArrayList;
            // An ArrayList is copied to a new array; any other type gives null.
            return l == null ? null : l.ToArray();
        }
    }
}
