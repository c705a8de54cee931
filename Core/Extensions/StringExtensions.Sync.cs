namespace Toolbox.Mobile.Core.Extensions
{
    public static partial class StringExtensions
    {
        /// <summary>
        /// The values one after another, each led by <paramref name="prefix"/>: "- a- b" for "- ".
        /// </summary>
        public static string ConcatenateValues(this string prefix, IEnumerable<string> values) =>
            string.Concat((values ?? []).Select(value => prefix + value));
    }
}
