// Stand-in for Talrenia.Common.Helpers.Reflection: copies public properties between objects.
using System.Reflection;

namespace Talrenia.Common.Helpers
{
    public static class Reflection
    {
        /// <summary>
        /// Copies every readable public property of source onto the writable public property of the
        /// same name on target, when the value fits its type; the names in excluded are skipped, and
        /// so are navigations and collections (any class or interface type other than string).
        /// </summary>
        public static void ReflectionCopy(this object source, object target, params string[] excluded)
        {
            var targetProperties = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0)
                .GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First());
            foreach (var property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || excluded.Contains(property.Name)
                    || !targetProperties.TryGetValue(property.Name, out var targetProperty))
                    continue;
                var targetType = targetProperty.PropertyType;
                if (targetType != typeof(string) && !targetType.IsValueType)
                    continue;
                var value = property.GetValue(source);
                if (value == null)
                {
                    if (!targetType.IsValueType || Nullable.GetUnderlyingType(targetType) != null)
                        targetProperty.SetValue(target, null);
                }
                else if (targetType.IsInstanceOfType(value))
                {
                    targetProperty.SetValue(target, value);
                }
            }
        }
    }
}
