namespace AlveTro.Helper
{
    public static class TypeNameExtensions
    {
        /// <summary>
        /// The type's name as it is written in C#, with generic arguments: for example
        /// "List&lt;String&gt;" instead of "List`1".
        /// </summary>
        public static string GetFriendlyName(this Type type)
        {
            if (type == null)
                return string.Empty;
            if (!type.IsGenericType)
                return type.Name;
            var name = type.Name;
            var tick = name.IndexOf('`');
            if (tick > 0)
                name = name.Substring(0, tick);
            return name + "<" + string.Join(", ", type.GetGenericArguments().Select(GetFriendlyName)) + ">";
        }
    }
}
