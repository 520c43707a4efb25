/*
 * Accepts a whole number of minutes from 1 to 60 inclusive: "1" and "60" pass, while "0", "-5" and
 * "61" fail. Text that does not parse as an int fails with a separate message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Plugin.Ixtano.App.Wpf.ValidationRules
{
    internal sealed class WaitingForPaymentInMinutesValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (int.TryParse(value?.ToString(), out int input))
            {
                if (input <= 0)
                {
                    return new ValidationResult(false, "Время ожидание не может быть меньше или равно нулю");
                }

                if (input > 60)
                {
                    return new ValidationResult(false, "Время ожидание не может превышать 60 минут");
                }

                return new ValidationResult(true, null);
            }
            else
            {
                return new ValidationResult(false, "Адрес сервера не корректен");
            }
        }
    }
}
