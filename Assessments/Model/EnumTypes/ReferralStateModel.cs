namespace Toolbox.Mobile.Assessments.Model.EnumTypes;

/// <summary>
/// Where a referral stands on the device, between its creation or download and its check-in.
/// </summary>
public enum ReferralStateModel
{
    IATCreatedNew,
    IATCreatedOffline,
    AcceptedPendingCheckout,
    IATCheckedOutAssessment,
    IATAcceptedRevisionRequired,
    IATAcceptedSPRWIP,
    TriageCompleted,
    IATCompletedRevisionRequired,
    IATChangedClient,
    IATPendingComplete,
    IATCompletedPendingUpload,
    IATCancelledPendingUpload,
    IATNewVersion,
    IATOutdatedResubmitRequired,
    SPRPendingCommencement,
    SPRPendingComplete,
    SPRReAllocationRequired,
    SelfReferralCancelled,
    SelfReferralRequestRemoved,
    SelfReferralRequestReauthorisationPending,
    ConflictedUpdateOnServer,
    ReallocatedPendingCheckout,
    DownloadAdditional,
    CheckedInUploaded,
    Removed,
    Backup_Pending_Cancellation,
    Backup_Failed_Cancellation
}

/// <summary>
/// Referral states as the records and the server carry them: by name.
/// </summary>
public static class ReferralStateModelMapper
{
    public static string ToDescriptionString(this ReferralStateModel state) => state.ToString();
}
