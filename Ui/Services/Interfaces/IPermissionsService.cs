using static Microsoft.Maui.ApplicationModel.Permissions;

namespace Toolbox.Mobile.Ui.Services.Interfaces
{
    /// <summary>
    /// Checks the platform permissions a feature needs and asks the user for them.
    /// </summary>
    public interface IPermissionsService
    {
        Task<bool> CheckAndRequestPermission<TPermission>(string rationale) where TPermission : BasePermission, new();
    }
}
