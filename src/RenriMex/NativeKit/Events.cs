using System.Reflection;

namespace RenriMex.NativeKit
{
    public static class Events
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>A property or field of an event payload, by name; null when it has none.</summary>
        public static object Field(object payload, string name)
        {
            if (payload == null) return null;
            PropertyInfo p = payload.GetType().GetProperty(name, Any);
            if (p != null) return p.GetValue(payload);
            return payload.GetType().GetField(name, Any)?.GetValue(payload);
        }
    }
}
