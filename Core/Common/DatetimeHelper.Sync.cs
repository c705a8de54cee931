namespace Toolbox.Mobile.Core.Common
{
    public static partial class DatetimeHelper
    {
        /// <summary>
        /// The earliest date and time: that of something never done.
        /// </summary>
        public static DateTimeOffset MinDateTimeOffset => DateTimeOffset.MinValue;
    }
}
