namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// A relationship type and its category, from the lists of values.
    /// </summary>
    public class RelationshipTypeModel
    {
        public string Code { get; set; }
        public string Category { get; set; }
    }
}
