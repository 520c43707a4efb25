/*
 * Accepts any text that parses as a 32-bit int in the current culture, such as "42" or "-3"; null,
 * empty text, "1.5" or a number beyond int range all fail.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Plugin.Ixtano.App.Wpf.ValidationRules
{
    internal sealed class NotNullIntValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (int.TryParse(value?.ToString(), out int _))
            {
                return new ValidationResult(true, null);
            }
            else
            {
                return new ValidationResult(false, "Адрес сервера не корректен");
            }
        }
    }
}
