namespace Toolbox.Mobile.Core.Common
{
    /// <summary>
    /// The current date and time, in the forms the models keep.
    /// </summary>
    public static partial class DatetimeHelper
    {
        public static DateTime GetCurrentDateTime => DateTime.Now;

        public static DateTime GetCurrentDate => DateTime.Today;

        public static DateTimeOffset GetCurrentDateTimeOffsetDateAndTime => DateTimeOffset.Now;
    }
}
