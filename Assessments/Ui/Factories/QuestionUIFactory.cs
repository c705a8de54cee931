/*
 * Turns a question model into the matching view model by switching on its question type name.
 * Within several types it then checks which marker attribute the question carries. The attribute
 * checks run in a fixed order, so the first attribute present wins, and a plain fallback view
 * model is used when none is present. Every view model receives the analytics service and this
 * factory itself. Multiline text and repeating questions also get the pub/sub service, and
 * repeating questions get the navigation service. AssessmentHealthConditions must be set before
 * any health-condition list question is created.
 */
using System;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Ui.ViewModels.Questions;
using Toolbox.Mobile.Business.Definitions.Extensions;
using Toolbox.Mobile.Business.Model;
using Toolbox.Mobile.Core.Log.Loggers;
using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Ui.Services.Interfaces;

namespace Toolbox.Mobile.Assessments.Ui.Factories;

/// <summary>
/// Factory to creates question controls used in <see cref="Toolbox"/> <see cref="BaseQuestionViewModel"/>.
/// </summary>
public class QuestionUIFactory
{
    /// <summary>
    /// Stored once by the constructor and handed to each view model created; the factory never
    /// calls these services itself.
    /// </summary>
    IAnalyticsService _analyticsService;
    INavigationService _navigationService;
    IPubSubService _pubSubService;

