using System.Globalization;

namespace Toolbox.Mobile.Core.Common
{
    public static partial class DatetimeHelper
    {
        /// <summary>
        /// Today at midnight, with the local offset.
        /// </summary>
        public static DateTimeOffset GetCurrentDateTimeOffsetDate => new(DateTime.Today);

        /// <summary>
        /// The date and time an answer holds; null when it is blank or not a date.
        /// </summary>
        public static DateTimeOffset? ParseDateTimeOffset(string? value)
        {
            return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : null;
        }
    }
}
