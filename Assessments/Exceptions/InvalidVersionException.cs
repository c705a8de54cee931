namespace Toolbox.Mobile.Assessments.Exceptions;

/// <summary>
/// No questionnaire version is in force for a referral's date.
/// </summary>
public class InvalidVersionException(string message) : Exception(message)
{
}
