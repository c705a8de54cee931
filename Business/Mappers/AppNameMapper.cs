using System.ComponentModel;
using System.Reflection;
using Toolbox.Mobile.Business.Definitions.Enums;

namespace Toolbox.Mobile.Business.Mappers
{
    public static class AppNameMapper
    {
        /// <summary>
        /// The app's description, or its name when it has none.
        /// </summary>
        public static string ToDescriptionString(AppName appName)
            => typeof(AppName).GetField(appName.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? appName.ToString();
    }
}
