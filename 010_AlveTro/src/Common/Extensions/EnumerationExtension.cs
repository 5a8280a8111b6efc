/*
 * Supplies XAML with an array of EnumerationMember objects, one per value of an enum type, each
 * pairing the value with display text. The constructor routes the type through the EnumType
 * setter, which rejects null and non-enum types before ProvideValue ever runs. ProvideValue then
 * lists the values, and GetDescription picks the text for each one.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;

namespace AlveTro.Common.Extensions
{
    public class EnumerationExtension : MarkupExtension
    {
        private Type _enumType;

        public EnumerationExtension(Type enumType)
        {
            if (enumType == null)
                throw new ArgumentNullException(nameof(enumType));

            EnumType = enumType;
        }

        public Type EnumType
        {
            get { return _enumType; }
            private set
            {
                if (_enumType == value)
                    return;

                // Unwraps Nullable<T> only for the IsEnum check; the type as given is what gets
                // stored.
                var enumType = Nullable.GetUnderlyingType(value) ?? value;

                if (!enumType.IsEnum)
                    throw new ArgumentException("Type must be an Enum.");

                _enumType = value;
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Enum.GetValues(EnumType).Cast<object>().Select(enumValue => new EnumerationMember
            {
                Value = enumValue,
                Description = GetDescription(enumValue)
            }).ToArray();
        }

        private string GetDescription(object enumValue)
        {
            // ToString gives the member name for a defined value, which GetField then looks up. An
            // undefined or combined value yields a numeric or comma-joined string, GetField finds
            // no field, and that string is returned as the text.
            var valueStr = enumValue.ToString() ?? string.Empty;
            var descriptionAttribute = EnumType.GetField(valueStr)?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            return descriptionAttribute is null ? valueStr : descriptionAttribute.Description;
        }

        public class EnumerationMember
        {
            public required string Description { get; set; }
            public required object Value { get; set; }
        }
    }
}
