/*
 * Walks the source models of a saved Navisworks federation on an STA thread and gives each one a
 * source key and a fingerprint of its placement and content. Read uses only model-level data.
 * ReadAsync also visits every model item, yields to the dispatcher about every 200 ms and can
 * limit results to selected keys. Hierarchy, FileStamp, Transform and WorldPlacement turn native
 * data into strings for NativeContextIdentity hashing. A repeated source key aborts the whole
 * read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.IO;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using LorleVan.Shared.Services;

namespace LorleVan.Shared.ContextLibrary
{
    sealed class NativeContextDiscovery
    {
        internal sealed class ResolvedSource
        {
            public NativeContextSource Snapshot;
            public ContextModelPublishService.ContextSourceModel Native;
        }
        /// <summary>
        /// With fullFingerprint false the item loop is empty, so no await runs and the task has
        /// already finished. Blocking on it here cannot stall the thread, and the fingerprint
        /// covers only model transform, units and file stamps.
        /// </summary>
        public static List<ResolvedSource> Read(Document doc, CancellationToken ct = default(CancellationToken))
        { return ReadCoreAsync(doc, ct, false, null, null).GetAwaiter().GetResult(); }
        public static Task<List<ResolvedSource>> ReadAsync(Document doc, CancellationToken ct, Action validateDocument, IEnumerable<string> selectedKeys = null)
        { return ReadCoreAsync(doc, ct, true, validateDocument, selectedKeys); }
        private static async Task<List<ResolvedSource>> ReadCoreAsync(Document doc, CancellationToken ct, bool fullFingerprint, Action validateDocument, IEnumerable<string> selectedKeys)
        {
            Dispatcher.CurrentDispatcher.VerifyAccess();
            if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA)
                throw new InvalidOperationException("Native model discovery must run on the Navisworks UI thread.");
            if (doc == null || string.IsNullOrWhiteSpace(doc.CurrentFileName) || !File.Exists(doc.CurrentFileName)) throw new InvalidOperationException("Save this federation before publishing reusable context models.");
            var federation=CoordinationModelScanner.FederationIdentity(doc, null);
            var federationStamp=FileStamp(doc.CurrentFileName);
            var selectedKeySet = selectedKeys == null ? null : new HashSet<string>(selectedKeys, StringComparer.Ordinal);
            var discovered=new List<ResolvedSource>();
            var ordinal = 0;
            foreach (var native in ContextModelPublishService.EnumerateSourceModels(doc))
            {
                ct.ThrowIfCancellationRequested();
                var path=native.Model?.FileName;
                if (string.IsNullOrWhiteSpace(path)) path=native.Model?.SourceFileName;
                var hierarchy=Hierarchy(native.Root);
                // The ordinal counts every enumerated model, including ones the selection filter
                // later skips, so a model's locator is the same with or without a selection.
                var locator=hierarchy+"#"+ordinal++;
                var sourceKey=NativeContextIdentity.SourceKey(path,locator,native.Model?.SourceGuid.ToString(),federation);
                if (selectedKeySet != null && !selectedKeySet.Contains(sourceKey)) continue;
                var collector=new List<string>{Transform(native.Model?.Transform),native.Model?.Units.ToString()};
                var ticks=Stopwatch.StartNew(); int n=0;
                foreach(var item in fullFingerprint ? native.Root.DescendantsAndSelf : Enumerable.Empty<Autodesk.Navisworks.Api.ModelItem>())
                {
                    ct.ThrowIfCancellationRequested();
                    // Yields at Background priority so the UI can process input. The document may
                    // change meanwhile, so validateDocument and the token are checked before
                    // continuing.
                    if(ticks.ElapsedMilliseconds>=200){await Dispatcher.Yield(DispatcherPriority.Background);if(validateDocument!=null)validateDocument();ct.ThrowIfCancellationRequested();ticks.Restart();}
                    // The running index makes item order part of the fingerprint, so reordering
                    // otherwise equal items changes it.
                    collector.Add((n++)+":"+item.InstanceGuid+":"+item.ClassName+":"+Transform(item.Transform));
                    if (item.HasGeometry) collector.Add(WorldPlacement(item));
                }
                // The fingerprint combines the source key, file stamps of the source and
                // federation files, document units, the collected strings and a fixed format tag;
                // a change to any of them gives a new fingerprint.
                discovered.Add(new ResolvedSource{Native=native,Snapshot=new NativeContextSource{SourceKey=sourceKey,Name=native.Name,DisplayName=native.Name+" — "+(path??locator)+" ["+sourceKey.Substring(0,8)+"]",FederationKey=federation,Fingerprint=NativeContextIdentity.Fingerprint(sourceKey,(FileStamp(path)+":"+federationStamp),doc.Units.ToString(),collector,"navisworks-context-v3-world-metres-spatial-256mb-min5cm")}});
            }
            // Any repeated source key fails the whole read rather than returning a partial list.
            if (discovered.Select(s => s.Snapshot.SourceKey).Distinct().Count() != discovered.Count)
                throw new InvalidOperationException("The federation contains ambiguous source identities. Reload it before publishing context.");
            return discovered;
        }

        /// <summary>
        /// Root-first chain of instance Guid and display name, e.g. "g1:Site/g2:Block A" for a
        /// second-level item.
        /// </summary>
        private static string Hierarchy(ModelItem item) { return string.Join("/",item.AncestorsAndSelf.Reverse().Select(x=>x.InstanceGuid+":"+x.DisplayName)); }
        private static string FileStamp(string path)
        {
            // A missing path or absent file gives the fixed stamp "embedded". Otherwise the hash
            // changes whenever the file's length or last write time changes.
            if(string.IsNullOrWhiteSpace(path)||!File.Exists(path)) return "embedded";
            var f=new FileInfo(path); return NativeContextIdentity.Hash(NativeContextIdentity.NormalizePath(path),
                f.Length.ToString(CultureInfo.InvariantCulture),f.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture));
        }
        private static string Transform(Transform3D value)
        {
            // A null transform becomes "identity". Otherwise it becomes twelve values: the 3x3
            // linear part row by row, then translation X, Y, Z. The "R" format keeps tiny
            // differences.
            if (value == null) return "identity"; var items=new List<double>();
            for(int r=0;r<3;r++)for(int c=0;c<3;c++)items.Add(value.Linear.Get(r,c));
            items.Add(value.Translation.X);items.Add(value.Translation.Y);items.Add(value.Translation.Z);
            return string.Join(",",items.Select(n=>n.ToString("R",CultureInfo.InvariantCulture)));
        }
        private static string WorldPlacement(ModelItem item)
        {
            object path=null,fragments=null;
            try{
                path=ComApiBridge.ToInwOaPath(item);
                fragments=((Autodesk.Navisworks.Api.Interop.ComApi.InwOaPath3)path).Fragments();
                var items=new List<string>();
                // Each geometry fragment adds its local-to-world matrix, read through late-bound
                // reflection on the Matrix property.
                foreach(object fragPath in (System.Collections.IEnumerable)fragments){
                    object fragment=null;
                    // The fragment and its path object are released after each pass, even if
                    // reading the matrix throws.
                    try{
                        fragment=((Autodesk.Navisworks.Api.Interop.ComApi.InwOaFragment3)fragPath).GetLocalToWorldMatrix();
                        var matrix=fragment.GetType().InvokeMember("Matrix",System.Reflection.BindingFlags.GetProperty,null,fragment,null) as Array;
                        if(matrix==null)throw new InvalidOperationException("A native fragment placement could not be read.");
                        items.Add(string.Join(",",matrix.Cast<object>().Select(n=>Convert.ToDouble(n,CultureInfo.InvariantCulture).ToString("R",CultureInfo.InvariantCulture))));
                    }finally{Release(fragment);Release(fragPath);}
                }
                // All fragment matrices are hashed into one string, so each geometry item adds
                // exactly one extra collector entry.
                return NativeContextIdentity.Hash(items.ToArray());
            }finally{Release(fragments);Release(path);}
        }
        private static void Release(object value){if(value!=null&&System.Runtime.InteropServices.Marshal.IsComObject(value))System.Runtime.InteropServices.Marshal.ReleaseComObject(value);}
    }
}
