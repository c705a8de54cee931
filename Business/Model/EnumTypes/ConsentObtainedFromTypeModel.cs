/*
 * Where a consent came from; Client is the only value.
 */
namespace Toolbox.Mobile.Business.Model.EnumTypes
{
    public enum ConsentObtainedFromTypeModel
    {
        Client
    }
}
