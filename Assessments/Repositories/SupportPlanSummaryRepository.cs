namespace Toolbox.Mobile.Assessments.Repositories;

/// <summary>
/// The summaries of the clients' support plans; a referral's summary comes with its assessment
/// from the server and is kept with the referral.
/// </summary>
public class SupportPlanSummaryRepository
{
}
