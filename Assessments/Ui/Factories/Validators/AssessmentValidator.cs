using System.Collections.Concurrent;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Assessments.Pipelines;

namespace Toolbox.Mobile.Assessments.Ui.Factories.Validators;

/// <summary>
/// Evaluates a questionnaire's expressions with dynamic LINQ: each expression is a condition on
/// one answer (<c>QuestionId==12 &amp;&amp; AnswerValue=="Yes"</c>) that may also look at all the
/// answers through <c>answers</c> (<c>answers.Count(QuestionId==7) &gt; 1</c>). Each expression
/// is compiled once per validator.
/// </summary>
public abstract class AssessmentValidator : IAssessmentValidator
{
    private static readonly ParameterExpression Answer = Expression.Parameter(typeof(AnswerModel), "");
    private static readonly ParameterExpression Answers = Expression.Parameter(typeof(IEnumerable<AnswerModel>), "answers");

    private readonly ConcurrentDictionary<string, Func<AnswerModel, IEnumerable<AnswerModel>, bool>> _compiled = new();

    public IEnumerable<AnswerModel> Where(string linq, IEnumerable<AnswerModel> answers)
    {
        var condition = _compiled.GetOrAdd(linq, Compile);
        var all = answers.ToList();
        return all.Where(answer => condition(answer, all));
    }

    public AnswerModel? FirstOrDefault(string linq, IEnumerable<AnswerModel> answers) => Where(linq, answers).FirstOrDefault();

    private static Func<AnswerModel, IEnumerable<AnswerModel>, bool> Compile(string linq)
    {
        var condition = DynamicExpressionParser.ParseLambda([Answer], typeof(bool), linq, new Dictionary<string, object> { ["answers"] = Answers });
        return Expression.Lambda<Func<AnswerModel, IEnumerable<AnswerModel>, bool>>(condition.Body, Answer, Answers).Compile();
    }
}
