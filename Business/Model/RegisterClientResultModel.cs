/*
 * Result of registering a client: its two ids and whether to retry.
 */
namespace Toolbox.Mobile.Business.Model
{
    public class RegisterClientResultModel
    {
        public string ClientId { get; set; }
        public string AgedCareID { get; set; }
        public bool IsRetryRequired { get; set; }
    }
}
