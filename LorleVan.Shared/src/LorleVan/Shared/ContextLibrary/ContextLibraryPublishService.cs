/*
 * Publishes native Navisworks source models as shared context-library assets through the API
 * client, and resumes interrupted uploads from a local journal store. PrepareAsync matches each
 * selected source to a bound or single candidate asset and asks the planner for an action.
 * PublishAsync then either reuses an asset or exports tiles into the journal and passes the record
 * to ResumeRecordAsync, which reserves, uploads, finalizes, binds and attaches it. Most steps call
 * guards that throw if the signed-in account, environment, organization, active document or thread
 * has changed since SetContextAsync captured them. The captured scope string and the two batch
 * dictionaries are per-instance state that every later call depends on.
 */
using Autodesk.Navisworks.Api;
using LorleVan.Shared.Models;
using LorleVan.Shared.RunPublish;
using LorleVan.Shared.Services;
using IxlaZo.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace LorleVan.Shared.ContextLibrary;
public sealed class ContextLibraryPublishService {
    /// <summary>
    /// Receives a status message and an optional percentage; Report invokes it synchronously on the
    /// calling thread.
    /// </summary>
    public Action<string,double?>? ProgressChanged { get; set; }
    /// <summary>
    /// Receives tile transfer snapshots during upload, with ModelName filled from the reservation
    /// name before each invocation.
    /// </summary>
    public Action<ContextTransferProgress>? TransferProgressChanged { get; set; }
    private void Report(string message,double?percent=null)=>ProgressChanged?.Invoke(message,percent);
    /// <summary>
    /// Captures the dispatcher of the thread that constructs the service; EnsureAccount calls
    /// VerifyAccess on it, so guarded calls from any other thread throw.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher dispatcher=System.Windows.Threading.Dispatcher.CurrentDispatcher;
    /// <summary>
    /// User and environment are fixed at construction, and EnsureAccount compares the live globals
    /// against them, so signing in as someone else invalidates this instance.
    /// </summary>
    private readonly ApiClient api;private readonly string user=Global.UserId,environment=ApiEndpoints.EnvironmentTag;
    private readonly NLog.Logger? logger;private readonly ContextLibraryStore store;
    /// <summary>
    /// batchRequests maps a hash of scope, binding, source and server revisions to a request id, so
    /// an unchanged source keeps the same RequestId and journal record across PrepareAsync calls.
    /// batchAssets maps a source's cache key to its published asset id, so a repeat entry only
    /// attaches and does not export again.
    /// </summary>
    private readonly Dictionary<string,string> batchRequests=new(StringComparer.Ordinal),batchAssets=new(StringComparer.Ordinal);
    /// <summary>
    /// organizationCaptured is kept separately because the organization may legitimately be null;
    /// it distinguishes "not captured yet" from "captured as null".
    /// </summary>
    private Document? document;private string? documentPath,organization,scope;private bool organizationCaptured;
    public ContextLibraryPublishService(ApiClient api,NLog.Logger? logger,ContextLibraryStore? store=null)
    {this.api=api??throw new ArgumentNullException(nameof(api));this.logger=logger;this.store=store??new(null);}
    /// <summary>
    /// Reads every source without any account, document or organization check, unlike the other
    /// public methods.
    /// </summary>
    public IReadOnlyList<NativeContextSource> DiscoverSources(Document doc)=>NativeContextDiscovery.Read(doc).Select(x=>x.Snapshot).ToList();
    /// <summary>
    /// Validates the account before and after the request, then rejects a null response, a protocol
    /// version below 1 or a disabled library.
    /// </summary>
    public async Task<ContextLibraryCapabilities> GetCapabilitiesAsync(CancellationToken ct)
    {await EnsureCurrentAsync(ct);var value=await api.ContextLibraryCapabilitiesAsync(ct);
     EnsureAccount(ct);
     if(value is null||value.ProtocolVersion<1||!value.LibraryEnabled)throw new InvalidOperationException(
        "This server needs an update before shared context models can be used.");
     return value;}
    /// <summary>
    /// Each library load first repeats the capability request and its checks.
    /// </summary>
    public async Task<IReadOnlyList<ContextLibraryAsset>> LoadLibraryAsync(CancellationToken ct)
    {await GetCapabilitiesAsync(ct);var assets=await api.ContextLibraryListAsync(ct);EnsureAccount(ct);
     return assets??throw new InvalidOperationException("The model library could not be loaded.");}
    /// <summary>
    /// Ownership rules: "personal" with projectId "P1" throws, "organization" without an active
    /// organization throws, and any other ownerScope string throws.
    /// </summary>
    public async Task<ContextLibraryPlan> PrepareAsync(Document doc,IEnumerable<string> sourceKeys,string? projectId,CancellationToken ct,string ownerScope="personal")
    {
        Report("Checking account and federation…");
        await SetContextAsync(doc,ct);
        if(ownerScope is not ("personal"or"organization"))throw new InvalidOperationException("Choose personal or organization model ownership.");
        if(ownerScope=="organization"&&string.IsNullOrWhiteSpace(organization))throw new InvalidOperationException("An active organization is required for organization models.");
        if(ownerScope=="personal"&&!string.IsNullOrWhiteSpace(projectId))throw new InvalidOperationException("Project models must use organization ownership.");
        var capabilities=await GetCapabilitiesAsync(ct);
        if(!capabilities.CanPublishNative)throw new InvalidOperationException("Your current account cannot publish native context models.");
        Report("Loading published models for comparison…");
        var library=await LoadLibraryAsync(ct);
        EnsureDocument(ct);
        // Duplicate keys are removed ordinally, so "a","a","b" gives two entries; a null sequence
        // becomes empty and later fails the check that requires at least one entry.
        var selectedKeys=(sourceKeys??Enumerable.Empty<string>()).Distinct(StringComparer.Ordinal).ToList();
        Report("Inspecting selected models and checking for changes…");
        // Reads only the selected keys and lets discovery call back into EnsureDocument to
        // re-check the active document while it works.
        var resolved=await NativeContextDiscovery.ReadAsync(doc,ct,()=>EnsureDocument(ct),selectedKeys);
        var sources=resolved.ToDictionary(x=>x.Snapshot.SourceKey,x=>x.Snapshot,StringComparer.Ordinal);
        var plan=new ContextLibraryPlan {ScopeKey=scope!,ProjectId=projectId,OwnerScope=ownerScope,
            FederationKey=CoordinationModelScanner.FederationIdentity(doc,null)};
        foreach(var key in selectedKeys)
        {
            if(!sources.TryGetValue(key,out var source))throw new InvalidOperationException(
                "A selected native source is no longer present. Refresh the selection.");
            var bindingScope=ownerScope+":"+projectId;
            var boundId=store.GetBinding(scope!,bindingScope,source.SourceKey);
            // Candidates must share the source binding and ownership and have the same project,
            // with a null project compared as an empty string.
            var candidates=library.Where(a=>a.SourceBinding==source.SourceKey
                &&a.OwnedByOrganization==(ownerScope=="organization")&&(a.ProjectId??"")==(projectId??"")).ToList();
            // Resolution order: a saved binding wins; a binding whose asset is missing from the
            // library is an error, not a fallback; otherwise a single candidate is adopted;
            // several candidates are ambiguous; none leaves the asset null.
            var asset=boundId is null?null:library.SingleOrDefault(a=>a.Id==boundId);
            if(asset is not null&&asset.OwnedByOrganization!=(ownerScope=="organization"))throw new InvalidOperationException(
                "The saved binding has different model ownership. Refresh the model library.");
            if(boundId is not null&&asset is null)throw new InvalidOperationException(
                "The previously bound library model is unavailable. Restore access before replacing it.");
            if(asset is null&&candidates.Count==1)asset=candidates[0];
            if(asset is null&&candidates.Count>1)throw new InvalidOperationException(
                "Multiple library models are bound to "+source.Name+". Select the intended existing model in the library.");
            Report("Checking affected clashsets: "+source.Name+"…");
            // Usage is fetched only for an existing asset, and the state is re-checked after that
            // await because the account or document may have changed meanwhile.
            ContextLibraryUsage? usage=asset is null?null:await api.ContextLibraryUsageAsync(asset.Id,ct);
            await EnsureCurrentAsync(ct);
            var entry=ContextLibraryPlanner.Review(source,asset,usage,projectId);
            // The revisions are part of the key, so a server-side change to the asset or its usage
            // produces a new request id. With unchanged inputs, the planner's fresh RequestId is
            // replaced by the one stored earlier.
            var requestKey=NativeContextIdentity.Hash(NativeContextIdentity.CacheKey(scope!,bindingScope,source),
                asset?.Id,usage?.AssetRevision,usage?.UsageRevision);if(!batchRequests.TryGetValue(requestKey,out var existing))
                batchRequests[requestKey]=existing=entry.RequestId;entry.RequestId=existing;plan.Entries.Add(entry);
        }
        // The empty-selection check runs only after the account, capability and library requests
        // have completed.
        if(plan.Entries.Count==0)throw new InvalidOperationException("Select at least one native source model.");
        return plan;
    }
    public async Task<ContextLibraryPublishResult> PublishAsync(Document doc,ContextLibraryPlan plan,string? destinationSetId,
        CancellationToken ct,Action? validateDocument=null,bool operationGateAlreadyHeld=false)
    {
        // Enter either confirms an outer caller's gate or acquires a new one; with alreadyHeld it
        // returns null and nothing is released here.
        using var operation=Enter(operationGateAlreadyHeld);
        Report("Checking account and federation…");
        await SetContextAsync(doc,ct);
        // Both the captured scope and the current federation identity must equal the values
        // recorded when the plan was prepared.
        if(plan is null||plan.ScopeKey!=scope||plan.FederationKey!=CoordinationModelScanner.FederationIdentity(doc,null))
            throw new InvalidOperationException("The reviewed context plan belongs to another document or account.");
        if(plan.Entries.Any(x=>x.Action==ContextLibraryAction.Replace)&&!plan.ReplacementAcknowledged)
            throw new InvalidOperationException("Review and acknowledge the affected clashsets before replacing a shared model.");
        // LocationStatus stays "Unchanged" unless a resumed record overwrites it; with several
        // entries the last resumed entry's status is kept.
        var result=new ContextLibraryPublishResult{LocationStatus="Unchanged"};var modelIndex=0;
        foreach(var entry in plan.Entries)
        {
            var modelLabel="Model "+(++modelIndex)+" of "+plan.Entries.Count+" · "+entry.Name;
            Report(modelLabel+" · Checking geometry…");
            validateDocument?.Invoke();
            await EnsureCurrentAsync(ct);
            // Every entry is rediscovered and its fingerprint compared with the reviewed snapshot
            // before any reuse or export.
            var current=(await NativeContextDiscovery.ReadAsync(doc,ct,()=>{EnsureDocument(ct);validateDocument?.Invoke();},new[]{entry.Source.SourceKey})).SingleOrDefault();
            if(current is null||current.Snapshot.Fingerprint!=entry.Source.Fingerprint)
                throw new InvalidOperationException("A reviewed native source, placement or exporter setting changed. Refresh the context plan.");
            // The cache key does not include the request id, so the same source under the same
            // ownership maps to one asset for the lifetime of this instance.
            var registryKey=NativeContextIdentity.CacheKey(scope!,plan.OwnerScope+":"+plan.ProjectId,entry.Source);
            // A source already published by this instance is only attached to the destination and
            // added to the results.
            if(batchAssets.TryGetValue(registryKey,out var recordedAssetId))
            {
                if(!string.IsNullOrWhiteSpace(destinationSetId))
                    result.Warnings.AddRange((await AttachLibraryAsync(new[]{recordedAssetId},destinationSetId!,ct,validateDocument)).Warnings);
                result.AssetIds.Add(recordedAssetId);continue;
            }
            // Reuse is accepted only if the freshly loaded asset still has an active version and
            // the same fingerprint and source binding as the reviewed source.
            if(entry.Action==ContextLibraryAction.Reuse)
            {
                Report(modelLabel+" · Reusing unchanged published version…");
                var asset=(await LoadLibraryAsync(ct)).SingleOrDefault(a=>a.Id==entry.AssetId);
                if(asset?.ActiveVersion is null||asset.Fingerprint!=entry.Source.Fingerprint||asset.SourceBinding!=entry.Source.SourceKey)throw new InvalidOperationException(
                    "The reviewed reusable model changed. Refresh and review the context plan.");
                if(!string.IsNullOrWhiteSpace(destinationSetId))result.Warnings.AddRange((await AttachLibraryAsync(new[]{entry.AssetId},destinationSetId!,ct,validateDocument)).Warnings);
                result.AssetIds.Add(entry.AssetId);batchAssets[registryKey]=entry.AssetId;continue;
            }
            // A journal record left by an earlier interrupted run for this request id is resumed,
            // but only if its reservation still matches the plan.
            var record=store.Load(scope!,entry.RequestId);
            if(record is not null&&(record.Reservation.SourceBinding!=entry.Source.SourceKey||record.Reservation.Fingerprint!=entry.Source.Fingerprint
                ||(record.Reservation.ProjectId??"")!=(plan.ProjectId??"")||record.Reservation.OwnerScope!=plan.OwnerScope))
                throw new InvalidOperationException("The saved upload no longer matches the reviewed source or ownership. Prepare a new plan.");
            // This is true when no record exists or its export never finished; a fresh record is
            // built and saved, replacing the old one.
            if(record is not { ExportComplete: true })
            {
                var source=current;
                if(source is null||source.Snapshot.Fingerprint!=entry.Source.Fingerprint)throw new InvalidOperationException(
                    "The source geometry, placement, membership or units changed after review. Review it again.");
                // AssetId is null for a new model; when it is set, ValidateState later requires
                // the server to return that same asset id.
                record=new ContextLibraryJournalRecord{ScopeKey=scope!,Reservation=new NativeContextReservation
                {RequestId=entry.RequestId,AssetId=entry.AssetId,ProjectId=plan.ProjectId,OwnerScope=plan.OwnerScope,
                 Name=entry.Name,SourceBinding=entry.Source.SourceKey,Fingerprint=entry.Source.Fingerprint,
                 Frame=new NativeContextFrame{FederationId=plan.FederationKey!},ReviewedAssetRevision=entry.ReviewedAssetRevision,
                 ReviewedUsageRevision=entry.ReviewedUsageRevision}};
                // The destination is saved before export so that recovery still knows where to
                // attach the model after a crash.
                if(!string.IsNullOrWhiteSpace(destinationSetId))record.Destinations.Add(destinationSetId!);store.Save(record);
                // For example, 14 tiles totalling 12,340,000 bytes reports "14 tiles · 12.3 MB
                // exported…".
                var sink=new JournalSink(store,record,(tiles,bytes)=>Report(entry.Name+" · Preparing upload: "+tiles+
                    " tiles · "+(bytes/1e6).ToString("N1")+" MB exported…"));
                var export=await new ContextModelPublishService(api,logger).ExportLibraryAsync(doc,entry.Source.SourceKey,source.Native,
                    entry.Source.Fingerprint,sink,ct,()=>{EnsureDocument(ct);validateDocument?.Invoke();},(message,percent)=>Report(modelLabel+" · "+message,percent));
                record.Warnings.AddRange(export.Warnings);
                // The sink fills the tile list when the export completes, so an empty list means
                // the export produced nothing usable.
                if(record.Reservation.Tiles.Count==0)throw new InvalidOperationException(
                    "Native context export did not produce a complete model. No library generation was activated.");
                // The source is read again after export; on a fingerprint mismatch the record is
                // saved with ExportComplete false, and ResumeRecordAsync refuses such records.
                var changed=(await NativeContextDiscovery.ReadAsync(doc,ct,()=>{EnsureDocument(ct);validateDocument?.Invoke();},new[]{entry.Source.SourceKey}))
                    .SingleOrDefault(s=>s.Snapshot.SourceKey==entry.Source.SourceKey);
                if(changed is null||changed.Snapshot.Fingerprint!=entry.Source.Fingerprint) {record.ExportComplete=false;store.Save(record);
                    throw new InvalidOperationException("The native geometry or placement changed during export. Review and export it again.");}
                // This is the only place in the export path that marks the exported tiles as
                // complete.
                record.ExportComplete=true;store.Save(record);
            }
            var item=await ResumeRecordAsync(record,destinationSetId,ct,validateDocument);
            result.AssetIds.AddRange(item.AssetIds);result.Warnings.AddRange(item.Warnings);result.LocationStatus=item.LocationStatus;
            // ResumeRecordAsync builds its result with exactly one asset id, which is cached for
            // later entries with the same key.
            batchAssets[registryKey]=item.AssetIds.Single();
        }
        return result;
    }
    public async Task<IReadOnlyList<ContextLibraryJournalRecord>> LoadRecoveryAsync(Document doc,CancellationToken ct)
    {await SetContextAsync(doc,ct);return store.Pending(scope!);}
    public async Task<ContextLibraryPublishResult> ResumeAsync(string requestId,string? destinationSetId,CancellationToken ct)
    {
        using var operation=Enter(false);if(scope is null)throw new InvalidOperationException("Load this federation's recovery records first.");
        await EnsureCurrentAsync(ct);
        var record=store.Load(scope!,requestId)??throw new InvalidOperationException("The selected context upload recovery is unavailable.");
        // Besides the fingerprint, the current federation must match the federation recorded in
        // the reservation frame.
        var source=(await NativeContextDiscovery.ReadAsync(document!,ct,()=>EnsureDocument(ct),new[]{record.Reservation.SourceBinding})).SingleOrDefault(s=>s.Snapshot.SourceKey==record.Reservation.SourceBinding);
        if(source is null||source.Snapshot.Fingerprint!=record.Reservation.Fingerprint||source.Snapshot.FederationKey!=record.Reservation.Frame?.FederationId)
            throw new InvalidOperationException(
                "The saved geometry belongs to an older native source, placement, units or exporter profile. Review and export the current model before continuing.");
        return await ResumeRecordAsync(record,destinationSetId,ct);
    }
    public async Task CancelRecoveryAsync(string requestId,CancellationToken ct)
    {
        using var operation=Enter(false);await EnsureCurrentAsync(ct);
        var record=store.Load(scope!,requestId)??throw new InvalidOperationException("Recovery is unavailable.");
        // If the export finished but nothing was reserved yet, it reserves first so there is a
        // server state to cancel. A record without a completed export is simply closed.
        if(record.State is null&&record.ExportComplete)record.State=await api.ContextNativeReserveAsync(record.Reservation,ct);
        if(record.State is not null){ValidateState(record);store.Save(record);record.State=await api.ContextNativeStatusAsync(record.State,ct);
            // Only a generation that is not yet ready is cancelled; a ready or published one is
            // left in place and the record is just marked completed.
            ValidateState(record);store.Save(record);if(!IsReady(record.State))await api.ContextNativeCancelAsync(record.State,ct);}
        record.Completed=true;store.Save(record);
    }
    private async Task<ContextLibraryPublishResult> ResumeRecordAsync(ContextLibraryJournalRecord record,string? destinationSetId,CancellationToken ct,Action? validateDocument=null)
    {
        if(!record.ExportComplete)throw new InvalidOperationException(
            "This export was interrupted before geometry was captured. Review and export the source again.");
        // Adding a new destination reopens a completed record so that the attachment loop handles
        // it.
        if(!string.IsNullOrWhiteSpace(destinationSetId)&&!record.Destinations.Contains(destinationSetId!)){
            record.Destinations.Add(destinationSetId!);record.Completed=false;store.Save(record);}
        validateDocument?.Invoke();
        await EnsureCurrentAsync(ct);var capabilities=await GetCapabilitiesAsync(ct);
        if(!capabilities.CanPublishNative)throw new InvalidOperationException("Native context publishing access is no longer available.");
        // The server's current limits are checked against each tile and against the total, because
        // they may have changed since the export.
        if(record.Reservation.Tiles.Any(t=>t.Bytes>capabilities.MaxTileBytes)||record.Reservation.Tiles.Sum(t=>t.Bytes)>capabilities.MaxTotalBytes)
            throw new InvalidOperationException("This export exceeds the server's current context model limits.");
        Report(record.Reservation.Name+" · Checking upload request…");
        // The first call reserves and later calls only query status. The state is saved right
        // away, so a retry continues the same reservation instead of reserving again.
        record.State=record.State is null?await api.ContextNativeReserveAsync(record.Reservation,ct):await api.ContextNativeStatusAsync(record.State,ct);
        ValidateState(record);
        store.Save(record);
        if(string.Equals(record.State.Status,"Cancelled",StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("This native generation was cancelled. Prepare a new upload.");
        if(!IsReady(record.State))
        {
            Report(record.Reservation.Name+" · Uploading model tiles (up to 3 at once)…");
            var transferClock=System.Diagnostics.Stopwatch.StartNew();
            logger?.Info("Context library transfer starting: {Tiles} tiles, {Bytes} bytes",record.Reservation.Tiles.Count,record.Reservation.Tiles.Sum(t=>t.Bytes));
            // Keys the server already lists as uploaded are passed to the transfer. Each remaining
            // tile is read back from the store and its length and lowercase-hex SHA-256 are
            // checked against the manifest before it is sent. The final 3 matches the "up to 3 at
            // once" message.
            await ContextTileTransfer.RunAsync(record.Reservation.Tiles,record.State.UploadedTileKeys,async(tile,progress,token)=>{
                validateDocument?.Invoke();await EnsureCurrentAsync(token);
                var bytes=await Task.Run(()=>{token.ThrowIfCancellationRequested();var value=store.ReadTile(scope!,record.Reservation.RequestId,tile.Key);using var sha=SHA256.Create();
                    if(value.LongLength!=tile.Bytes||string.Concat(sha.ComputeHash(value).Select(b=>b.ToString("x2")))!=tile.ContentHash)
                        throw new InvalidOperationException("A saved context tile is damaged. Re-export the source; the previous model remains active.");return value;},token);
                validateDocument?.Invoke();await EnsureCurrentAsync(token);
                await api.ContextNativeTileAsync(record.State,tile.Key,bytes,token,progress);},snapshot=>{snapshot.ModelName=record.Reservation.Name;TransferProgressChanged?.Invoke(snapshot);},ct,3);
            logger?.Info("Context library transfer accepted: {Tiles} tiles in {Milliseconds} ms",record.Reservation.Tiles.Count,transferClock.ElapsedMilliseconds);
            validateDocument?.Invoke();await EnsureCurrentAsync(ct);
            Report(record.Reservation.Name+" · Upload transferred. Verifying and activating the model…");
            // If finalizing does not reach a ready state, the method throws and the record stays
            // incomplete, so it can be resumed later.
            record.State=await api.ContextNativeFinalizeAsync(record.State,ct);ValidateState(record);store.Save(record);
            if(!IsReady(record.State))throw new InvalidOperationException("The native generation has not become ready: "+record.State.Status);
        }
        store.Bind(scope!,record.Reservation.OwnerScope+":"+record.Reservation.ProjectId,record.Reservation.SourceBinding,record.State.AssetId);
        var result=new ContextLibraryPublishResult{AssetIds=new(){record.State.AssetId},Warnings=new(record.Warnings),LocationStatus=record.State.LocationStatus};
        // The pending list is materialized first because AttachedDestinations grows inside the
        // loop. Each attachment is saved at once, so a retry skips destinations already done.
        foreach(var target in record.Destinations.Where(d=>!record.AttachedDestinations.Contains(d)).ToList())
        {
            validateDocument?.Invoke();await EnsureCurrentAsync(ct);
            Report(record.Reservation.Name+" · Attaching the published model to its clashset…");
            var attachResult=await AttachLibraryAsync(new[]{record.State.AssetId},target,ct,validateDocument);
            result.Warnings.AddRange(attachResult.Warnings);record.AttachedDestinations.Add(target);store.Save(record);
        }
        record.Completed=true;store.Save(record);
        return result;
    }
    /// <summary>
    /// Both "Ready" and "Published" count as ready, compared without regard to case.
    /// </summary>
    private static bool IsReady(NativeContextUploadState state)=>string.Equals(state.Status,"Ready",StringComparison.OrdinalIgnoreCase)
        ||string.Equals(state.Status,"Published",StringComparison.OrdinalIgnoreCase);
    private static void ValidateState(ContextLibraryJournalRecord record)
    {
        // The server state must exist, carry the same request id, a non-blank asset id and a
        // positive version, and match any asset id that was reserved.
        if(record.State is null||record.State.RequestId!=record.Reservation.RequestId
            ||string.IsNullOrWhiteSpace(record.State.AssetId)||record.State.Version<=0
            ||(record.Reservation.AssetId!=null&&record.Reservation.AssetId!=record.State.AssetId))
            throw new InvalidOperationException("The context server returned an inconsistent upload identity; the recovery record was retained.");
    }
    /// <summary>
    /// Attaches each distinct id, then re-reads the set's attachments and requires every id to be
    /// present. Any alignment state other than Aligned or ManuallyAligned adds a warning naming the
    /// model, or its asset id when no name is given.
    /// </summary>
    public async Task<ContextLibraryPublishResult> AttachLibraryAsync(IEnumerable<string> assetIds,string setId,CancellationToken ct,Action? validateDocument=null)
    {await GetCapabilitiesAsync(ct);var result=new ContextLibraryPublishResult();foreach(var id in assetIds.Distinct())
    {
        validateDocument?.Invoke();
        await EnsureCurrentAsync(ct);
        Report("Attaching published model to the selected clashset…");
        await api.ContextLibraryAttachAsync(setId,id,ct);result.AssetIds.Add(id);
    }
     var attached=await api.ContextLibraryAttachmentsAsync(setId,ct);
     if(result.AssetIds.Any(id=>!attached.Any(x=>(string?)x["assetId"]==id)))throw new InvalidOperationException(
        "A model attachment changed before it could be verified. Refresh the destination and retry.");
     foreach(var x in attached.Where(x=>result.AssetIds.Contains((string)x["assetId"]!)))
        if(!string.Equals((string?)x["alignmentState"],"Aligned",StringComparison.OrdinalIgnoreCase)&&
            !string.Equals((string?)x["alignmentState"],"ManuallyAligned",StringComparison.OrdinalIgnoreCase))
            result.Warnings.Add("Alignment review is needed in the web viewer for "+(((string?)x["name"])??((string?)x["assetId"]))+".");
     result.LocationStatus="Queued separately from geometry";return result;}
    public async Task RemoveAttachmentsAsync(string setId,CancellationToken ct)
    {await GetCapabilitiesAsync(ct);var revision=await api.ContextLegacyRevisionAsync(setId,ct);
        await EnsureCurrentAsync(ct);await api.ContextLegacyClearAsync(setId,revision,ct);
        var attached=await api.ContextLibraryAttachmentsAsync(setId,ct);foreach(var id in attached.Select(x=>(string?)x["assetId"]).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct()!)
        {await EnsureCurrentAsync(ct);await api.ContextLibraryDetachAsync(setId,id!,ct);}}
    private async Task SetContextAsync(Document? doc,CancellationToken ct)
    {
        EnsureAccount(ct);
        // An unsaved document is rejected because both the scope and the document path check
        // depend on a file name.
        if(doc is null||string.IsNullOrWhiteSpace(doc.CurrentFileName))throw new InvalidOperationException("Save this federation before using the native model library.");
        var org=await RunPublish.RunPublishAccountContext.OrganizationAsync(api);EnsureAccount(ct);
        // The scope combines user, environment, organization and federation identity. Once it is
        // set, a different value throws, so another document or organization needs a new service
        // instance.
        var nextScope=NativeContextIdentity.Scope(user,environment,org,CoordinationModelScanner.FederationIdentity(doc,null));
        if(scope is not null&&scope!=nextScope)throw new InvalidOperationException("The document or organization changed. Reopen the context workspace.");
        document=doc;documentPath=doc.CurrentFileName;organization=org;organizationCaptured=true;scope=nextScope;
        EnsureDocument(ct);
    }
    private async Task EnsureCurrentAsync(CancellationToken ct)
    {
        // The account and document are checked both before and after the awaited organization
        // lookup. The first call records the organization, and later calls require the same value.
        EnsureAccount(ct);
        if(document is not null)EnsureDocument(ct);
        var org=await RunPublish.RunPublishAccountContext.OrganizationAsync(api);
        if(organizationCaptured&&org!=organization)throw new InvalidOperationException("The active organization changed. Reopen the context workspace.");
        organization=org;organizationCaptured=true;EnsureAccount(ct);
        if(document is not null)EnsureDocument(ct);
    }
    private void EnsureAccount(CancellationToken ct)
    {
        // Every guard path goes through here, so each one also enforces the owning thread and
        // honours cancellation.
        dispatcher.VerifyAccess();ct.ThrowIfCancellationRequested();
        // Replacing the global ApiClient with another instance counts as an account change, even
        // for the same user.
        if(!Global.IsLoggedIn||Global.IsOfflineSession||Global.UserId!=user||!ReferenceEquals(Global.ApiClient,api)
            ||ApiEndpoints.EnvironmentTag!=environment)throw new InvalidOperationException(
            "The signed-in account or environment changed. Reopen the context workspace.");
    }
    /// <summary>
    /// The captured document must still be the active document with the same file name, and must
    /// have no transaction in progress.
    /// </summary>
    private void EnsureDocument(CancellationToken ct) {EnsureAccount(ct);if(!ReferenceEquals(document,Autodesk.Navisworks.Api.Application.ActiveDocument)||
        document.CurrentFileName!=documentPath||document.IsActiveTransaction)throw new InvalidOperationException(
        "The active federation changed or another native transaction is running.");}
    /// <summary>
    /// Receives exported tiles and writes each one into the journal under the record's scope and
    /// request id. Counters use Interlocked so the totals stay exact even if tiles are written from
    /// several threads.
    /// </summary>
    private sealed class JournalSink:ContextModelPublishService.IContextExportSink {
        private readonly ContextLibraryStore store;
        private readonly ContextLibraryJournalRecord record;
        private readonly Action<int,long> prepared;
        private int tileCount;private long byteCount;
        public JournalSink(ContextLibraryStore store,ContextLibraryJournalRecord record,Action<int,long> prepared)
        {this.store=store;this.record=record;this.prepared=prepared;}
        public Task<bool> WriteTileAsync(string key,byte[] bytes,CancellationToken ct)
        {ct.ThrowIfCancellationRequested();
            store.WriteTile(record.ScopeKey,record.Reservation.RequestId,key,bytes);
            var bytesWritten=Interlocked.Add(ref byteCount,bytes.LongLength);
            var tiles=Interlocked.Increment(ref tileCount);
            prepared?.Invoke(tiles,bytesWritten);
            return Task.FromResult(true);}
        public Task<bool> CompleteAsync(ContextManifest manifest,CancellationToken ct)
        {ct.ThrowIfCancellationRequested();record.Reservation.Tiles=manifest.Tiles;record.ExportComplete=false;store.Save(record);
            return Task.FromResult(manifest.Tiles.Count>0);}
    }
    /// <summary>
    /// With alreadyHeld, it only confirms that the gate is still held; otherwise it acquires the
    /// gate and throws if another operation holds it.
    /// </summary>
    private static IDisposable? Enter(bool alreadyHeld) => alreadyHeld
        ? RunPublishOperationGate.IsHeld ? default(IDisposable) : throw new InvalidOperationException("The native operation lease was lost.")
        : RunPublishOperationGate.TryEnter() ?? throw new InvalidOperationException("Another LorleVan operation is running.");
}
