/*
 * Body carrying the id of a clash priority assignment matrix, sent as camelCase JSON.
 */
using Newtonsoft.Json;

namespace IxlaZo.Shared
{
    public class MatrixAssignmentUpdateDto
    {
        [JsonProperty("clashPriorityAssignmentMatrixId")]
        public string ClashPriorityAssignmentMatrixId { get; set; }
    }
}
