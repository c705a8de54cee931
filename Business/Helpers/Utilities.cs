/*
 * Turns a client search query into query-string parameters: blank fields are dropped, and the rest
 * are trimmed and escaped for use in a URL.
 */
using System.Globalization;
using Toolbox.Mobile.Business.Model;

namespace Toolbox.Mobile.Business.Helpers
{
    public static class Utilities
    {
        /// <summary>
        /// The query's non-blank fields as escaped query-string parameters.
        /// </summary>
        public static Dictionary<string, string> GetQueryParameters(SearchQueryModel queryModel)
        {
            // Keys are the property names. BirthDate is written as yyyy-MM-dd in the invariant
            // culture, so device settings cannot change its form, and it stays null when unset.
            var parameters = new Dictionary<string, string>
            {
                [nameof(SearchQueryModel.AgedCareID)] = queryModel.AgedCareID,
                [nameof(SearchQueryModel.FirstName)] = queryModel.FirstName,
                [nameof(SearchQueryModel.LastName)] = queryModel.LastName,
                [nameof(SearchQueryModel.BirthDate)] = queryModel.BirthDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
            // Null or blank values are dropped, then the rest are trimmed and escaped. For
            // example, FirstName " Ann Lee " becomes "Ann%20Lee", and an empty LastName is left
            // out.
            return parameters.Where(x => !string.IsNullOrWhiteSpace(x.Value))
                             .ToDictionary(x => x.Key, x => Uri.EscapeDataString(x.Value.Trim()));
        }
    }
}
