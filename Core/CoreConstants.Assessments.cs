namespace Toolbox.Mobile.Core
{
    public static partial class CoreConstants
    {
        /// <summary>
        /// The program's source of random numbers.
        /// </summary>
        public static Random Random => Random.Shared;
    }
}
