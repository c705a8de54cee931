/*
 * Holds the client's government identifiers; only DvaNumber is kept.
 */
namespace Toolbox.Mobile.Business.Model
{
    public class GovernmentIDsModel
    {
        public string DvaNumber { get; set; }
    }
}
