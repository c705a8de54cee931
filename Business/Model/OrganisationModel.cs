/*
 * An organisation's Id and Name; OrganisationRepository keeps a list of these.
 */
namespace Toolbox.Mobile.Business.Model
{
    public class OrganisationModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
