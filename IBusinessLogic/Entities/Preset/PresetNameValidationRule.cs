/*
 * WPF validation rule that rejects a value matching an existing preset name, ignoring case. Values
 * that are not strings are always invalid.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace IBusinessLogic.Entities.Preset
{
    public class PresetNameValidationRule : ValidationRule
    {
        private List<string> m_PresetNames;

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var isValid = false;

            if (value is string)
            {
                // Only the input is trimmed; stored names are compared as they are.
                isValid = !m_PresetNames.Any(name => name.Equals(value.ToString().Trim(), System.StringComparison.InvariantCultureIgnoreCase));
            }

            return new ValidationResult(isValid, null);
        }

        public PresetNameValidationRule(List<string> presetNames)
        {
            m_PresetNames = presetNames;
        }
    }
}
