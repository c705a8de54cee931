using System.Text.Json.Serialization;

namespace Toolbox.Mobile.Services.Models.Assessments
{
    /// <summary>
    /// JSON of the referral, assessment and support plan review services' requests and responses.
    /// </summary>
    [JsonSerializable(typeof(AssessmentsServiceModel))]
    [JsonSerializable(typeof(List<AssessmentsServiceModel>))]
    [JsonSerializable(typeof(AssignedAssessmentsRequestServiceModel))]
    [JsonSerializable(typeof(CreateReferralRequestServiceModel))]
    [JsonSerializable(typeof(CreateReferralResultServiceModel))]
    [JsonSerializable(typeof(AssessmentUploadResultServiceModel))]
    [JsonSerializable(typeof(AssessmentTypeConversionServiceModel))]
    public partial class ReferralsSerializerContext : JsonSerializerContext
    {
    }

    /// <summary>
    /// Asks for the referrals assigned to a user (or only one of them), handing in the
    /// assessments the device cancelled.
    /// </summary>
    public class AssignedAssessmentsRequestServiceModel
    {
        public string UserId { get; set; }
        public int Count { get; set; }
        public string ReferralId { get; set; }
        public List<CancelledAssessmentServiceModel> CancelledAssessments { get; set; } = [];
    }

    /// <summary>
    /// Asks the server to create a referral for a client.
    /// </summary>
    public class CreateReferralRequestServiceModel
    {
        public string ClientId { get; set; }
        public string Priority { get; set; }
        public string PriorityReason { get; set; }
        public string AssessmentType { get; set; }
        public string OutletId { get; set; }
        public string AssessmentSetting { get; set; }
        public string EndOfLifePathway { get; set; }
    }

    /// <summary>
    /// The outcome of an upload, a check-in, a check-out or a status check: whether the server
    /// has the assessment, under which id, and its status there.
    /// </summary>
    public class AssessmentUploadResultServiceModel
    {
        public bool Success { get; set; }
        public string AssessmentId { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// A change of an assessment's type, who made it and why.
    /// </summary>
    public class AssessmentTypeConversionServiceModel
    {
        public string AssessmentType { get; set; }
        public string ChangedByAssessorId { get; set; }
        public string ChangedByAssessorPositionId { get; set; }
        public string ChangedByAssessorFirstName { get; set; }
        public string ChangedByAssessorLastName { get; set; }
        public string SupervisingAssessorId { get; set; }
        public string SupervisingAssessorFirstName { get; set; }
        public string SupervisingAssessorLastName { get; set; }
        public string Reason { get; set; }
        public string Comments { get; set; }
        public DateTimeOffset ChangedOn { get; set; }
    }
}
