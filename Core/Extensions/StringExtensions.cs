using System.Globalization;

namespace Toolbox.Mobile.Core.Extensions
{
    public static partial class StringExtensions
    {
        /// <summary>
        /// The major and minor parts of a version number, e.g. 12.1 for "12.1.3"; 0 when there is none.
        /// </summary>
        public static double GetMajorVersionNumber(string? version) =>
            double.TryParse(string.Join('.', (version ?? "").Split('.').Take(2)), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;
    }
}
