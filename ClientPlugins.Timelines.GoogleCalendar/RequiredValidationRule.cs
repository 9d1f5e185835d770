/*
 * Rejects a value that is null or whose string form is empty, giving a localized message; any
 * other value passes, including whitespace such as " ".
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar {
    public class RequiredValidationRule : ValidationRule {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            var result = new ValidationResult(true, null);
            // Null becomes an empty string so the length check below covers it without calling
            // ToString on null.
            if (value == null) {
                value = string.Empty;
            }
            if (value.ToString().Length == 0) {
                result = new ValidationResult(false, ResourceStrings.GetString(9348));
            }
            return result;
        }
    }
}
