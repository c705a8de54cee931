using Toolbox.Mobile.Business.Definitions.Enums;
using Toolbox.Mobile.Core.Extensions;

namespace Toolbox.Mobile.Business.Mappers
{
    public static class AppNameMapper
    {
        /// <summary>
        /// The app's description, or its name when it has none.
        /// </summary>
        public static string ToDescriptionString(AppName appName) => EnumExtensions.ToDescriptionString(appName);
    }
}
