/*
 * The two states a client can be in: Active or Inactive.
 */
namespace Toolbox.Mobile.Business.Model.EnumTypes
{
    public enum ClientStatusModel
    {
        Active,
        Inactive
    }
}
