namespace Toolbox.Mobile.Services.Exceptions
{
    /// <summary>
    /// The user's roles do not allow what was asked.
    /// </summary>
    public class InvalidUserRoleException : Exception
    {
    }
}
