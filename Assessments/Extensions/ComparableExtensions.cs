namespace Toolbox.Mobile.Assessments.Extensions;

public static class ComparableExtensions
{
    /// <summary>
    /// True when <paramref name="value"/> lies from <paramref name="from"/> to <paramref name="to"/>,
    /// both included.
    /// </summary>
    public static bool Between<T>(this T value, T from, T to) where T : IComparable<T>
    {
        return value.CompareTo(from) >= 0 && value.CompareTo(to) <= 0;
    }
}
