using System.ComponentModel;

namespace Toolbox.Mobile.Business.Definitions.Enums
{
    /// <summary>
    /// The app that signs in; the description is the name the sign-in service knows it by.
    /// </summary>
    public enum AppName
    {
        [Description("Toolbox")]
        Toolbox
    }
}
