/*
 * Turns a JSON object string into an ExpandoObject tree, and such a tree into typed dictionaries.
 * Parse deserializes the root members as JsonElement values, and ParseJsonElement maps each one to
 * a string, decimal, bool, list or null, sending nested objects back through Parse.
 * ExpandoToIDictionary checks the target type, then ApplyValueType builds Dictionary instances
 * with Convert.ChangeType, recursing where the values are themselves dictionaries.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ValneRia
{
    public static class JSON
    {
        public static ExpandoObject? Parse(string json)
        {
            Dictionary<string, JsonElement>? tempDic = null;
            // Input that fails to deserialize, such as malformed text or an array at the root,
            // yields null, because tempDic is still null in both catch paths.
            try
            {
                tempDic = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
            }
            catch (FileNotFoundException)
            {
                return StartParse(tempDic);
            }
            catch (System.Exception)
            {
                return null;
            }
            return StartParse(tempDic);
        }

        private static ExpandoObject? StartParse(Dictionary<string, JsonElement>? tempDic)
        {
            if (tempDic == null) return null;
            ExpandoObject obj = new ExpandoObject();
            foreach (var pair in tempDic)
            {
                ((IDictionary<string, object>)obj)[pair.Key] = ParseJsonElement(pair.Value);
            }
            return obj;
        }

        private static object? ParseJsonElement(JsonElement elem)
        {
            switch (elem.ValueKind)
            {
                case JsonValueKind.String:
                    return elem.GetString();
                case JsonValueKind.Number:
                    return elem.GetDecimal();
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.Array:
                    return elem.EnumerateArray().Select(e => ParseJsonElement(e)).ToList();
                case JsonValueKind.Null:
                    return null;
                case JsonValueKind.Object:
                    // A nested object is written back to its raw text and parsed again, which
                    // gives a nested ExpandoObject; a parse failure there becomes a null member
                    // instead of an exception.
                    return Parse(elem.GetRawText());
                default:
                    throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Only a type built from IDictionary&lt;,&gt; itself is accepted, so
        /// typeof(Dictionary&lt;string,int&gt;) returns null because its generic definition is
        /// Dictionary&lt;,&gt;.
        /// </summary>
        public static object? ExpandoToIDictionary(ExpandoObject parseObject, System.Type parseType)
        {
            if (!parseType.IsGenericType) return null;
            if (parseType.GetGenericTypeDefinition() != typeof(IDictionary<,>)) return null;
            return ApplyValueType(parseObject, parseType);
        }

        private static object? ApplyValueType(ExpandoObject parseObject, System.Type parseType)
        {
            System.Type[] args = parseType.GetGenericArguments();
            System.Type tValueType = args[1];
            //Query
            object? dic = parseObject.Select(ePair => !(tValueType.IsGenericType && tValueType.GetGenericTypeDefinition() == typeof(IDictionary<,>)) ?
                new { key = ePair.Key, value = (object)System.Convert.ChangeType(ePair.Value, tValueType) } :
                new { key = ePair.Key, value = ApplyValueType((ExpandoObject)ePair.Value, tValueType) })
                .Aggregate((System.Collections.IDictionary)System.Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(args)),
                    (d, a) => { d.Add(System.Convert.ChangeType(a.key, args[0]), a.value); return d; });

            return dic;
        }
    }
}
