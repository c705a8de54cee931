/*
 * Makes random strings, booleans and collection entries, all drawn from the shared
 * CoreConstants.Random.
 */
namespace Toolbox.Mobile.Core.Common
{
    public static partial class Utilities
    {
        /// <summary>
        /// Sixty-three characters: 26 upper-case letters, 26 lower-case letters, 10 digits and a
        /// space, so a random string can contain spaces.
        /// </summary>
        private const string RandomCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 ";

        /// <summary>
        /// Letters, digits and spaces, <paramref name="length"/> of them.
        /// </summary>
        public static string RandomString(int length) =>
            new(Enumerable.Range(0, length).Select(_ => RandomCharacters[CoreConstants.Random.Next(RandomCharacters.Length)]).ToArray());

        public static bool RandomBool() => CoreConstants.Random.Next(2) == 1;

        /// <summary>
        /// Next(Count) gives 0 to Count-1. On an empty collection that is Next(0), which is 0, and
        /// ElementAt(0) then throws.
        /// </summary>
        public static T RandomEntry<T>(this ICollection<T> entries) => entries.ElementAt(CoreConstants.Random.Next(entries.Count));
    }
}
