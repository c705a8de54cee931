namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// The signed-in user and what the user may do.
    /// </summary>
    public partial class UserModel
    {
        public string Id { get; set; }
        public bool CanDownloadIatAssessments { get; set; }
        public bool CanIatReferralBackup { get; set; }
        public bool IsMHRIntegrationEnabled { get; set; }
    }

    /// <summary>
    /// A position the user holds at an outlet.
    /// </summary>
    public class UserPositionModel
    {
        public string OutletId { get; set; }
        public string OutletName { get; set; }
    }
}
