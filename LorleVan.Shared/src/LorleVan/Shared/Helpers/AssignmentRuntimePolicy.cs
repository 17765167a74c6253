using System;
using LorleVan.Shared.Models;
using LorleVan.Shared.Services;

namespace LorleVan.Shared.Helpers
{
    /// <summary>The checks that decide whether stored source mappings may be used for the open federation.</summary>
    public static class AssignmentRuntimePolicy
    {
        public const string PhysicalSourceChanged = "physical_source_changed";

        /// <summary>
        /// Online the scope's organization must equal the signed-in one. Offline none can be
        /// observed, so the cached scope is trusted.
        /// </summary>
        public static bool OrganizationMatches(string expected, string observed, bool offline)
            => string.IsNullOrWhiteSpace(observed) ? offline : string.Equals(expected?.Trim(), observed.Trim(), StringComparison.Ordinal);

        /// <summary>A saved scope comes back only for the same federation, the requested project (if any) and organization.</summary>
        public static bool CanRestore(ModelSourceMappingScope saved, string federationIdentity, string requestedProject, string observedOrganization, bool offline)
            => saved != null && saved.FederationIdentity == federationIdentity
               && (requestedProject == null || requestedProject == saved.ProjectId)
               && OrganizationMatches(saved.OrganizationId, observedOrganization, offline);

        /// <summary>A publication without a project uses the mappings saved locally for the federation.</summary>
        public static string PublicationMappingProject(string projectId)
            => string.IsNullOrWhiteSpace(projectId) ? NavisworksAssignmentContext.LocalProjectId : projectId.Trim();

        /// <summary>
        /// Null while the source still has the file name and path its assignment was saved with
        /// (a value never saved counts as unchanged); otherwise a diagnostic that asks to confirm
        /// the rebinding, so a binding is never carried silently onto another file.
        /// </summary>
        public static ModelSourceMappingDiagnostic CheckPhysicalSource(ModelSourceAssignment assignment, string sourceName, string relativePath)
        {
            if (assignment == null) return null;
            bool Same(string saved, string current) => string.IsNullOrWhiteSpace(saved)
                || string.Equals(saved.Trim(), current?.Trim(), StringComparison.OrdinalIgnoreCase);
            if (Same(assignment.SourceFileName, sourceName) && Same(assignment.RelativePath, relativePath)) return null;
            return new ModelSourceMappingDiagnostic
            {
                Code = PhysicalSourceChanged, Field = ModelAssignmentField.SourceLabel, SourceId = assignment.SourceId, AffectedCount = 1,
                Message = "The source file changed from " + (assignment.RelativePath ?? assignment.SourceFileName) + " to "
                    + (relativePath ?? sourceName) + ". Confirm the rebinding in Property Mapping."
            };
        }
    }
}