    /// <summary>
    /// Read only when a list question has the HealthConditionType attribute; if it is null at that
    /// point, Create throws.
    /// </summary>
    public LovVersionedData AssessmentHealthConditions { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="QuestionUIFactory"/> class.
    /// </summary>
    /// <param name="analyticsService">The analytics service for tracking events.</param>
    /// <param name="navigationService">The navigation service for app navigation.</param>
    /// <param name="pubSubService">The publish/subscribe service for inter-component messaging.</param>
	public QuestionUIFactory(
        IAnalyticsService analyticsService,
        INavigationService navigationService,
        IPubSubService pubSubService)
    {
        _analyticsService = analyticsService;
        _navigationService = navigationService;
        _pubSubService = pubSubService;
    }

    /// <summary>
    /// Creates the appropriate view model for the specified question type.
    /// </summary>
    /// <param name="question">The question model containing type and configuration metadata.</param>
    /// <returns>A view model that inherits from <see cref="BaseQuestionViewModel"/> corresponding to the question type.</returns>
    public BaseQuestionViewModel Create(QuestionModel question)
    {
        // Every case below either assigns this or throws, so the method never returns null.
        BaseQuestionViewModel result = null;
        // Names are matched exactly and case-sensitively; a null QuestionType throws
        // NullReferenceException before any case is tried.
        switch (question.QuestionType.QuestionTypeName)
        {
            case "mainheader":
                // The three header variants ignore attributes and are chosen by type name alone.
                result = new MainHeaderVM(_analyticsService, this, question);
                break;
            case "header":
                result = new HeaderVM(_analyticsService, this, question);
                break;
            case "subheader":
                result = new SubHeaderVM(_analyticsService, this, question);
                break;
            case "label":
            {
                if (question.HasAttribute("Copyright"))
                {
                    result = new CopyrightVM(_analyticsService, this, question);
                }
                else if (question.HasAttribute("CalloutQuote"))
                {
                    result = new LabelQuoteVM(_analyticsService, this, question);
                }
                else if (question.HasAttribute("CalloutInformation"))
                {
                    result = new LabelInfoVM(_analyticsService, this, question);
                }
                else if (question.HasAttribute("ClinicalDeclarationRequired"))
                {
                    result = new LabelClinicalVM(_analyticsService, this, question);
                }
                else if (question.HasAttribute("QuestionLabel"))
                {
                    result = new QuestionLabelVM(_analyticsService, this, question);
                }
                else
                {
                    result = new LabelVM(_analyticsService, this, question);
                }
                break;
            }
            case "bool":
            {
                // As with labels, the first matching attribute decides, so AddAs takes precedence
                // over AdditionalTool, HaveReviewed and Check.
                if (question.HasAttribute("AddAs"))
                {
                    result = new AddAsVM(_analyticsService, this, question);
                }
                else if (question.HasAttribute("AdditionalTool"))
                {
                    result = new AdditionalToolVM(_analyticsService, this, question);
                }
                else if (question.HasAttribute("HaveReviewed"))
                {
                    result = new HaveReviewedVM(_analyticsService, this, question);
                }
                else if (question.HasAttribute("Check"))
                {
                    result = new CheckVM(_analyticsService, this, question);
                }
                else
                {
                    result = new BoolVM(_analyticsService, this, question);
                }

                break;
            }
            case "list":
            {
                if (question.HasAttribute("ShowAsSegmentedControl"))
                {
                    // IsVertical is looked up once. Its presence becomes the vertical flag, and
                    // its Value, or null when it is absent, is passed alongside. ShowScores
                    // contributes only its presence.
                    var attVal = question.GetAttribute("IsVertical");
                    result = new ListButtonsVM(_analyticsService, this, question, attVal != null, question.HasAttribute("ShowScores"), attVal?.Value);
                }
                else if (question.HasAttribute("HealthConditionType"))
                {
                    // Health-condition lists depend on the shared condition data, so a missing set
                    // is logged and then raised as an exception.
                    if (AssessmentHealthConditions == null)
                    {
                        Logger.Error("Failed render health condition questions; no health conditions provided");
                        throw new Exception("Failed render health condition questions; no health conditions provided");
                    }
                    result = new ListHealthConditionsVM(AssessmentHealthConditions, _analyticsService, this, question);
                }
                else if (question.HasAttribute("Autocomplete"))
                {
                    result = new ListAutocompleteVM(_analyticsService, this, question);
                }
                else
                {
                    result = new ListVM(_analyticsService, this, question);
                }
                break;
            }
            case "integer":
            {
                if (question.HasAttribute("TotalScore"))
                {
                    result = new TotalScoreVM(_analyticsService, this, question);
                }
                else
                {
                    result = new IntegerVM(_analyticsService, this, question);
                }
                break;
            }
            case "text":
            {
                if (question.HasAttribute("MultiLine"))
                {
                    // Only the multiline variant receives the pub/sub service.
                    result = new TextMultilineVM(_analyticsService, this, question, _pubSubService);
                }
                else
                {
                    // The half and quarter width flags are set independently, so a question
                    // carrying both attributes gets both set to true.
                    result = new TextVM(_analyticsService, this, question)
                    {
                        IsHalfWidth = question.HasAttribute("HalfText"),
                        IsQuarterWidth = question.HasAttribute("QuarterText")
                    };
                }
                break;
            }
            case "date":
                result = new DateVM(_analyticsService, this, question);
                break;

            case "repeating":
                // The as cast passes null to the view model when the model is not a
                // RepeatingQuestionModel, instead of throwing here.
                if (question.HasAttribute("HealthConditionsRepeater"))
                {
                    result = new RepeatingHealthConditionsVM(_analyticsService, this, question as RepeatingQuestionModel, _navigationService, _pubSubService);
                }
                else
                {
                    result = new RepeatingVM(_analyticsService, this, question as RepeatingQuestionModel, _navigationService, _pubSubService);
                }
                break;

            case "group":
            {
                if (question.HasAttribute("ImageGroup"))
                {
                    result = new ImageGroupVM(_analyticsService, this, question);
                }
                else
                {
                    result = new CheckGroupVM(_analyticsService, this, question);
                }
                break;
            }
            default:
            {
                // Reached for any type name not listed above, including known names spelled with
                // different casing.
                throw new Exception($"Unknown control {question.QuestionType.QuestionTypeName}");
            }
        }
        return result;
    }
}
