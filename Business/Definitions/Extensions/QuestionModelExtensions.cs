using Toolbox.Mobile.Assessments.Model.Questions;

namespace Toolbox.Mobile.Business.Definitions.Extensions
{
    public static class QuestionModelExtensions
    {
        public static bool HasAttribute(this QuestionModel question, string name) => question.GetAttribute(name) != null;

        /// <summary>
        /// The question's first attribute of that name, or null.
        /// </summary>
        public static QuestionAttributeValueModel? GetAttribute(this QuestionModel question, string name) =>
            question?.QuestionAttributeValues?.FirstOrDefault(a => a.Name == name);
    }
}
