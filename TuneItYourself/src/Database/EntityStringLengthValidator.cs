/*
 * Truncates an entity's string properties in place to the maximum lengths given by their
 * StringLength attributes, and returns a text log of each cut. The first call for a runtime type
 * reflects over its string properties once and caches property-to-limit pairs in a static
 * dictionary. Later calls for the same type read only that cache.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace TuneItYourself.Database
{
    /// <summary>
    /// TIYDbContext prefers not to trip up every time a string attribute is determined to be slightly too long. we have this helper class to do it for us.
    /// </summary>
    public static class EntityStringLengthValidator
    {
        /// <summary>
        /// Maps each runtime type to its string properties that carry a single-int StringLength
        /// attribute, each paired with that limit; shared across threads and never cleared.
        /// </summary>
        static ConcurrentDictionary<Type, ConcurrentDictionary<PropertyInfo, int>> _validationEntityTypes = new ConcurrentDictionary<Type, ConcurrentDictionary<PropertyInfo, int>>();

        public static string ValidateStringLengths<T>(T entity) where T: class
        {
            string retTruncationMsg = "";

            // Uses the runtime type rather than T, so a call made with object, as the save path
            // does, still finds the entity's concrete properties.
            Type t = entity.GetType();
            if (!_validationEntityTypes.ContainsKey(t))
            {
                _validationEntityTypes.TryAdd(t, new ConcurrentDictionary<PropertyInfo, int>());
                // Only string properties with at least one attribute are examined, and the limit
                // is read from the raw constructor argument: [StringLength(64)] gives 64, while
                // named arguments such as MinimumLength are not read.
                foreach (PropertyInfo p in t.GetProperties().Where(e=>(e.PropertyType == typeof(string)) && (e.CustomAttributes.Count() > 0)))
                {
                    var attr = p.CustomAttributes.Where(e => (e.AttributeType == typeof(StringLengthAttribute))).FirstOrDefault();
                    if (attr != null)
                    {
                        if ((attr.ConstructorArguments != null) && (attr.ConstructorArguments.Count == 1))
                        {//[StringLength(64)]
                            if (attr.ConstructorArguments[0].ArgumentType == typeof(int))
                            {
                                int maxLen = (int)attr.ConstructorArguments[0].Value;
                                _validationEntityTypes[t].TryAdd(p, maxLen);
                            }
                        }
                    }
                }
            }

            var validationsForEntity = _validationEntityTypes[t];
            foreach (var v in validationsForEntity)
            {
                PropertyInfo p = v.Key;
                int maxLen = v.Value;
                string value = (string)p.GetValue(entity);
                // Null and empty values are left alone. Example: with limit 4, "abcdef" becomes
                // "abcd" and one log line is appended, while a 4-character value is untouched.
                if (!string.IsNullOrEmpty(value) && (value.Length > maxLen))
                {
                    string modValue = value.Substring(0, maxLen);
                    p.SetValue(entity, modValue);
                    retTruncationMsg += p.Name + " [StringLengthAttribute(" + maxLen + ")] value of " + value + " exceeds maxLen, truncating to " + modValue + "\r\n";
                }
            }

            // Empty when nothing was cut.
            return retTruncationMsg;
        }
    }
}
