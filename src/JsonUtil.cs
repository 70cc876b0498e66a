/*
 * Wraps JavaScriptSerializer to parse a JSON body into a string-keyed dictionary, then read typed
 * values from it by key. Each getter goes through Value, so a null map, a null key or a missing
 * key gives the caller's default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace RenroTra
{
    /// <summary>JSON yardimcilari (JavaScriptSerializer).</summary>
    internal static class JsonUtil
    {
        private static JavaScriptSerializer NewSerializer()
        {
            // A new serializer is made for each call, so no state is shared. The length limit is
            // raised to int.MaxValue so large bodies pass the default size check.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static string Serialize(object value)
        {
            return NewSerializer().Serialize(value);
        }

        /// <summary>Govde JSON nesnesi; ic nesneler de Dictionary&lt;string, object&gt;. Bos govde bos sozluk verir.</summary>
        public static Dictionary<string, object> DeserializeMap(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, object>();
            // A top-level array or scalar is not a dictionary, so the as cast yields null and an
            // empty dictionary is returned instead.
            return NewSerializer().DeserializeObject(json) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static object Value(Dictionary<string, object> map, string key)
        {
            object v;
            // A key that is present with a JSON null value also returns null, so getters treat it
            // the same as a missing key.
            return map != null && key != null && map.TryGetValue(key, out v) ? v : null;
        }

        public static string GetString(Dictionary<string, object> map, string key, string def)
        {
            object v = Value(map, key);
            // The trailing ?? "" means a null default still comes back as "". For example,
            // GetString(m, "x", null) with no "x" returns "".
            return (v == null ? def : Convert.ToString(v, CultureInfo.InvariantCulture)) ?? "";
        }

        public static int GetInt(Dictionary<string, object> map, string key, int def)
        {
            object v = Value(map, key);
            if (v == null) return def;
            // Under the invariant culture the string "12" gives 12. The string "1.5" throws
            // FormatException, so def is returned. A JSON number 2.6 is rounded to 3.
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
            catch (FormatException) { return def; }
            catch (OverflowException) { return def; }
            catch (InvalidCastException) { return def; }
        }

        public static double GetDouble(Dictionary<string, object> map, string key, double def)
        {
            object v = Value(map, key);
            if (v == null) return def;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch (FormatException) { return def; }
            catch (InvalidCastException) { return def; }
        }

        /// <summary>Dizideki nesneler; hic yoksa bos liste (null degil).</summary>
        public static List<Dictionary<string, object>> GetObjectList(Dictionary<string, object> map, string key)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            IEnumerable arr = Value(map, key) as IEnumerable;
            if (arr == null) return list;
            foreach (object o in arr)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                // Elements that are not JSON objects are skipped. A string value is IEnumerable
                // over its characters, so a string yields an empty list.
                if (d != null) list.Add(d);
            }
            return list;
        }
    }
}
