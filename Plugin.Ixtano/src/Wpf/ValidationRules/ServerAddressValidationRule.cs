/*
 * Accepts a string when UriBuilder can build a URI from it, turning the builder's exceptions into
 * validation messages.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace Plugin.Ixtano.App.Wpf.ValidationRules
{
    internal sealed class ServerAddressValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value is string input)
            {
                try
                {
                    // Only the constructor's exceptions matter, and the built URI is discarded. A
                    // host without a scheme, such as "localhost", passes because UriBuilder
                    // supplies a default scheme.
                    new UriBuilder(input);
                    return new ValidationResult(true, null);
                }
                catch (UriFormatException)
                {
                    return new ValidationResult(false, "Введен не корректный сервер");
                }
                catch (ArgumentNullException)
                {
                    return new ValidationResult(false, "Необходимо ввести адрес сервера");
                }
            }
            else
            {
                // Non-string values, null included, fail here.
                return new ValidationResult(false, "Адрес сервера не корректен");
            }
        }
    }
}
