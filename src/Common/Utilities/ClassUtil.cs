using System.Reflection;

namespace SelraNia.Common.Utilities
{
    public static class ClassUtil
    {
        /// <summary>
        /// Copies each readable property of the source to the writable property of the same name
        /// and a compatible type on the target; properties the target lacks are skipped.
        /// </summary>
        public static void CopyProperties(object source, object target)
        {
            foreach (PropertyInfo sourceProperty in source.GetType().GetProperties())
            {
                PropertyInfo targetProperty = target.GetType().GetProperty(sourceProperty.Name);
                if (sourceProperty.CanRead && targetProperty != null && targetProperty.CanWrite &&
                    targetProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                {
                    targetProperty.SetValue(target, sourceProperty.GetValue(source, null), null);
                }
            }
        }
    }
}
