using System.Reflection;

namespace POS.Shared.Dtos
{
    /// <summary>
    /// Copies the column values of an entity into a new, detached instance for an outlet sync
    /// snapshot. Navigation references and collections are not copied, so a snapshot never carries
    /// a loaded object graph or a tracked entity.
    /// </summary>
    public static class OutletSnapshotScalars
    {
        public static T Copy<T>(T source) where T : class, new()
        {
            ArgumentNullException.ThrowIfNull(source);
            var copy = new T();
            foreach (var property in ScalarProperties<T>.All)
                property.SetValue(copy, property.GetValue(source));
            return copy;
        }

        private static bool IsScalar(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(DateOnly)
                || type == typeof(TimeOnly) || type == typeof(TimeSpan) || type == typeof(Guid)
                || type == typeof(byte[]);
        }

        private static class ScalarProperties<T>
        {
            public static readonly PropertyInfo[] All = typeof(T)
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(property => property.CanRead && property.CanWrite
                    && property.GetIndexParameters().Length == 0 && IsScalar(property.PropertyType))
                .ToArray();
        }
    }
}
