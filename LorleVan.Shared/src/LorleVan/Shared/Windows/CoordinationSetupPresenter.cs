using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using IxlaZo.Shared;
using LorleVan.Shared.Helpers;
using LorleVan.Shared.Models;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;

namespace LorleVan.Shared.Windows
{
    /// <summary>What the setup hands back: whether to open the test manager, over which tests, with which ticked.</summary>
    public sealed class CoordinationSetupResult
    {
        public bool OpenTestManager { get; set; }
        public IReadOnlyCollection<Guid> ActiveTestIds { get; set; } = new List<Guid>();
        public IReadOnlyCollection<Guid> InitiallySelectedTestIds { get; set; } = new List<Guid>();
    }

    /// <summary>
    /// The coordination setup's work: read the document's model sources and their mapping state,
    /// connect the federation to a coordination setup and matrix on the server (creating,
    /// rescanning or repairing it), preview what the setup's search sets and clash tests change in
    /// the document, and install them, remembering the installed artifacts per federation.
    /// </summary>
    public sealed class CoordinationSetupPresenter
    {
        private readonly Document _doc;
        private readonly ApiClient _api;
        private readonly CoordinationProfileBindingStore _store;
        private readonly CoordinationMaterializationExecutor _executor = new CoordinationMaterializationExecutor();
        private List<CoordinationScanSource> _sources = new List<CoordinationScanSource>();
        private CoordinationMaterializationPackage _package;

        public CoordinationSetupPresenter(Document doc, ApiClient api, CoordinationProfileBindingStore store = null)
        {
            _doc = doc ?? throw new InvalidOperationException("Open a Navisworks document first.");
            _api = api;
            _store = store ?? new CoordinationProfileBindingStore();
        }

        internal List<SetupSourceRow> Rows { get; private set; } = new List<SetupSourceRow>();
        public string FederationIdentity { get; private set; }
        public string OrganizationId => _api?.CurrentMappingOrganizationIdentity;
        public CoordinationProfileBinding Binding { get; private set; }
        public CoordinationModelProfile Profile { get; private set; }
        public bool MatrixAvailable { get; private set; } = true;
        public CoordinationReconcilePlan Plan { get; private set; }
        public MatrixExtractionMapping Mapping { get; private set; }
        public List<CoordinationClassInventoryEntry> Inventory { get; private set; } = new List<CoordinationClassInventoryEntry>();
        public CoordinationSetupResult Result { get; private set; }
        public int SourceCount => Rows.Count;
        public int ReadySourceCount => Rows.Count(r => r.MappingReady);

        public CoordinationSetupModePresentation Presentation => CoordinationSetupModePresentation.For(
            Binding?.ProfileId != null, Binding?.Artifacts?.Count > 0, Profile?.Name ?? Binding?.ProfileName, null, MatrixAvailable);

        /// <summary>Reads the sources with their mapping state and finds this federation's earlier setup.</summary>
        public void Load()
        {
            _sources = CoordinationModelScanner.EnumerateSources(_doc);
            var confirmed = NavisworksAssignmentContext.CurrentConfirmed;
            Rows = _sources.Select(source =>
            {
                var row = new SetupSourceRow(source);
                var root = source.Roots.FirstOrDefault();
                var modelFile = (root != null ? PropertyMappingManager.GetModelFileName(root) : null) ?? source.Descriptor.DisplayName;
                var config = PropertyMappingManager.LoadConfig(modelFile);
                row.SetMappingState(modelFile, config, MappingWorkbenchReadiness.IsReady(config, confirmed?.Sources.FirstOrDefault(a => a.SourceId == row.SourceId)));
                return row;
            }).ToList();
            FederationIdentity = CoordinationModelScanner.FederationIdentity(_doc, _sources);
            Binding = OrganizationId != null ? _store.Find(OrganizationId, FederationIdentity) : _store.FindByFederation(FederationIdentity);
        }

        /// <summary>The server's current state of the connected setup; a deleted setup or matrix is reported, not thrown.</summary>
        public async Task RefreshProfileAsync()
        {
            if (Binding?.ProfileId == null || _api == null) return;
            Profile = await _api.GetCoordinationModelProfileAsync(Binding.ProfileId);
            MatrixAvailable = Profile?.DefaultMatrixId != null && await _api.GetMatrixByIdAsync(Profile.DefaultMatrixId) != null;
        }

        /// <summary>
        /// Reads the chosen sources' classes: each source's class from the category property of its
        /// property mapping, its label and discipline from the confirmed source assignments.
        /// </summary>
        public List<CoordinationClassInventoryEntry> Scan(CancellationToken ct)
        {
            var chosen = Rows.Where(r => r.IsSelected).ToList();
            var mapping = new MatrixExtractionMapping
            {
                SourceAssignments = NavisworksAssignmentContext.CurrentConfirmed,
                PerSource = chosen.Select(r => r.PropertyMapping?.CategoryIdentifier?.IsValid() == true
                    ? new PerSourceMapping { SourceId = r.SourceId, ClassProperty = CoordinationModelScanner.ResolvePropertyKey(new[] { r.Source }, r.PropertyMapping.CategoryIdentifier.Category, r.PropertyMapping.CategoryIdentifier.Property) }
                    : throw new InvalidOperationException("Map the element category of " + r.DisplayName + " before scanning.")).ToList()
            };
            Inventory = CoordinationModelScanner.Scan(chosen.Select(r => r.Source).ToList(), mapping, null, ct);
            Mapping = mapping;
            return Inventory;
        }

