/*
 * A plain data row for previewing properties: a Navisworks item together with the strings
 * describing it. It has no logic and raises no change notifications, so changing a value after
 * binding does not refresh the view.
 */
using Autodesk.Navisworks.Api;

namespace LorleVan.Shared.Windows
{
    public class PropertyPreviewItem
    {
        // The Navisworks item this row refers to.
        public ModelItem SourceItem { get; set; }
        public string SourceLabel { get; set; }
        public string AssignmentStatus { get; set; }
        public string SourceFileName { get; set; }
        public string Name { get; set; }
        public string ElementId { get; set; }
        public string Category { get; set; }
        public string LayerLevel { get; set; }
        public string Type { get; set; }
        public string Discipline { get; set; }
    }
}
