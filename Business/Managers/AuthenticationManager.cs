using Toolbox.Mobile.Business.Model;

namespace Toolbox.Mobile.Business.Managers
{
    /// <summary>
    /// Holds the signed-in user.
    /// </summary>
    public partial class AuthenticationManager
    {
        public UserModel User { get; set; }
    }
}
