/*
 * An outlet's Id and Name, as held by RelationshipModel.RelatedOutlet.
 */
namespace Toolbox.Mobile.Business.Model
{
    public class OutletModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
