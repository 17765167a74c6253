/*
 * Chooses the wording and flags for the setup wizard from three modes: creating a new setup,
 * repairing a connected setup whose matrix is gone, and updating a connected setup. The single
 * factory For picks the mode from the connection and matrix-availability flags and fills every
 * text and flag for that mode. Whether artifacts are already installed only switches the install
 * wording between create and update. Callers can only read the results, because every property has
 * a private setter.
 */
using System;

namespace LorleVan.Shared.Services
{
    public sealed class CoordinationSetupModePresentation
    {
        /// <summary>
        /// True in both connected modes, so the name of an existing setup cannot be edited.
        /// </summary>
        public bool IsSetupNameReadOnly { get; private set; }
        public bool ShowConnectedMatrix { get; private set; }
        /// <summary>
        /// Set only in create mode, where the user must create or pick a matrix.
        /// </summary>
        public bool RequiresMatrixSelection { get; private set; }
        public string FinalRailLabel { get; private set; }
        public string MatrixStepTitle { get; private set; }
        public string MatrixStepSubtitle { get; private set; }
        public string FinalStepTitle { get; private set; }
        public string FinalStepSubtitle { get; private set; }
        /// <summary>
        /// Filled only in the two connected modes; in create mode, this and ConnectedMatrixLabel
        /// stay null.
        /// </summary>
        public string ConnectedNotice { get; private set; }
        public string ConnectedMatrixLabel { get; private set; }
        public string MatrixGuidance { get; private set; }
        public string FinalIntroduction { get; private set; }
        public string SetupAction { get; private set; }
        public string SetupActionToolTip { get; private set; }
        public string InstallAction { get; private set; }
        public string SetupBusyStatus { get; private set; }
        public string InstallBusyStatus { get; private set; }

        /// <summary>
        /// isConnected is checked first, so connectedMatrixAvailable matters only for a connected
        /// setup. When not connected, setupName, matrixName and hasInstalledArtifacts are all
        /// ignored.
        /// </summary>
        public static CoordinationSetupModePresentation For(
            bool isConnected, bool hasInstalledArtifacts,
            string setupName, string matrixName, bool connectedMatrixAvailable = true)
        {
            // Create mode leaves IsSetupNameReadOnly and ShowConnectedMatrix false, and its
            // install action always uses the create wording.
            if (!isConnected)
                return new CoordinationSetupModePresentation
                {
                    RequiresMatrixSelection = true, FinalRailLabel = "04  CREATE",
                    MatrixStepTitle = "Create coordination setup",
                    MatrixStepSubtitle = "Create a new cloud matrix or connect an existing matrix to this federation.",
                    FinalStepTitle = "Create and install",
                    FinalStepSubtitle = "Preview the definitions, create the setup and matrix, then install the search sets and clash tests.",
                    MatrixGuidance = "New matrices use the existing class-based Wise generation pipeline. Existing accessible matrices can also be connected.",
                    FinalIntroduction = "Review the preview, create the setup and matrix, then create the Navisworks search sets and clash tests.",
                    SetupAction = "Create setup and matrix",
                    SetupActionToolTip = "Create the cloud setup and matrix, then load its search-set and clash-test preview.",
                    InstallAction = "Create search sets and clash tests",
                    SetupBusyStatus = "Creating the coordination setup…",
                    InstallBusyStatus = "Creating search sets and clash tests in Navisworks…"
                };

            // A blank setup name appears as "this coordination setup" inside the notice; any other
            // name is trimmed.
            string name = Clean(setupName) ?? "this coordination setup";
            string matrix = Clean(matrixName);
            // Repair mode keeps the name read-only and offers a replacement matrix. matrixName is
            // not used here, because the label reports the matrix as deleted or unavailable.
            if (!connectedMatrixAvailable)
                return new CoordinationSetupModePresentation
                {
                    IsSetupNameReadOnly = true,
                    ShowConnectedMatrix = true,
                    FinalRailLabel = "04  REPAIR",
                    MatrixStepTitle = "Replace the missing clash matrix",
                    MatrixStepSubtitle = "The matrix previously linked to this setup was deleted. Rescan the federation to create a replacement.",
                    FinalStepTitle = "Review and repair",
                    FinalStepSubtitle = "Review the latest inventory, create a replacement matrix and update the managed Navisworks artifacts.",
                    ConnectedNotice = "You are updating '" + name + "'. Its linked matrix is no longer available; this pass will create and connect a replacement.",
                    ConnectedMatrixLabel = "Connected matrix: deleted or unavailable",
                    MatrixGuidance = "The previous matrix cannot be updated. A replacement matrix will be generated from this setup's reviewed inventory.",
                    FinalIntroduction = "Review the preview, create the replacement matrix, then update the Navisworks search sets and clash tests. Existing native identities are preserved where possible.",
                    SetupAction = "Create replacement matrix",
                    SetupActionToolTip = "Rescan the federation and create a replacement cloud matrix for this coordination setup.",
                    InstallAction = hasInstalledArtifacts ? "Update search sets and clash tests" : "Create search sets and clash tests",
                    SetupBusyStatus = "Creating a replacement clash matrix…",
                    InstallBusyStatus = hasInstalledArtifacts ? "Updating search sets and clash tests in Navisworks…" : "Creating search sets and clash tests in Navisworks…"
                };

            // Update mode names the matrix when it is known: matrixName " Tower A " gives
            // "Connected matrix: Tower A", while a blank name gives the generic preserved-matrix
            // text.
            string matrixText = matrix == null ? "Connected matrix: the linked matrix is preserved." : "Connected matrix: " + matrix;
            // Only update mode uses "04  UPDATE"; its install action and busy text depend on
            // hasInstalledArtifacts in the same way as in repair mode.
            return new CoordinationSetupModePresentation
            {
                IsSetupNameReadOnly = true,
                ShowConnectedMatrix = true,
                FinalRailLabel = "04  UPDATE",
                MatrixStepTitle = "Update coordination setup",
                MatrixStepSubtitle = "Rescan this federation using the latest saved Property Mapping. Its connected matrix remains linked.",
                FinalStepTitle = "Review and update",
                FinalStepSubtitle = "Review changes before updating the connected setup and its managed Navisworks artifacts.",
                ConnectedNotice = "You are updating '" + name + "'. Its connected matrix and existing managed artifact identities will be preserved.",
                ConnectedMatrixLabel = matrixText,
                MatrixGuidance = "The connected matrix remains linked. This update refreshes its model inventory and generated definitions.",
                FinalIntroduction = "Update the connected setup from the latest saved Property Mapping, review the preview, then apply changes. Existing identities are preserved and conflicts remain untouched.",
                SetupAction = "Update setup from model",
                SetupActionToolTip = "Rescan the federation using the latest saved Property Mapping and refresh the connected setup's preview.",
                InstallAction = hasInstalledArtifacts ? "Update search sets and clash tests" : "Create search sets and clash tests",
                SetupBusyStatus = "Updating the connected coordination setup…",
                InstallBusyStatus = hasInstalledArtifacts ? "Updating search sets and clash tests in Navisworks…" : "Creating search sets and clash tests in Navisworks…"
            };
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null so that callers can fall back with ??; any
        /// other text is trimmed.
        /// </summary>
        static string Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