        /// <summary>
        /// Creates the setup (first time) or rescans it with the chosen sources, then connects the
        /// given matrix (when it is not already the setup's) or, without one, generates a matrix
        /// when the setup has none it can use.
        /// </summary>
        public async Task ConnectAsync(string setupName, string projectId, string matrixId, IProgress<MatrixGenerationOperation> progress, CancellationToken ct)
        {
            var chosen = Rows.Where(r => r.IsSelected).Select(r => r.Source.Descriptor).ToList();
            if (chosen.Count == 0) throw new InvalidOperationException("Choose at least one model source.");
            if (_api == null) throw new InvalidOperationException("Sign in before connecting a coordination setup.");
            Scan(ct);
            if (Binding?.ProfileId != null) await RefreshProfileAsync();
            if (Profile == null)
            {
                var name = CoordinationSetupNameResolver.ResolveExistingName(null, setupName, null, _doc.Title);
                Profile = await _api.CreateCoordinationModelProfileAsync(new CreateCoordinationModelProfileRequest { Name = name, ProjectId = projectId, FederationIdentity = FederationIdentity, Sources = chosen, ExtractionMapping = Mapping, ClassInventory = Inventory }, ct);
                // A binding whose setup was deleted keeps its installed artifacts, so they are updated rather than duplicated.
                Binding = Binding ?? new CoordinationProfileBinding { OrganizationId = OrganizationId, FederationIdentity = FederationIdentity };
                MatrixAvailable = false;
            }
            else Profile = await _api.RescanCoordinationModelProfileAsync(Profile.Id, new RescanCoordinationModelProfileRequest { ExpectedRevision = Profile.Revision, Sources = chosen, ExtractionMapping = Mapping, ClassInventory = Inventory }, ct);
            if (!string.IsNullOrWhiteSpace(matrixId) && matrixId != Profile.DefaultMatrixId)
                Profile = await _api.SetCoordinationProfileMatrixAsync(Profile.Id, new SetCoordinationProfileMatrixRequest { MatrixId = matrixId, ExpectedRevision = Profile.Revision });
            else if (!MatrixAvailable)
                Profile = await _api.GenerateCoordinationProfileMatrixAsync(Profile.Id, new GenerateCoordinationProfileMatrixRequest(), ct, progress);
            MatrixAvailable = true;
            Binding.ProfileId = Profile.Id;
            Binding.ProfileName = Profile.Name;
            Binding.ProfileRevision = Profile.Revision;
            Binding.Sources = chosen;
            _store.Save(Binding);
        }

        /// <summary>Downloads the setup's search sets and clash tests, checked and trimmed against the scan's mapping.</summary>
        public async Task<CoordinationMaterializationPackage> LoadPackageAsync(CancellationToken ct)
        {
            if (Binding?.ProfileId == null) throw new InvalidOperationException("Connect a coordination setup first.");
            return _package = CoordinationSetupSearchPolicy.Prepare(Mapping, await _api.GetCoordinationMaterializationAsync(Binding.ProfileId, ct));
        }

        /// <summary>Plans the setup's package against the document (nothing changes yet).</summary>
        public async Task<CoordinationReconcilePlan> LoadPlanAsync(CancellationToken ct)
        {
            await LoadPackageAsync(ct);
            return Plan = _executor.Preview(_package, Binding, _doc);
        }

        /// <summary>
        /// Creates and updates the planned search sets and clash tests in one transaction, records
        /// them on the binding and reports the installation to the server.
        /// </summary>
        public async Task<CoordinationSetupResult> InstallAsync(bool removeObsolete, bool openTestManager, Action<CoordinationMaterializationProgress> progress, CancellationToken ct)
        {
            if (_package == null) await LoadPlanAsync(ct);
            CoordinationMaterializationApplyResult applied;
            using (RunPublishOperationGate.TryEnter() ?? throw new InvalidOperationException("Another LorleVan operation is running. Wait for it to finish or stop it before making changes."))
                applied = _executor.Apply(_package, Binding, _doc, removeObsolete, progress, ct);
            Binding.Artifacts = applied.InstalledArtifacts;
            Binding.DefinitionHash = _package.DefinitionHash;
            Binding.ProfileRevision = _package.ProfileRevision;
            _store.Save(Binding);
            Plan = applied.Plan;
            await _api.ReportCoordinationInstallationAsync(Binding.ProfileId, new CoordinationInstallationReportRequest
            {
                ProfileRevision = _package.ProfileRevision, DefinitionHash = _package.DefinitionHash,
                InstalledTests = applied.InstalledArtifacts.Count(a => a.Kind == CoordinationManagedArtifactKind.ClashTest),
                InstalledSearchSets = applied.InstalledArtifacts.Count(a => a.Kind == CoordinationManagedArtifactKind.SearchSet)
            });
            return Result = new CoordinationSetupResult { OpenTestManager = openTestManager, ActiveTestIds = applied.ActiveClashTestIds, InitiallySelectedTestIds = applied.ChangedClashTestIds };
        }
    }
}
