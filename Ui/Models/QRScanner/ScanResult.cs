/*
 * Wraps scanned text and an optional error. The text is parsed as key:value pairs separated by
 * semicolons, and an activationCode entry is flagged. For example,
 * "activationCode:A1-B2-C3-D4;env:prod" stores two entries, and both HasActivationCode and
 * IsActivationCodeValid are true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Toolbox.Mobile.Ui.Models.QRScanner
{
    public class ScanResult
    {
        const char PARAM_SEPARATOR = ';';
        const char KEY_VALUE_SEPARATOR = ':';
        const char ACTIVATIONCODE_SEPARATOR = '-';

        readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        public readonly string? Value;
        public readonly ScanError? Error;
        public bool HasError => Error != null;

        public readonly bool HasActivationCode;
        public readonly bool IsActivationCodeValid;

        public ScanResult(string? value, ScanError? error = null)
        {
            Value = value;
            Error = error;
            HasActivationCode = false;
            IsActivationCodeValid = false;
            if (value != null)
            {
                var vals = value.Split( PARAM_SEPARATOR);
                foreach (var val in vals)
                {
                    var keyvalue = val.Split(KEY_VALUE_SEPARATOR);
                    // An entry with no colon or with more than one, such as "a:b:c", is skipped. A
                    // repeated key makes Add throw, so the constructor fails.
                    if (keyvalue.Length == 2)
                    {
                        Values.Add(keyvalue[0], keyvalue[1]);
                        // The key is matched ignoring case, but Values and GetValue stay
                        // case-sensitive.
                        if (keyvalue[0].Equals("activationCode", StringComparison.OrdinalIgnoreCase))
                        {
                            HasActivationCode = true;
                            var splitAC = keyvalue[1].Split(ACTIVATIONCODE_SEPARATOR);
                            // Valid only with exactly four dash-separated parts; "A-B-C" and
                            // "A-B-C-D-E" are not valid.
                            IsActivationCodeValid = splitAC != null && splitAC.Length == 4;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a key that is absent under its exact casing.
        /// </summary>
        public string? GetValue(string key)
        {
            if (!Values.Keys.Contains(key))
            {
                return null;
            }
            return Values[key];
        }
    }
}
