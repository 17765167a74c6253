/*
 * Pairs a class name with a discipline and defines equality on that pair ignoring case, so hash
 * sets and dictionary keys treat "Duct"/"Mech" and "duct"/"MECH" as one entry.
 * AssignmentProvenance plays no part in equality or hashing.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace IxlaZo.Shared
{
    /// <summary>
    /// Represents a class name with its associated discipline.
    /// </summary>
    public class ClassWithDiscipline
    {
        [JsonProperty("assignmentProvenance", NullValueHandling = NullValueHandling.Ignore)]
        public LorleVan.Shared.Models.ModelAssignmentProvenance AssignmentProvenance { get; set; }

        /// <summary>
        /// The class name identifying the element type.
        /// </summary>
        [Required(ErrorMessage = "Class name is required.")]
        [JsonProperty("className")]
        public string ClassName { get; set; }

        /// <summary>
        /// The discipline associated with this class.
        /// </summary>
        [Required(ErrorMessage = "Discipline is required.")]
        [JsonProperty("discipline")]
        public string Discipline { get; set; }

        public override bool Equals(object obj)
        {
            // The pattern test rejects null and objects of any other type.
            if (!(obj is ClassWithDiscipline other))
                return false;
            // OrdinalIgnoreCase also treats two null names, or two null disciplines, as equal.
            return string.Equals(ClassName, other.ClassName, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(Discipline, other.Discipline, System.StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-add wrap on overflow instead of throwing.
            unchecked
            {
                int hash = 17;
                // Lower-casing keeps the hash consistent with the case-insensitive Equals; a null
                // part adds 0, so with both null the hash is 17*23*23 = 8993.
                hash = hash * 23 + (ClassName?.ToLowerInvariant().GetHashCode() ?? 0);
                hash = hash * 23 + (Discipline?.ToLowerInvariant().GetHashCode() ?? 0);
                return hash;
            }
        }

        public override string ToString()
        {
            return $"{ClassName} ({Discipline})";
        }
    }
}
