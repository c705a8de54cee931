/*
 * Maps an assessment type and a pair of numeric versions to a validator. Each validator is created
 * on first request and cached in one dictionary for the lifetime of the factory.
 * CreateAssessmentValidator picks a per-type lookup method. That method formats both versions to
 * one decimal place, matches them against the supported combinations and stores the new validator
 * under the key built by GetKey. Later calls with the same versions return the stored instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Toolbox.Mobile.Assessments.Pipelines;
using Toolbox.Mobile.Assessments.Ui.Factories.Validators;

namespace Toolbox.Mobile.Assessments.Ui.Factories;

public class AssessmentValidatorFactory : IAssessmentValidatorFactory
{
    /// <summary>
    /// Keyed by GetKey, which encodes only the two versions and not the assessment type.
    /// </summary>
    Dictionary<string, IAssessmentValidator> _assessmentValidators = new Dictionary<string, IAssessmentValidator>();

    public IAssessmentValidator CreateAssessmentValidator(string type, double assessmentVersion, double uiVersion)
    {
        switch (type)
        {
            case "IAT":
                return GetIATAssessmentValidator(assessmentVersion, uiVersion);

            case "ANACC":
                return GetAnaccAssessmentValidator(assessmentVersion, uiVersion);

            default:
                // Any type other than the two exact, case-sensitive strings above ends here.
                throw new ArgumentException("Unknown type - " + type, nameof(type));
        }
    }

    private IAssessmentValidator GetIATAssessmentValidator(double assessmentVersion, double uiVersion)
    {
        var key = GetKey(assessmentVersion, uiVersion);
        if (!_assessmentValidators.ContainsKey(key))
        {
            // Comparing invariant one-decimal strings avoids exact double equality, so 12.14 also
            // matches "12.1". If no supported pair matches, nothing is added and the dictionary
            // lookup below throws KeyNotFoundException.
            if (assessmentVersion.ToString("F1", CultureInfo.InvariantCulture) == "12.1" && uiVersion.ToString("F1", CultureInfo.InvariantCulture) == "1.0")
            {
                _assessmentValidators.Add(key, new AssessmentValidator_IAT_12_1_1_0());
            }
            if (assessmentVersion.ToString("F1", CultureInfo.InvariantCulture) == "12.0" && uiVersion.ToString("F1", CultureInfo.InvariantCulture) == "1.0")
            {
                _assessmentValidators.Add(key, new AssessmentValidator_IAT_12_0_1_0());
            }
            if (assessmentVersion.ToString("F1", CultureInfo.InvariantCulture) == "11.0" && uiVersion.ToString("F1", CultureInfo.InvariantCulture) == "1.0")
            {
                _assessmentValidators.Add(key, new AssessmentValidator_IAT_11_0_1_0());
            }
        }
        return _assessmentValidators[key];
    }

    private IAssessmentValidator GetAnaccAssessmentValidator(double assessmentVersion, double uiVersion)
    {
        var key = GetKey(assessmentVersion, uiVersion);
        if (!_assessmentValidators.ContainsKey(key))
        {
            if (assessmentVersion.ToString("F1", CultureInfo.InvariantCulture) == "1.0" && uiVersion.ToString("F1", CultureInfo.InvariantCulture) == "1.3")
            {
                _assessmentValidators.Add(key, new AssessmentValidator_ANACC_1_0_1_3());
            }
        }
        return _assessmentValidators[key];
    }

    private static string GetKey(double assessmentVersion, double uiVersion)
    {
        // Formats with the current culture; with a dot separator, versions 12.1 and 1.0 give
        // "12_1_;_1_0".
        return $"{assessmentVersion.ToString("F1").Replace(".", "_")}_;_{uiVersion.ToString("F1").Replace(".", "_")}";
    }
}
