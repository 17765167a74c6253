/*
 * Turns Navisworks model items into triangle meshes by going from the managed item to its COM
 * instance path, enumerating that path's fragments and letting each fragment stream its triangles
 * into a TriangleCollector callback. Each fragment's local vertices are moved into world
 * coordinates with its local-to-world matrix, which is read through late-bound property lookups
 * that accept either an array or numbered fields. ExtractMesh merges all fragments of an item, or
 * of its descendants when the item itself adds none, into one buffer with normals and re-based
 * indices, optionally dropping fragments whose box lies too far from a given point.
 * CollectGeometryItems picks geometry leaves, and ExtractFragmentsForItem yields one welded,
 * normal-free mesh per fragment together with its bounding box. Exceptions are caught and dropped,
 * so one bad fragment or item leaves the rest intact.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace LorleVan.Shared.Helpers
{
    /// <summary>
    /// Extracts mesh (BIM) geometry for a <see cref="ModelItem"/> as a triangle
    /// mesh in Navisworks document units, read through the COM fragment
    /// interface.
    ///
    /// There are two distinct paths:
    ///   * <see cref="ExtractMesh"/>: positions, normals and indices for one
    ///     item (falling back to its descendants when the item itself yields
    ///     no fragments), optionally limited to fragments near a clash centre.
    ///   * <see cref="CollectGeometryItems"/> + <see cref="ExtractFragmentsForItem"/>:
    ///     one welded triangle mesh per fragment, each with its world-space
    ///     bounding box.
    /// </summary>
    public static class NavisworksMeshExtractor
    {
        /// <summary>
        /// A single fragment's triangle mesh together with its world-space
        /// axis-aligned bounding box.
        /// </summary>
        public sealed class FragmentMesh
        {
            public MeshData Mesh { get; set; }
            /// <summary>
            /// World-space bounds, filled from the transformed vertices of the fragment.
            /// </summary>
            public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            /// <summary>
            /// Zero when no mesh is attached.
            /// </summary>
            public long TriangleCount => Mesh?.TriangleCount ?? 0;
            /// <summary>
            /// Midpoint of the vertical extent; it reports zero until the bounds are set.
            /// </summary>
            public double CenterZ => (MinZ + MaxZ) * 0.5;
            /// <summary>
            /// Each extent is floored at 1e-6 so a flat or degenerate box still has positive
            /// volume, e.g. 2 x 3 x 0 gives 2 * 3 * 1e-6 = 6e-6.
            /// </summary>
            public double BboxVolume =>
                Math.Max(MaxX - MinX, 1e-6) *
                Math.Max(MaxY - MinY, 1e-6) *
                Math.Max(MaxZ - MinZ, 1e-6);
        }

        // ------------------------------------------------------------------
        // Public API
        // ------------------------------------------------------------------

        public static MeshData ExtractMesh(ModelItem item, Point3D clashCenter = null, double maxRadiusDocUnits = double.PositiveInfinity)
        {
            // A null item returns a freshly constructed MeshData rather than null.
            if (item == null)
            {
                return new MeshData();
            }

            // The three lists are shared by every ExtractFromPath call below, each of which
            // appends its fragments' vertices and re-bases their indices onto what is already
            // there. Normals ends up parallel to Positions, three floats per vertex.
            var positions = new List<float>(1024);
            var normals = new List<float>(1024);
            var indices = new List<uint>(1024);

            // The count is the number of fragments actually appended. It is therefore also zero
            // when every fragment was culled by the radius test, and that case goes to the
            // descendant walk as well.
            int meshLeafCount = ExtractFromPath(item, positions, normals, indices,
                clashCenter, maxRadiusDocUnits);

            // Fallback: walk every descendant looking for fragments when the
            // item's own path yielded none.
            if (meshLeafCount == 0)
            {
                try
                {
                    if (item.Descendants != null)
                    {
                        // Descendants feed the same buffers. An exception while enumerating stops
                        // the walk but keeps whatever was already appended.
                        foreach (ModelItem d in item.Descendants)
                        {
                            ExtractFromPath(d, positions, normals, indices,
                                clashCenter, maxRadiusDocUnits);
                        }
                    }
                }
                catch (Exception) { }
            }

            // Indices address the merged position buffer, not any single fragment.
            return new MeshData
            {
                Positions = positions.ToArray(),
                Normals = normals.ToArray(),
                Indices = indices.ToArray(),
            };
        }

        /// <summary>
        /// Adds one welded triangle mesh per fragment of the item's own path to
        /// <paramref name="output"/>. Does NOT recurse into descendants.
        /// </summary>
        public static void ExtractFragmentsForItem(
            ModelItem item,
            List<FragmentMesh> output,
            System.Threading.CancellationToken ct)
        {
            // Output is appended to, not cleared, so many items can be gathered into one list. The
            // fragment count returned by the helper is discarded.
            ExtractFragmentsFromPath(item, output, ct);
        }

        /// <summary>
        /// Collects geometry leaves via the Managed API descendant walk.
        /// Keeps items that report <see cref="ModelItem.HasGeometry"/> and, when
        /// a bbox diagonal threshold is supplied, skips leaves whose
        /// axis-aligned bbox diagonal is below that threshold.
        /// </summary>
        public static List<ModelItem> CollectGeometryItems(ModelItem root, double minBboxDiagonalDocUnits, System.Threading.CancellationToken ct)
        {
            var result = new List<ModelItem>(1024);
            if (root == null)
            {
                return result;
            }

            // The threshold is squared to avoid a square root per item. For example, 0.5 becomes
            // 0.25, and a 0.3 x 0.2 x 0.1 box (0.09 + 0.04 + 0.01 = 0.14) is then skipped. A zero
            // or negative threshold disables the size filter.
            double minDiagonalSquared = minBboxDiagonalDocUnits > 0
                ? minBboxDiagonalDocUnits * minBboxDiagonalDocUnits
                : 0.0;

            // A failure in the enumeration itself ends the walk with a partial list instead of
            // throwing.
            try
            {
                foreach (ModelItem d in root.DescendantsAndSelf)
                {
                    // Cancellation stops the walk and returns the leaves gathered so far.
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    bool hasGeometry;
                    try
                    {
                        // An item whose HasGeometry throws is skipped rather than kept.
                        hasGeometry = d != null && d.HasGeometry;
                    }
                    catch
                    {
                        continue;
                    }

                    if (!hasGeometry)
                    {
                        continue;
                    }

                    if (minDiagonalSquared > 0)
                    {
                        try
                        {
                            BoundingBox3D bbox = d.BoundingBox();
                            if (bbox != null)
                            {
                                double dx = bbox.Max.X - bbox.Min.X;
                                double dy = bbox.Max.Y - bbox.Min.Y;
                                double dz = bbox.Max.Z - bbox.Min.Z;
                                double diagonalSquared = dx * dx + dy * dy + dz * dz;
                                // A NaN diagonal fails both comparisons, so such an item is kept.
                                if (diagonalSquared >= 0 && diagonalSquared < minDiagonalSquared)
                                {
                                    continue;
                                }
                            }
                        }
                        catch
                        {
                            // Keep the item when bbox evaluation fails.
                        }
                    }

                    result.Add(d);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        // ------------------------------------------------------------------
        // Per-item extraction
        // ------------------------------------------------------------------

        /// <summary>
        /// True when triangle-mesh fragment <paramref name="frag"/> belongs to the
        /// instance path <paramref name="itemPathData"/> (the managed
        /// <c>ArrayData</c> of node indices). A fragment belongs only when its
        /// own path indices match the item's exactly; when either side cannot be
        /// read the fragment is kept.
        /// </summary>
        private static bool FragmentBelongsToPath(
            InwOaFragment3 frag,
            Array itemPathData)
        {
            // Without the item's own path data there is nothing to compare, so every fragment
            // passes.
            if (itemPathData == null)
            {
                return true;
            }

            object pathObj = null;
            try
            {
                // These are late-bound reads, so a missing property comes back null rather than
                // throwing.
                pathObj = ComGetProperty(frag, "path");
                var fragData = ComGetProperty(pathObj, "ArrayData") as Array;
                if (fragData == null)
                {
                    return true; // no discriminating data — keep
                }

                // A different length means a different instance path.
                if (fragData.Length != itemPathData.Length)
                {
                    return false;
                }

                // Each array is indexed from its own lower bound, since COM arrays may start at 1
                // and the two need not agree.
                int fragLower = fragData.GetLowerBound(0);
                int itemLower = itemPathData.GetLowerBound(0);
                for (int i = 0; i < fragData.Length; i++)
                {
                    // Elements are compared as integers whatever their boxed type.
                    if (Convert.ToInt32(fragData.GetValue(fragLower + i))
                        != Convert.ToInt32(itemPathData.GetValue(itemLower + i)))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                // Can't prove a mismatch (COM quirk / shape we don't parse) — keep.
                return true;
            }
            finally
            {
                // Only the path object fetched here is released. The fragment is released by the
                // caller's finally block.
                if (pathObj != null && Marshal.IsComObject(pathObj))
                {
                    try { Marshal.ReleaseComObject(pathObj); } catch { }
                }
            }
        }

        private static int ExtractFragmentsFromPath(
            ModelItem walkItem,
            List<FragmentMesh> output,
            System.Threading.CancellationToken ct)
        {
            if (walkItem == null)
            {
                return 0;
            }

            int added = 0;
            try
            {
                // Bridges the managed item to its COM path. Anything that is not the InwOaPath3
                // form has no Fragments call and yields nothing.
                InwOaPath interopPath = ComApiBridge.ToInwOaPath(walkItem);
                if (interopPath == null)
                {
                    return 0;
                }

                var path = interopPath as InwOaPath3;
                if (path == null)
                {
                    if (Marshal.IsComObject(interopPath))
                    {
                        try { Marshal.ReleaseComObject(interopPath); } catch { }
                    }
                    return 0;
                }

                // The item's own instance path indices — fragments whose own
                // path differs are skipped (see FragmentBelongsToPath).
                Array itemPathData = null;
                // Read once per item and reused for every fragment. A failure leaves it null,
                // which lets every fragment through the path filter.
                try { itemPathData = ComGetProperty(path, "ArrayData") as Array; }
                catch { }

                // A null collection ends the item with nothing added, after the path is released.
                InwNodeFragsColl frags = path.Fragments();
                if (frags == null)
                {
                    if (Marshal.IsComObject(path))
                    {
                        try { Marshal.ReleaseComObject(path); } catch { }
                    }
                    return 0;
                }

                foreach (object o in frags)
                {
                    // Cancellation is checked between fragments only, and fragments already added
                    // stay in output.
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    var frag = o as InwOaFragment3;
                    if (frag == null) continue;

                    try
                    {
                        // Skipping here still runs the finally block, so the fragment is released.
                        if (!FragmentBelongsToPath(frag, itemPathData))
                        {
                            continue;
                        }

                        // An unreadable matrix gives identity, leaving the vertices in
                        // fragment-local coordinates.
                        double[] mtx = AsMatrix4(frag.GetLocalToWorldMatrix());
                        // Normals are not read, and exactly equal coordinates share one vertex, so
                        // the mesh is indexed rather than storing one vertex per triangle corner.
                        var collector = new TriangleCollector(captureNormals: false, weldVertices: true);
                        frag.GenerateSimplePrimitives(
                            nwEVertexProperty.eNORMAL,
                            collector);

                        int vCount = collector.Vertices.Count;
                        // A fragment with no vertices or fewer than three indices cannot form a
                        // triangle and adds nothing.
                        if (vCount == 0 || collector.Indices.Count < 3) continue;

                        // Bounds are tracked in double before the positions are narrowed to float.
                        var pos = new float[vCount * 3];
                        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
                        for (int i = 0; i < vCount; i++)
                        {
                            TriangleCollector.Vec3 v = collector.Vertices[i];
                            TransformPoint(mtx, v.X, v.Y, v.Z, out double wx, out double wy, out double wz);
                            pos[i * 3 + 0] = (float)wx;
                            pos[i * 3 + 1] = (float)wy;
                            pos[i * 3 + 2] = (float)wz;
                            if (wx < minX) minX = wx;
                            if (wx > maxX) maxX = wx;
                            if (wy < minY) minY = wy;
                            if (wy > maxY) maxY = wy;
                            if (wz < minZ) minZ = wz;
                            if (wz > maxZ) maxZ = wz;
                        }

                        var ind = new uint[collector.Indices.Count];
                        for (int i = 0; i < collector.Indices.Count; i++)
                        {
                            ind[i] = (uint)collector.Indices[i];
                        }

                        output.Add(new FragmentMesh
                        {
                            Mesh = new MeshData { Positions = pos, Indices = ind },
                            MinX = minX, MinY = minY, MinZ = minZ,
                            MaxX = maxX, MaxY = maxY, MaxZ = maxZ,
                        });
                        added++;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Runs on success, skip and failure alike. A fragment that throws is
                        // dropped without affecting the rest.
                        if (Marshal.IsComObject(frag))
                        {
                            try { Marshal.ReleaseComObject(frag); } catch { }
                        }
                    }
                }

                // The path is released only after every fragment has been visited.
                if (Marshal.IsComObject(path))
                {
                    try { Marshal.ReleaseComObject(path); } catch { }
                }
            }
            catch (Exception)
            {
            }

            return added;
        }

        /// <summary>
        /// Appends every fragment of one item's own path to the shared buffers and returns how many
        /// it appended. Unlike ExtractFragmentsFromPath, it reads normals, does not weld, applies
        /// no path-membership check and no cancellation, but can cull by distance.
        /// </summary>
        private static int ExtractFromPath(
            ModelItem walkItem,
            List<float> positions,
            List<float> normals,
            List<uint> indices,
            Point3D clashCenter,
            double maxRadiusDocUnits)
        {
            if (walkItem == null)
            {
                return 0;
            }

            int added = 0;
            try
            {
                InwOaPath interopPath = ComApiBridge.ToInwOaPath(walkItem);
                if (interopPath == null)
                {
                    return 0;
                }

                var path = interopPath as InwOaPath3;
                if (path == null)
                {
                    if (Marshal.IsComObject(interopPath))
                    {
                        try { Marshal.ReleaseComObject(interopPath); } catch { }
                    }
                    return 0;
                }

                InwNodeFragsColl frags = path.Fragments();
                if (frags == null)
                {
                    if (Marshal.IsComObject(path))
                    {
                        try { Marshal.ReleaseComObject(path); } catch { }
                    }
                    return 0;
                }

                foreach (object o in frags)
                {
                    var frag = o as InwOaFragment3;
                    if (frag == null) continue;

                    try
                    {
                        double[] m = AsMatrix4(frag.GetLocalToWorldMatrix());
                        // The default collector captures normals and does no welding, so each
                        // triangle corner becomes its own vertex and Vertices.Count equals
                        // Indices.Count.
                        var collector = new TriangleCollector();
                        frag.GenerateSimplePrimitives(
                            nwEVertexProperty.eNORMAL,
                            collector);

                        int vCount = collector.Vertices.Count;
                        var fragPos = new float[vCount * 3];
                        var fragNrm = new float[vCount * 3];
                        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
                        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

                        for (int i = 0; i < vCount; i++)
                        {
                            TriangleCollector.Vec3 v = collector.Vertices[i];

                            TransformPoint(m, v.X, v.Y, v.Z,
                                out double wx, out double wy, out double wz);
                            fragPos[i * 3 + 0] = (float)wx;
                            fragPos[i * 3 + 1] = (float)wy;
                            fragPos[i * 3 + 2] = (float)wz;
                            if (wx < minX) minX = wx;
                            if (wx > maxX) maxX = wx;
                            if (wy < minY) minY = wy;
                            if (wy > maxY) maxY = wy;
                            if (wz < minZ) minZ = wz;
                            if (wz > maxZ) maxZ = wz;

                            TransformNormal(m, v.Nx, v.Ny, v.Nz,
                                out double wnx, out double wny, out double wnz);
                            // Transformed normals are renormalised. A near-zero result, such as a
                            // normal whose read fell back to zero, is left unscaled instead of
                            // being divided by zero.
                            double len = Math.Sqrt(wnx * wnx + wny * wny + wnz * wnz);
                            if (len > 1e-12)
                            {
                                wnx /= len; wny /= len; wnz /= len;
                            }
                            fragNrm[i * 3 + 0] = (float)wnx;
                            fragNrm[i * 3 + 1] = (float)wny;
                            fragNrm[i * 3 + 2] = (float)wnz;
                        }

                        // Culling needs both a centre and a finite radius; the default of infinity
                        // turns it off.
                        if (clashCenter != null && !double.IsPositiveInfinity(maxRadiusDocUnits))
                        {
                            // Per-axis distance from the centre to the box, zero when the centre
                            // lies within that axis range. For example, centre x = 5 with box x in
                            // [0, 2] gives max(0 - 5, 5 - 2, 0) = 3.
                            double dxClamp = Math.Max(Math.Max(minX - clashCenter.X, clashCenter.X - maxX), 0.0);
                            double dyClamp = Math.Max(Math.Max(minY - clashCenter.Y, clashCenter.Y - maxY), 0.0);
                            double dzClamp = Math.Max(Math.Max(minZ - clashCenter.Z, clashCenter.Z - maxZ), 0.0);
                            // This is the Euclidean distance from the centre to the nearest point
                            // of the box. With a radius of 2, the example above (gap 3) is
                            // dropped.
                            double gap = Math.Sqrt(dxClamp * dxClamp + dyClamp * dyClamp + dzClamp * dzClamp);
                            if (gap > maxRadiusDocUnits)
                            {
                                // The transformed arrays are discarded, and the fragment is not
                                // counted but is still released by the finally block.
                                continue;
                            }
                        }

                        // Fragment indices are local to the fragment, so offset
                        // them by the vertices accumulated so far.
                        int baseIndex = positions.Count / 3;
                        for (int i = 0; i < fragPos.Length; i++)
                        {
                            positions.Add(fragPos[i]);
                        }
                        for (int i = 0; i < fragNrm.Length; i++)
                        {
                            normals.Add(fragNrm[i]);
                        }

                        foreach (int localIdx in collector.Indices)
                        {
                            // For example, with 100 vertices already buffered, local index 0
                            // becomes 100.
                            indices.Add((uint)(baseIndex + localIdx));
                        }
                        added++;
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        if (Marshal.IsComObject(frag))
                        {
                            try { Marshal.ReleaseComObject(frag); } catch { }
                        }
                    }
                }

                if (Marshal.IsComObject(path))
                {
                    try { Marshal.ReleaseComObject(path); } catch { }
                }
            }
            catch (Exception)
            {
            }

            return added;
        }

        // ------------------------------------------------------------------
        // COM helpers
        // ------------------------------------------------------------------

        private static object ComGetProperty(object comObj, string name)
        {
            // Performs a late-bound property get through reflection on the COM wrapper. Null comes
            // back for a null object, a missing property or any thrown error, and callers cannot
            // tell these apart from a real null value.
            if (comObj == null) return null;
            try
            {
                return comObj.GetType().InvokeMember(
                    name,
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.GetProperty,
                    null,
                    comObj,
                    null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Shared template; it is returned only as a clone, so writing into a returned matrix
        /// cannot alter it.
        /// </summary>
        private static readonly double[] IdentityMatrix4 = new double[]
        {
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1
        };

        /// <summary>
        /// Returns a 16-element matrix in the layout TransformPoint expects, with translation at
        /// indices 12 to 14. Any form it cannot read gives identity.
        /// </summary>
        private static double[] AsMatrix4(object transformObj)
        {
            if (transformObj == null) return (double[])IdentityMatrix4.Clone();
            object matObj = ComGetProperty(transformObj, "Matrix");
            if (matObj == null) return (double[])IdentityMatrix4.Clone();

            // Try raw array form: 4x4 or 4x3
            var arr = matObj as Array;
            if (arr != null)
            {
                try
                {
                    // The lower bound is honoured because COM arrays may be 1-based.
                    int lo = arr.GetLowerBound(0);
                    // Sixteen or more values are taken as the first 16 in order, with no
                    // reordering.
                    if (arr.Length >= 16)
                    {
                        var m16 = new double[16];
                        for (int i = 0; i < 16; i++) m16[i] = Convert.ToDouble(arr.GetValue(lo + i));
                        return m16;
                    }
                    // Twelve values are read as a 3x3 block followed by translation at indices 9
                    // to 11. The rearrangement makes TransformPoint compute wx = m12[0]*x +
                    // m12[1]*y + m12[2]*z + m12[9], and likewise for y and z.
                    if (arr.Length >= 12)
                    {
                        var m12 = new double[12];
                        for (int i = 0; i < 12; i++) m12[i] = Convert.ToDouble(arr.GetValue(lo + i));
                        return new double[]
                        {
                            m12[0], m12[3], m12[6], 0.0,
                            m12[1], m12[4], m12[7], 0.0,
                            m12[2], m12[5], m12[8], 0.0,
                            m12[9], m12[10], m12[11], 1.0
                        };
                    }
                }
                catch (Exception)
                {
                }
            }

            // Try data1..data16 / data1..data12 fields.
            try
            {
                // In the numbered-field form, data1 to data16 must all be present; otherwise the
                // twelve-field form is tried, starting again from data1.
                var m16 = new double[16];
                bool ok = true;
                for (int i = 0; i < 16; i++)
                {
                    object d = ComGetProperty(matObj, "data" + (i + 1).ToString());
                    if (d == null) { ok = false; break; }
                    m16[i] = Convert.ToDouble(d);
                }
                if (ok) return m16;

                var m12 = new double[12];
                ok = true;
                for (int i = 0; i < 12; i++)
                {
                    object d = ComGetProperty(matObj, "data" + (i + 1).ToString());
                    if (d == null) { ok = false; break; }
                    m12[i] = Convert.ToDouble(d);
                }
                if (ok)
                {
                    return new double[]
                    {
                        m12[0], m12[3], m12[6], 0.0,
                        m12[1], m12[4], m12[7], 0.0,
                        m12[2], m12[5], m12[8], 0.0,
                        m12[9], m12[10], m12[11], 1.0
                    };
                }
            }
            catch (Exception)
            {
            }

            return (double[])IdentityMatrix4.Clone();
        }

        private static bool _loggedUnknownCoordType;

        /// <summary>
        /// Reads a vertex position from an array of at least three numbers, or from an object with
        /// data1..data3, x..z or X..Z properties, tried in that order. If none works, the outputs
        /// stay zero and the vertex lands at the fragment origin.
        /// </summary>
        private static void ReadCoord(InwSimpleVertex v, out float x, out float y, out float z)
        {
            x = y = z = 0f;

            object coordObj;
            try { coordObj = v.coord; } catch { return; }
            if (coordObj == null) return;

            var arr = coordObj as Array;
            if (arr != null)
            {
                try
                {
                    int lo = arr.GetLowerBound(0);
                    if (arr.Length >= 3)
                    {
                        x = Convert.ToSingle(arr.GetValue(lo + 0));
                        y = Convert.ToSingle(arr.GetValue(lo + 1));
                        z = Convert.ToSingle(arr.GetValue(lo + 2));
                        return;
                    }
                }
                catch { }
            }

            // Within a triple, all three properties must be present and convertible; otherwise the
            // next naming is tried.
            foreach (var (xa, ya, za) in new[]
            {
                ("data1", "data2", "data3"),
                ("x", "y", "z"),
                ("X", "Y", "Z")
            })
            {
                object xo = ComGetProperty(coordObj, xa);
                object yo = ComGetProperty(coordObj, ya);
                object zo = ComGetProperty(coordObj, za);
                if (xo != null && yo != null && zo != null)
                {
                    try
                    {
                        x = Convert.ToSingle(xo);
                        y = Convert.ToSingle(yo);
                        z = Convert.ToSingle(zo);
                        return;
                    }
                    catch { }
                }
            }

            if (!_loggedUnknownCoordType)
            {
                _loggedUnknownCoordType = true;
            }
        }

        private static bool _loggedUnknownNormalType;

        /// <summary>
        /// Uses the same lookup order as ReadCoord, applied to the vertex normal. Unreadable
        /// normals stay zero.
        /// </summary>
        private static void ReadNormal(InwSimpleVertex v, out float nx, out float ny, out float nz)
        {
            nx = ny = nz = 0f;

            object nObj;
            try { nObj = v.normal; } catch { return; }
            if (nObj == null) return;

            var arr = nObj as Array;
            if (arr != null)
            {
                try
                {
                    int lo = arr.GetLowerBound(0);
                    if (arr.Length >= 3)
                    {
                        nx = Convert.ToSingle(arr.GetValue(lo + 0));
                        ny = Convert.ToSingle(arr.GetValue(lo + 1));
                        nz = Convert.ToSingle(arr.GetValue(lo + 2));
                        return;
                    }
                }
                catch { }
            }

            foreach (var (xa, ya, za) in new[]
            {
                ("data1", "data2", "data3"),
                ("x", "y", "z"),
                ("X", "Y", "Z")
            })
            {
                object xo = ComGetProperty(nObj, xa);
                object yo = ComGetProperty(nObj, ya);
                object zo = ComGetProperty(nObj, za);
                if (xo != null && yo != null && zo != null)
                {
                    try
                    {
                        nx = Convert.ToSingle(xo);
                        ny = Convert.ToSingle(yo);
                        nz = Convert.ToSingle(zo);
                        return;
                    }
                    catch { }
                }
            }

            if (!_loggedUnknownNormalType)
            {
                _loggedUnknownNormalType = true;
            }
        }

        // ------------------------------------------------------------------
        // Transform helpers
        // ------------------------------------------------------------------

        private static void TransformPoint(double[] m, double x, double y, double z,
            out double wx, out double wy, out double wz)
        {
            // The matrix is column-major: column j sits at j*4 to j*4+3 and translation at 12 to
            // 14. The bottom row is ignored, so there is no perspective divide.
            wx = m[0] * x + m[4] * y + m[8] * z + m[12];
            wy = m[1] * x + m[5] * y + m[9] * z + m[13];
            wz = m[2] * x + m[6] * y + m[10] * z + m[14];
        }

        private static void TransformNormal(double[] m, double nx, double ny, double nz,
            out double wnx, out double wny, out double wnz)
        {
            // Delegates to ClashGlbNormals; ExtractFromPath renormalises the result afterwards.
            ClashGlbNormals.TransformNormal(m, nx, ny, nz, out wnx, out wny, out wnz);
        }

        // ------------------------------------------------------------------
        // Triangle collector callback
        // ------------------------------------------------------------------

        [ComVisible(true)]
        public sealed class TriangleCollector : InwSimplePrimitivesCB
        {
            /// <summary>
            /// Holds a position in fragment-local coordinates, plus a normal that stays zero when
            /// normals are not captured.
            /// </summary>
            public struct Vec3
            {
                public float X, Y, Z;
                public float Nx, Ny, Nz;
            }
            /// <summary>
            /// Indices gets three entries per Triangle callback, each pointing into Vertices.
            /// </summary>
            public List<Vec3> Vertices { get; } = new List<Vec3>(256);
            public List<int> Indices { get; } = new List<int>(512);

            private readonly bool _captureNormals;
            private readonly bool _weld;
            /// <summary>
            /// Created on the first welded vertex, and stays null when welding is off.
            /// </summary>
            private Dictionary<VertexKey, int> _weldMap;

            public TriangleCollector()
                : this(captureNormals: true, weldVertices: false)
            {
            }

            public TriangleCollector(bool captureNormals, bool weldVertices)
            {
                _captureNormals = captureNormals;
                // Welding applies only when normals are off, so a welded vertex never has to
                // choose between differing normals at one position. Asking for both gives an
                // unwelded collector.
                _weld = weldVertices && !captureNormals;
            }

            public bool CapturesNormals => _captureNormals;

            public void Triangle(
                InwSimpleVertex v1,
                InwSimpleVertex v2,
                InwSimpleVertex v3)
            {
                Indices.Add(AddVertex(v1));
                Indices.Add(AddVertex(v2));
                Indices.Add(AddVertex(v3));
            }

            /// <summary>
            /// Lines, points and snap points are ignored, so only triangles reach the mesh.
            /// </summary>
            public void Line(InwSimpleVertex v1, InwSimpleVertex v2) { }

            public void Point(InwSimpleVertex v1) { }

            public void SnapPoint(InwSimpleVertex v1) { }

            private int AddVertex(InwSimpleVertex v)
            {
                ReadCoord(v, out float x, out float y, out float z);

                if (_weld)
                {
                    if (_weldMap == null)
                    {
                        _weldMap = new Dictionary<VertexKey, int>(1024);
                    }
                    var key = new VertexKey(x, y, z);
                    // An exact coordinate match returns the earlier index. For example, a quad
                    // sent as two triangles yields four vertices and six indices.
                    if (_weldMap.TryGetValue(key, out int existing))
                    {
                        return existing;
                    }

                    int newIdx = this.Vertices.Count;
                    this.Vertices.Add(new Vec3 { X = x, Y = y, Z = z });
                    _weldMap.Add(key, newIdx);
                    return newIdx;
                }

                float nx = 0f, ny = 0f, nz = 0f;
                if (_captureNormals)
                {
                    ReadNormal(v, out nx, out ny, out nz);
                }

                // Unwelded: every call appends a vertex, so the indices come out 0, 1, 2, 3 and
                // onward.
                int idx = this.Vertices.Count;
                this.Vertices.Add(new Vec3 { X = x, Y = y, Z = z, Nx = nx, Ny = ny, Nz = nz });
                return idx;
            }

            // Exact-float vertex key used to weld coincident vertices. Exact
            // equality is intentional here (this is topology, not tolerance
            // welding across distinct vertices).
            private readonly struct VertexKey : IEquatable<VertexKey>
            {
                private readonly float _x, _y, _z;
                public VertexKey(float x, float y, float z) { _x = x; _y = y; _z = z; }
                public bool Equals(VertexKey other) => _x == other._x && _y == other._y && _z == other._z;
                public override bool Equals(object obj) => obj is VertexKey k && Equals(k);
                public override int GetHashCode()
                    => (((_x.GetHashCode() * 397) ^ _y.GetHashCode()) * 397) ^ _z.GetHashCode();
            }
        }
    }
}
