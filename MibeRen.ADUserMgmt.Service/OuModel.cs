/*
 * Describes an organizational unit and its parent, each by name and identifier.
 */
namespace MibeRen.ADUserMgmt.Service
{
    public class OuModel
    {
        public string OuName { get; set; }
        public string OuIdentifier { get; set; }
        public string ParentOU { get; set; }
        public string ParentOUIdentifier { get; set; }
    }
}
