using System.Collections.Specialized;
using System.ComponentModel;
using Toolbox.Mobile.Assessments.Model;
using Toolbox.Mobile.Assessments.Model.Questions;
using Toolbox.Mobile.Business.Definitions.Models;
using Toolbox.Mobile.Business.Model;

namespace Toolbox.Mobile.Business.Definitions.Model.Assessments
{
    /// <summary>
    /// An assessment's identity, questionnaire version and answers. A change of any answer's
    /// properties reaches <see cref="OnChildPropertyChanged"/>.
    /// </summary>
    public class AssessmentModel
    {
        private ObservableRangeCollection<AnswerModel> _answers;

        public AssessmentModel()
        {
            Answers = new();
        }

        public string Id { get; set; }

        /// <summary>
        /// The description of the assessment's type (see AssessmentTypeModelMapper).
        /// </summary>
        public string AssessmentType { get; set; }

        public AssessmentUIVersionModel UIVersion { get; set; }

        public bool Readonly { get; set; }

        /// <summary>
        /// The percentage of the visible sections that are valid, as the assessment screen shows it.
        /// </summary>
        public int ProgressComplete { get; set; }

        /// <summary>
        /// While set, answer changes mark nothing and start no validation.
        /// </summary>
        public bool IsLoading { get; set; }

        /// <summary>
        /// Set when an answer changes outside loading.
        /// </summary>
        public bool IsDirty { get; set; }

        public ObservableRangeCollection<AnswerModel> Answers
        {
            get => _answers;
            set
            {
                if (_answers != null)
                {
                    _answers.CollectionChanged -= OnAnswersChanged;
                    Watch(_answers, false);
                }
                _answers = value;
                if (_answers != null)
                {
                    _answers.CollectionChanged += OnAnswersChanged;
                    Watch(_answers, true);
                }
            }
        }

        public ObservableRangeCollection<ValidationModel> FailedValidations { get; } = new();

        public virtual void OnChildPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (!IsLoading)
            {
                IsDirty = true;
            }
        }

        /// <summary>
        /// Validates the changed answer, or the whole assessment when it is null; false when no
        /// validation was started.
        /// </summary>
        public virtual bool Validate(AnswerModel answerChanged, Func<AnswerModel, Task> onValidationCompleted = null, bool addToBacklog = false) => false;

        /// <summary>
        /// Validates the whole assessment, after any validation already under way.
        /// </summary>
        public void Validate() => Validate(null, null, true);

        private void OnAnswersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Watch(e.OldItems, false);
            Watch(e.NewItems, true);
        }

        private void Watch(System.Collections.IEnumerable answers, bool watch)
        {
            foreach (AnswerModel answer in answers ?? Array.Empty<AnswerModel>())
            {
                answer.PropertyChanged -= OnChildPropertyChanged;
                if (watch)
                {
                    answer.PropertyChanged += OnChildPropertyChanged;
                }
            }
        }
    }
}
