using System.Text.Json;
using System.Text.Json.Serialization;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Business.Definitions.Models;
using Toolbox.Mobile.Services.Models.Questions;

namespace Toolbox.Mobile.Assessments.Model;

/// <summary>
/// JSON of the questionnaires, versions and answers, as downloaded and as kept on the device.
/// </summary>
[JsonSerializable(typeof(QuestionModel))]
[JsonSerializable(typeof(AssessmentLovsModel))]
[JsonSerializable(typeof(QuestionnaireServiceModel))]
[JsonSerializable(typeof(List<AssessmentUIVersionModel>))]
public partial class AssessmentsSerializerContext : JsonSerializerContext
{
    /// <summary>
    /// Keeps shared and circular references as references, for copies of question trees.
    /// </summary>
    public static AssessmentsSerializerContext PreserveReferences { get; } = new(new JsonSerializerOptions { ReferenceHandler = ReferenceHandler.Preserve });
}
