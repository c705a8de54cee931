namespace Toolbox.Mobile.Business.Repositories;

/// <summary>
/// The users kept on the device.
/// </summary>
public partial class UserRepository
{
}
