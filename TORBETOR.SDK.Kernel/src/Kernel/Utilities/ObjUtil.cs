using System.Linq;
using System.Reflection;

namespace TORBETOR.SDK.Kernel.Utilities
{
    public static class ObjUtil
    {
        /// <summary>
        /// Copies every readable and writable public property of T from source to target, except
        /// the excluded names.
        /// </summary>
        public static void CopyObjectProperties<T>(T source, T target, params string[] excluded)
        {
            foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0 &&
                    (excluded == null || !excluded.Contains(property.Name)))
                {
                    property.SetValue(target, property.GetValue(source));
                }
            }
        }
    }
}
