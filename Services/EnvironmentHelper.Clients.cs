/*
 * Adds the clients and lists-of-values URLs under the environment host.
 */
namespace Toolbox.Mobile.Services
{
    public partial class EnvironmentHelper
    {
        public string ClientsUrl => Url("api/clients");

        public string LovsUrl => Url("api/lovs");
    }
}
