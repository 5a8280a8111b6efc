/*
 * Restricts a property's value to a fixed list of strings supplied on the attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace AlveTro.Models.Propello
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class ValidChoicesAttribute(params string[] choices) : ValidationAttribute
	{
		public string[] Choices { get; } = choices;

		protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
		{
			// Null values pass. Other values are compared by their ToString text, exactly and
			// case-sensitively.
			if (value != null && !Choices.Contains(value.ToString()))
			{
				return new ValidationResult(
					$"Invalid value for {validationContext.DisplayName}. " +
					$"Valid choices are: {string.Join(", ", Choices)}");
			}
			return ValidationResult.Success;
		}
	}
}
