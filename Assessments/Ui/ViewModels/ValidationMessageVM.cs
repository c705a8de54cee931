namespace Toolbox.Mobile.Assessments.Ui.ViewModels;

/// <summary>
/// A validation message of the current section, shown once for all the questions that give it;
/// <see cref="Position"/> is the row of the first of them in the screen's question list.
/// </summary>
public record ValidationMessageVM(string Message, int Position);
