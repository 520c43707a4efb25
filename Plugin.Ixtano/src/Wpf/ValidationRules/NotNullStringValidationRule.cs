/*
 * Accepts only a string with at least one non-whitespace character. Blank text and non-string
 * values fail with two different messages.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Plugin.Ixtano.App.Wpf.ValidationRules
{
    internal sealed class NotNullStringValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Null fails this type test, so it receives the non-string message rather than the
            // empty one.
            if (value is string input)
            {
                if (string.IsNullOrWhiteSpace(input))
                {
                    return new ValidationResult(false, "Значение не может быть пустым");
                }

                return new ValidationResult(true, null);
            }
            else
            {
                return new ValidationResult(false, "Значение должно быть строкой");
            }
        }
    }
}
