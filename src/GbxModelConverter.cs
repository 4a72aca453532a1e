/*
 * Parses a binary model stream holding big-endian values into nodes, markers, regions with
 * permutations, and geometries whose parts carry vertices and strip indexes. It then writes chosen
 * geometries as OBJ text, or nodes and markers as tab-separated text. OpenGbxModel reads fixed
 * header fields for the UV scales and section counts, then walks the sections in file order,
 * bounding each record count with CheckCount. Geometry data takes two passes: one learns each
 * part's counts, and the next rewinds and reads vertices and indexes. Permutation and model
 * markers are merged into MarkersEx and moved by their node's position; LOD picks geometry indexes
 * for SaveObj.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using System.Globalization;

namespace GbxModelConversionLib
{
    public class GbxModelConverter
    {
        /// <summary>
        /// Stream being parsed. OpenGbxModel sets it before any CheckCount call, because CheckCount
        /// measures the bytes left from its current position.
        /// </summary>
        System.IO.Stream reader;

        public Geometry[] Geometries;
        public Node[] Nodes;
        public Marker[] Markers;
        /// <summary>
        /// Permutation markers come first, in region and permutation order, then each model marker
        /// instance. Every position already includes its node's position.
        /// </summary>
        public CombineMarker[] MarkersEx;
        public Region[] Regions;

        /// <summary>
        /// Returns one geometry index per permutation of the region at detail level lod, which must
        /// be 0 to 4 because each GeometryIndexes array has five entries. An entry is -1 where a
        /// permutation has no geometry at that level; SaveObj skips those.
        /// </summary>
        public int[] LOD(int lod, Region region)
        {
            int[] result = new int[region.Permutations.Length];
            for (int i = 0; i < region.Permutations.Length; i++)
                result[i] = region.Permutations[i].GeometryIndexes[lod];
            return result;
        }

        /// <summary>
        /// Collects, across every region, the level-lod geometry index of each permutation whose
        /// name equals permName exactly. The result is in region order and is empty when no name
        /// matches; two regions that each have that name give two indexes.
        /// </summary>
        public int[] LOD(int lod, string permName)
        {
            ArrayList geos = new ArrayList();
            foreach (Region item in Regions)
            {
                for (int i = 0; i < item.Permutations.Length; i++)
                {
                    if (item.Permutations[i].Name == permName)
                        geos.Add(item.Permutations[i].GeometryIndexes[lod]);
                }
            }
            int[] result = new int[geos.Count];
            for (int i = 0; i < geos.Count; i++)
            {
                result[i] = (int)geos[i];
            }
            return result;
        }
        #region Loader
        public GbxModelConverter(Stream r)
        {
            OpenGbxModel(r);
        }

        /// <summary>
        /// Throws when count records of recordSize bytes cannot fit between the current position
        /// and the end of the stream, so a corrupt count fails before its array is allocated. With
        /// 100 bytes left and 64-byte records, a count of 1 passes and 2 throws.
        /// </summary>
        private uint CheckCount(uint count, int recordSize)
        {
            long remaining = reader.Length - reader.Position;
            if (remaining < 0)
                remaining = 0;
            // Integer division rounds down, so a trailing partial record does not count.
            if (count > remaining / recordSize)
                throw new InvalidDataException("Record count exceeds the data left in the model file.");
            return count;
        }

        /// <summary>
        /// The stream must be seekable, because every section is located with Seek. Each section
        /// starts where the previous one ends, so changing any record size below shifts every later
        /// read.
        /// </summary>
        public void OpenGbxModel(Stream r)
        {
            reader = r;
            // BinaryReader reads little-endian, so each multi-byte value read through it goes
            // through an EndianFlip helper to recover the stored big-endian value.
            BinaryReader reader2 = new BinaryReader(reader);

            reader.Seek(0, SeekOrigin.Begin);

            uint totalMarkersCount;
            uint totalNodesCount;
            uint totalRegionsCount;
            uint totalGeometriesCount;
            float uCompress, vCompress;

            int position = 0x40;

            reader.Seek(0x70, SeekOrigin.Begin);
            // The U and V scale factors sit at fixed header offsets 0x70 and 0x74 and are applied
            // to every vertex below.
            uCompress = Functions.FloatEndianFlip(reader2.ReadSingle());
            vCompress = Functions.FloatEndianFlip(reader2.ReadSingle());

            reader.Seek(236, SeekOrigin.Begin);
            // The four section counts come from fixed header offsets twelve bytes apart.
            totalMarkersCount = Functions.UIntEndianFlip(reader2.ReadUInt32());

            reader.Seek(248, SeekOrigin.Begin);
            totalNodesCount = Functions.UIntEndianFlip(reader2.ReadUInt32());

            reader.Seek(260, SeekOrigin.Begin);
            totalRegionsCount = Functions.UIntEndianFlip(reader2.ReadUInt32());

            reader.Seek(272, SeekOrigin.Begin);
            totalGeometriesCount = Functions.UIntEndianFlip(reader2.ReadUInt32());

            // Sections begin at 0x128 with the marker headers, which are followed directly by all
            // their instances.
            position = 0x128;

            //reading markers count:
            reader.Seek(position, SeekOrigin.Begin);
            // Each marker header is 64 bytes: a 32-byte name, 20 skipped bytes, the instance count
            // and 8 skipped bytes.
            Markers = new Marker[CheckCount(totalMarkersCount, 64)];
            for (int i = 0; i < totalMarkersCount; i++)
            {
                string str;

                str = Encoding.ASCII.GetString(reader2.ReadBytes(32));
                // Cuts the name at its first zero byte. A name that fills all 32 bytes with no
                // zero byte makes IndexOf return -1 and Remove throw.
                str = str.Remove(str.IndexOf(Functions.Chr(0), StringComparison.Ordinal), 32 - str.IndexOf(Functions.Chr(0), StringComparison.Ordinal));

                Markers[i] = new Marker();
                Markers[i].Name = str;

                reader.Seek(20, SeekOrigin.Current);

                // Only the array is sized here. Instances follow after all the marker headers, so
                // they are read in a separate loop.
                Markers[i].Instances = new Marker.Instance[CheckCount(Functions.UIntEndianFlip(reader2.ReadUInt32()), 32)];

                reader.Seek(8, SeekOrigin.Current);
            }

            //reading marker instances:
            foreach (Marker item in Markers)
            {
                // Each instance is 32 bytes: region, permutation and node index as single bytes,
                // one skipped byte, then the seven floats X, Y, Z, I, J, K, W.
                for (int i = 0; i < item.Instances.Length; i++)
                {
                    item.Instances[i] = new Marker.Instance();

                    item.Instances[i].RegionIndex = reader2.ReadByte();
                    item.Instances[i].PermutationIndex = reader2.ReadByte();
                    item.Instances[i].NodeIndex = reader2.ReadByte();

                    reader.Seek(1, SeekOrigin.Current);

                    item.Instances[i].X = Functions.FloatEndianFlip(reader2.ReadSingle());
                    item.Instances[i].Y = Functions.FloatEndianFlip(reader2.ReadSingle());
                    item.Instances[i].Z = Functions.FloatEndianFlip(reader2.ReadSingle());
                    item.Instances[i].I = Functions.FloatEndianFlip(reader2.ReadSingle());
                    item.Instances[i].J = Functions.FloatEndianFlip(reader2.ReadSingle());
                    item.Instances[i].K = Functions.FloatEndianFlip(reader2.ReadSingle());
                    item.Instances[i].W = Functions.FloatEndianFlip(reader2.ReadSingle());
                }
            }

            // Node records start right after the last instance, so the current position becomes
            // the section base.
            position = (int)reader.Position;

            //reading nodes count:
            reader.Seek(position, SeekOrigin.Begin);
            // Each node record is 156 bytes: a 32-byte name, 4 skipped bytes, a 2-byte parent
            // index, 2 skipped bytes, seven floats and 88 skipped bytes.
            Nodes = new Node[CheckCount(totalNodesCount, 156)];
            for (int i = 0; i < totalNodesCount; i++)
            {
                string str;

                str = Encoding.ASCII.GetString(reader2.ReadBytes(32));
                str = str.Remove(str.IndexOf(Functions.Chr(0), StringComparison.Ordinal), 32 - str.IndexOf(Functions.Chr(0), StringComparison.Ordinal));

                Nodes[i] = new Node();

                Nodes[i].Name = str;

                reader.Seek(4, SeekOrigin.Current);

                // The parent index stays unsigned, so a stored 0xFFFF reads as 65535 and marks a
                // node with no parent.
                Nodes[i].ParentNodeIndex = Functions.Int16EndianFlip(reader2.ReadUInt16());

                reader.Seek(2, SeekOrigin.Current);

                Nodes[i].X = Functions.FloatEndianFlip(reader2.ReadSingle());
                Nodes[i].Y = Functions.FloatEndianFlip(reader2.ReadSingle());
                Nodes[i].Z = Functions.FloatEndianFlip(reader2.ReadSingle());
                Nodes[i].I = Functions.FloatEndianFlip(reader2.ReadSingle());
                Nodes[i].J = Functions.FloatEndianFlip(reader2.ReadSingle());
                Nodes[i].K = Functions.FloatEndianFlip(reader2.ReadSingle());
                Nodes[i].W = Functions.FloatEndianFlip(reader2.ReadSingle());

                // Only translation is accumulated. The parent's X, Y and Z, already summed when
                // the parent was read, are added, while I, J, K and W stay as read. A child at 1,
                // 0, 0 under a parent at 2, 3, 0 ends at 3, 3, 0.
                if (Nodes[i].ParentNodeIndex != 65535)
                {
                    // A parent must come before its child so that its position is already summed.
                    // A parent index at or after the node's own index throws, which also rejects
                    // indexes past the array.
                    if (Nodes[i].ParentNodeIndex >= i)
                        throw new InvalidDataException("Node parent index is out of range.");
                    Nodes[i].X += Nodes[Nodes[i].ParentNodeIndex].X;
                    Nodes[i].Y += Nodes[Nodes[i].ParentNodeIndex].Y;
                    Nodes[i].Z += Nodes[Nodes[i].ParentNodeIndex].Z;
                }

                reader.Seek(88, SeekOrigin.Current);
            }

            // The count times 156 is added to the node base, not the stream position, to locate
            // the region headers.
            position += (int)totalNodesCount * 156;

            //reading regions count:
            reader.Seek(position, SeekOrigin.Begin);
            // Each region header is 76 bytes: a 32-byte name, 32 skipped bytes, the permutation
            // count and 8 skipped bytes.
            Regions = new Region[CheckCount(totalRegionsCount, 76)];
            for (int i = 0; i < totalRegionsCount; i++)
            {
                Regions[i] = new Region();

                string str;

                str = Encoding.ASCII.GetString(reader2.ReadBytes(32));
                str = str.Remove(str.IndexOf(Functions.Chr(0), StringComparison.Ordinal), 32 - str.IndexOf(Functions.Chr(0), StringComparison.Ordinal));
                Regions[i].Name = str;

                reader.Seek(32, SeekOrigin.Current);

                Regions[i].Permutations = new Region.Permutation[CheckCount(Functions.UIntEndianFlip(reader2.ReadUInt32()), 0x58)];

                reader.Seek(8, SeekOrigin.Current);
            }

            // Permutation and marker data follow the region headers. Position is advanced by each
            // record read below, so it ends at the geometry headers.
            position += (int)totalRegionsCount * 76;

            reader.Seek(position, SeekOrigin.Begin);
            //Reading permutations:
            for (int i = 0; i < totalRegionsCount; i++)
            {
                // Each permutation record is 0x58 bytes: a 32-byte name, 32 skipped bytes, five
                // geometry indexes, 2 skipped bytes, the marker count and 8 skipped bytes. All of
                // a region's permutations come before that region's markers.
                for (int i2 = 0; i2 < Regions[i].Permutations.Length; i2++)
                {
                    Regions[i].Permutations[i2] = new Region.Permutation();

                    string str;

                    str = Encoding.ASCII.GetString(reader2.ReadBytes(32));
                    str = str.Remove(str.IndexOf(Functions.Chr(0), StringComparison.Ordinal), 32 - str.IndexOf(Functions.Chr(0), StringComparison.Ordinal));
                    Regions[i].Permutations[i2].Name = str;

                    reader.Seek(32, SeekOrigin.Current);

                    // Casting through short turns a stored 0xFFFF into -1, which the link-up below
                    // treats as no geometry.
                    Regions[i].Permutations[i2].GeometryIndexes[0] = (short)Functions.Int16EndianFlip(reader2.ReadUInt16());
                    Regions[i].Permutations[i2].GeometryIndexes[1] = (short)Functions.Int16EndianFlip(reader2.ReadUInt16());
                    Regions[i].Permutations[i2].GeometryIndexes[2] = (short)Functions.Int16EndianFlip(reader2.ReadUInt16());
                    Regions[i].Permutations[i2].GeometryIndexes[3] = (short)Functions.Int16EndianFlip(reader2.ReadUInt16());
                    Regions[i].Permutations[i2].GeometryIndexes[4] = (short)Functions.Int16EndianFlip(reader2.ReadUInt16());

                    reader.Seek(2, SeekOrigin.Current);

                    Regions[i].Permutations[i2].Markers = new Region.Permutation.Marker[CheckCount(Functions.UIntEndianFlip(reader2.ReadUInt32()), 80)];

                    reader.Seek(8, SeekOrigin.Current);

                    position += 0x58;
                }

                //Reading markers:
                for (int i2 = 0; i2 < Regions[i].Permutations.Length; i2++)
                {
                    // Each permutation marker record is 80 bytes: a 32-byte name, a node index, 2
                    // skipped bytes, seven floats and 16 skipped bytes.
                    for (int i3 = 0; i3 < Regions[i].Permutations[i2].Markers.Length; i3++)
                    {
                        Regions[i].Permutations[i2].Markers[i3] = new Region.Permutation.Marker();

                        Region.Permutation.Marker marker = Regions[i].Permutations[i2].Markers[i3];
                        string str;

                        str = Encoding.ASCII.GetString(reader2.ReadBytes(32));
                        str = str.Remove(str.IndexOf(Functions.Chr(0), StringComparison.Ordinal), 32 - str.IndexOf(Functions.Chr(0), StringComparison.Ordinal));
                        marker.Name = str;

                        marker.NodeIndex = Functions.Int16EndianFlip(reader2.ReadUInt16());

                        reader.Seek(2, SeekOrigin.Current);

                        // In this record the I, J, K, W floats come before X, Y, Z, unlike in node
                        // and instance records.
                        marker.I = Functions.FloatEndianFlip(reader2.ReadSingle());
                        marker.J = Functions.FloatEndianFlip(reader2.ReadSingle());
                        marker.K = Functions.FloatEndianFlip(reader2.ReadSingle());
                        marker.W = Functions.FloatEndianFlip(reader2.ReadSingle());
                        marker.X = Functions.FloatEndianFlip(reader2.ReadSingle());
                        marker.Y = Functions.FloatEndianFlip(reader2.ReadSingle());
                        marker.Z = Functions.FloatEndianFlip(reader2.ReadSingle());

                        reader.Seek(16, SeekOrigin.Current);

                        position += 80;
                    }
                }
            }

            //read geometries count:
            reader.Seek(position, SeekOrigin.Begin);
            // Each geometry header is 48 bytes: 36 skipped bytes, the part count and 8 skipped
            // bytes.
            Geometries = new Geometry[CheckCount(totalGeometriesCount, 48)];

            for (int i = 0; i < totalGeometriesCount; i++)
            {
                Geometries[i] = new Geometry();

                reader.Seek(36, SeekOrigin.Current);

                Geometries[i].Parts = new Geometry.Part[CheckCount(Functions.UIntEndianFlip(reader2.ReadUInt32()), 0x84)];

                reader.Seek(8, SeekOrigin.Current);
            }

            //geos
            foreach (Region region in Regions)
            {
                foreach (Region.Permutation p in region.Permutations)
                {
                    // Links each detail level to its Geometry object. Parts are filled in later
                    // through the same shared objects, so the permutations see them. An index
                    // other than -1 that lies outside Geometries throws here.
                    p.Geometries[0] = p.GeometryIndexes[0] == -1 ? null : Geometries[p.GeometryIndexes[0]];
                    p.Geometries[1] = p.GeometryIndexes[1] == -1 ? null : Geometries[p.GeometryIndexes[1]];
                    p.Geometries[2] = p.GeometryIndexes[2] == -1 ? null : Geometries[p.GeometryIndexes[2]];
                    p.Geometries[3] = p.GeometryIndexes[3] == -1 ? null : Geometries[p.GeometryIndexes[3]];
                    p.Geometries[4] = p.GeometryIndexes[4] == -1 ? null : Geometries[p.GeometryIndexes[4]];
                }
            }

            // Position now marks the first geometry's part headers. The first pass below leaves
            // the stream elsewhere, and the second pass rewinds to this point.
            position += (int)totalGeometriesCount * 48;

            //read geo parts:
            for (int i = 0; i < totalGeometriesCount; i++)
            {
                // First pass: reads each 0x84-byte part header for its three counts, then steps
                // over the geometry's vertex and index data using the summed counts to reach the
                // next geometry's part headers.
                for (int i2 = 0; i2 < Geometries[i].Parts.Length; i2++)
                {
                    Geometries[i].Parts[i2] = new Geometry.Part();

                    reader.Seek(32, SeekOrigin.Current);

                    Geometries[i].Parts[i2].UncompressedVertsCount = Functions.UIntEndianFlip(reader2.ReadUInt32());

                    reader.Seek(8, SeekOrigin.Current);

                    Geometries[i].Parts[i2].CompressedVertsCount = Functions.UIntEndianFlip(reader2.ReadUInt32());

                    reader.Seek(8, SeekOrigin.Current);

                    Geometries[i].Parts[i2].TrianglesCount = Functions.UIntEndianFlip(reader2.ReadUInt32());

                    reader.Seek(0x48, SeekOrigin.Current);
                }

                // The three relative seeks add up to the whole vertex and index block of this
                // geometry: 0x44 bytes per uncompressed vertex, 32 per compressed vertex and 6 per
                // index triple.
                reader.Seek(Geometries[i].TotalUncompressedVertsCount() * 0x44, SeekOrigin.Current);

                reader.Seek(Geometries[i].TotalCompressedVertsCount() * 0x20, SeekOrigin.Current);

                reader.Seek(Geometries[i].TotalTrianglesCount() * 0x06, SeekOrigin.Current);
            }

            // Second pass: rewinds to the first geometry's part headers and steps over them, since
            // their counts are already known.
            reader.Seek(position, SeekOrigin.Begin);

            //Read verts:
            for (int i = 0; i < totalGeometriesCount; i++)
            {
                reader.Seek(Geometries[i].Parts.Length * 0x84, SeekOrigin.Current);

                for (int i2 = 0; i2 < Geometries[i].Parts.Length; i2++)
                {
                    Geometry.Part part = Geometries[i].Parts[i2];
                    // Each uncompressed vertex is 0x44 bytes: X, Y, Z, 12 skipped bytes, I, J, K,
                    // 12 skipped bytes, U, V and 12 skipped bytes.
                    part.Verts = new Vertex[CheckCount(part.UncompressedVertsCount, 0x44)];

                    for (int i3 = 0; i3 < part.UncompressedVertsCount; i3++)
                    {
                        part.Verts[i3] = new Vertex();

                        part.Verts[i3].X = Functions.FloatEndianFlip(reader2.ReadSingle());
                        part.Verts[i3].Y = Functions.FloatEndianFlip(reader2.ReadSingle());
                        part.Verts[i3].Z = Functions.FloatEndianFlip(reader2.ReadSingle());

                        reader.Seek(12, SeekOrigin.Current);

                        part.Verts[i3].I = Functions.FloatEndianFlip(reader2.ReadSingle());
                        part.Verts[i3].J = Functions.FloatEndianFlip(reader2.ReadSingle());
                        part.Verts[i3].K = Functions.FloatEndianFlip(reader2.ReadSingle());

                        reader.Seek(12, SeekOrigin.Current);

                        //read UV:
                        part.Verts[i3].U = Functions.FloatEndianFlip(reader2.ReadSingle());
                        // A stored scale of 0 is replaced by 1; otherwise every U would become -1.
                        // The replacement persists for later vertices.
                        if (uCompress == 0.0)
                            uCompress = 1;
                        // Scales U and shifts it down by one: a stored 0.75 with a scale of 2
                        // gives 0.5.
                        part.Verts[i3].U = part.Verts[i3].U * uCompress - 1;

                        part.Verts[i3].V = Functions.FloatEndianFlip(reader2.ReadSingle());
                        if (vCompress == 0.0)
                            vCompress = 1;
                        // Scales V about 0.5 and mirrors it: a stored 0.25 with a scale of 1 gives
                        // (0.25 - 0.5) * -1 + 0.5 = 0.75.
                        part.Verts[i3].V = (float)((part.Verts[i3].V - 0.5) * (-vCompress) + 0.5);

                        reader.Seek(12, SeekOrigin.Current);
                    }

                    reader.Seek((int)(part.CompressedVertsCount * 32), SeekOrigin.Current);

                    // Indexes are stored as triples of shorts that together form one strip. A -1
                    // ends the strip early. The stored triples after the one that holds the -1
                    // are skipped.
                    part.Indexes = new int[CheckCount(part.TrianglesCount, 6) * 3];
                    // Saved so the stream can land after the full index block even when the loop
                    // below stops early.
                    long indexStart = reader.Position;
                    int index = 0;
                    for (int i3 = 0; i3 < part.TrianglesCount; i3++)
                    {
                        part.Indexes[index] = (short)Functions.Int16EndianFlip(reader2.ReadUInt16());
                        part.Indexes[index + 1] = (short)Functions.Int16EndianFlip(reader2.ReadUInt16());
                        part.Indexes[index + 2] = (short)Functions.Int16EndianFlip(reader2.ReadUInt16());

                        // Only the second and third values of a triple are tested for -1, and the
                        // kept count includes the values before it. The triples (0, 1, 2) and (3,
                        // -1, 5) give a RealIndexCount of 4.
                        if (part.Indexes[index + 1] == -1) { index++; break; }
                        if (part.Indexes[index + 2] == -1) { index += 2; break; }
                        index += 3;
                    }
                    part.RealIndexCount = index;
                    // Each part's index block takes TrianglesCount * 6 bytes whether or not it was
                    // all read, so the next part starts there.
                    reader.Seek(indexStart + part.TrianglesCount * 6, SeekOrigin.Begin);
                }
            }

            // Closing the BinaryReader also closes the caller's stream. The steps below use only
            // objects already in memory.
            reader2.Close();

            //combining geometry markers:
            int markerTotalCount = 0;
            // Sizes MarkersEx for every permutation marker plus every model marker instance, so
            // the two fill loops below end exactly at its length.
            foreach (Region item in Regions)
                markerTotalCount += item.TotalMarkersCount();
            foreach (Marker item in Markers)
                markerTotalCount += item.Instances.Length;
            MarkersEx = new CombineMarker[markerTotalCount];

            int markExCout = 0;
            for (int i = 0; i < Regions.Length; i++)
            {
                for (int i2 = 0; i2 < Regions[i].Permutations.Length; i2++)
                {
                    for (int i3 = 0; i3 < Regions[i].Permutations[i2].Markers.Length; i3++)
                    {
                        MarkersEx[markExCout] = new CombineMarker();

                        MarkersEx[markExCout].Name = Regions[i].Permutations[i2].Markers[i3].Name;
                        // A permutation marker takes its region and permutation from the loop
                        // counters, because its record stores only a node index.
                        MarkersEx[markExCout].PermutationIndex = i2;
                        MarkersEx[markExCout].RegionIndex = i;
                        MarkersEx[markExCout].NodeIndex = Regions[i].Permutations[i2].Markers[i3].NodeIndex;

                        MarkersEx[markExCout].X = Regions[i].Permutations[i2].Markers[i3].X;
                        MarkersEx[markExCout].Y = Regions[i].Permutations[i2].Markers[i3].Y;
                        MarkersEx[markExCout].Z = Regions[i].Permutations[i2].Markers[i3].Z;
                        MarkersEx[markExCout].I = Regions[i].Permutations[i2].Markers[i3].I;
                        MarkersEx[markExCout].J = Regions[i].Permutations[i2].Markers[i3].J;
                        MarkersEx[markExCout].K = Regions[i].Permutations[i2].Markers[i3].K;
                        MarkersEx[markExCout].W = Regions[i].Permutations[i2].Markers[i3].W;

                        markExCout++;
                    }
                }
            }
            //combining model markers:
            foreach (Marker item in Markers)
            {
                foreach (Marker.Instance instance in item.Instances)
                {
                    MarkersEx[markExCout] = new CombineMarker();

                    MarkersEx[markExCout].Name = item.Name;

                    MarkersEx[markExCout].X = instance.X;
                    MarkersEx[markExCout].Y = instance.Y;
                    MarkersEx[markExCout].Z = instance.Z;
                    MarkersEx[markExCout].I = instance.I;
                    MarkersEx[markExCout].J = instance.J;
                    MarkersEx[markExCout].K = instance.K;
                    MarkersEx[markExCout].W = instance.W;

                    MarkersEx[markExCout].NodeIndex = instance.NodeIndex;
                    MarkersEx[markExCout].RegionIndex = instance.RegionIndex;
                    MarkersEx[markExCout].PermutationIndex = instance.PermutationIndex;

                    markExCout++;
                }
            }

            //applying the noded translations to markers:
            foreach (CombineMarker item in MarkersEx)
            {
                // Adds the node's summed position to the marker's X, Y and Z, leaving I, J, K and
                // W unchanged. A node index outside Nodes throws here.
                item.X += Nodes[item.NodeIndex].X;
                item.Y += Nodes[item.NodeIndex].Y;
                item.Z += Nodes[item.NodeIndex].Z;
            }
        }
        #endregion
        #region Save
        /// <summary>
        /// Writes the geometries in gIndex, skipping -1 entries, as one OBJ text. All vertex lines
        /// come first, then all texture lines, then all GetNormals lines, then faces per geometry.
        /// Each pass walks geometries, parts and vertices in the same order, so one number names a
        /// vertex in all three lists. Closing the writer also closes w.
        /// </summary>
        public void SaveObj(Stream w, int[] gIndex)
        {
            StreamWriter writer = new StreamWriter(w);

            writer.WriteLine("#GBXModel Export by ExampleAuthor");

            Geometry geo;
            foreach (int g in gIndex)
            {
                if (g == -1)
                    continue;
                geo = Geometries[g];
                
                for (int i = 0; i < geo.Parts.Length; i++)
                {
                    for (int v = 0; v < geo.Parts[i].Verts.Length; v++)
                    {
                        writer.WriteLine(geo.Parts[i].Verts[v].GetTranslation());
                    }
                }
            }
            foreach (int g in gIndex)
            {
                if (g == -1)
                    continue;
                geo = Geometries[g];
                
                for (int i = 0; i < geo.Parts.Length; i++)
                {
                    for (int v = 0; v < geo.Parts[i].Verts.Length; v++)
                    {
                        writer.WriteLine(geo.Parts[i].Verts[v].GetTextureVerts());
                    }
                }
            }
            foreach (int g in gIndex)
            {
                if (g == -1)
                    continue;
                geo = Geometries[g];

                for (int i = 0; i < geo.Parts.Length; i++)
                {
                    for (int v = 0; v < geo.Parts[i].Verts.Length; v++)
                    {
                        writer.WriteLine(geo.Parts[i].Verts[v].GetNormals());
                    }
                }
            }

            //writing faces:
            int i1, i2, i3;
            Geometry.Part part;
            // OBJ indexes start at 1. Count is the file-wide number of the current part's first
            // vertex, and it shifts the part-local indexes.
            int count = 1;
            foreach (int g in gIndex)
            {
                if (g == -1)
                    continue;
                geo = Geometries[g];

                writer.WriteLine("g object_" + g.ToString());

                for (int i = 0; i < geo.Parts.Length; i++)
                {
                    part = geo.Parts[i];

                    // Decodes a triangle strip: each index from the third on forms a face with the
                    // two before it, and the last two are swapped when i4 is even. For indexes a,
                    // b, c, d the faces are (a, c, b) and (b, c, d).
                    for (int i4 = 2; i4 < part.RealIndexCount; i4++)
                    {
                        i1 = part.Indexes[i4 - 2];
                        // True when i4 is odd, because the double division keeps the half that
                        // integer division drops: 3 / 2.0 - 3 / 2 = 0.5.
                        if ((double)i4 / 2 - i4 / 2 != 0)
                        {
                            i2 = part.Indexes[i4 - 1];
                            i3 = part.Indexes[i4];
                        }
                        else
                        {
                            i2 = part.Indexes[i4];
                            i3 = part.Indexes[i4 - 1];
                        }

                        i1 += count;
                        i2 += count;
                        i3 += count;

                        // Triangles with a repeated vertex have no area and are left out.
                        if (!(i1 == i2 || i2 == i3 || i3 == i1))
                        {
                            // Each corner is written as n/n/n, using the same number for the
                            // position, texture and GetNormals line.
                            string[] writeText = new string[18] {"f ",
					        (i1).ToString(),
					        "/",
					        (i1).ToString(),
					        "/",
					        (i1).ToString(),
					        " ",
					        (i2).ToString(),
					        "/",
					        (i2).ToString(),
					        "/",
					        (i2).ToString(),
					        " ",
					        (i3).ToString(),
					        "/",
					        (i3).ToString(),
					        "/",
					        (i3).ToString()
					        };

                            writer.WriteLine(String.Concat(writeText));
                        }
                    }
                    // The stored vertex count equals this part's Verts length, so count stays
                    // aligned with the vertex lines.
                    count += (int)part.UncompressedVertsCount;
                }
            }
            writer.Close();
        }
        /// <summary>
        /// Writes the nodes and then the merged markers as plain text, each list starting with a
        /// count line. Each entry takes four lines: the name, an index (the parent for nodes, the
        /// node for markers), X Y Z, and I J K W, with tab separators and invariant culture.
        /// Closing the writer also closes s.
        /// </summary>
        public void SaveNodesMarkers(Stream s, int Region)
        {
            StreamWriter writer = new StreamWriter(s);

            string wtext;

            writer.WriteLine(Nodes.Length);
            foreach (Node node in Nodes)
            {
                writer.WriteLine(node.Name);
                // The Int16 cast writes a missing parent, stored as 65535, as -1.
                writer.WriteLine((Int16)node.ParentNodeIndex);
                wtext = node.X.ToString(CultureInfo.InvariantCulture) + "\t" + node.Y.ToString(CultureInfo.InvariantCulture) + "\t" + node.Z.ToString(CultureInfo.InvariantCulture);
                writer.WriteLine(wtext);
                wtext = node.I.ToString(CultureInfo.InvariantCulture) + "\t" + node.J.ToString(CultureInfo.InvariantCulture) + "\t" + node.K.ToString(CultureInfo.InvariantCulture) + "\t" + node.W.ToString(CultureInfo.InvariantCulture);
                writer.WriteLine(wtext);
            }

            writer.WriteLine(MarkersEx.Length);
            foreach (CombineMarker item in MarkersEx)
            {
                writer.WriteLine(item.Name);
                writer.WriteLine((Int16)item.NodeIndex);
                wtext = item.X.ToString(CultureInfo.InvariantCulture) + "\t" + item.Y.ToString(CultureInfo.InvariantCulture) + "\t" + item.Z.ToString(CultureInfo.InvariantCulture);
                writer.WriteLine(wtext);
                wtext = item.I.ToString(CultureInfo.InvariantCulture) + "\t" + item.J.ToString(CultureInfo.InvariantCulture) + "\t" + item.K.ToString(CultureInfo.InvariantCulture) + "\t" + item.W.ToString(CultureInfo.InvariantCulture);
                writer.WriteLine(wtext);
            }

            writer.Close();
        }
        #endregion

        public class Functions
        {
            /// <summary>
            /// Rewrites a number with an uppercase E exponent as plain digits. 1.5E-3 becomes
            /// 0.0015, and -1.5E-3 becomes -0.0015 once the sign is moved to the front. 1.5E+3
            /// becomes 1500. Strings without an E are returned unchanged.
            /// </summary>
            public static string ExpandPoint(string num)
            {
                if (num.Length != num.Replace("E", "").Length)
                {
                    string[] split = num.Split('E');
                    int shifting;
                    shifting = Convert.ToInt32(split[1]);
                    num = split[0];
                    num = num.Replace(".", "");

                    if (shifting < 0)
                    {
                        shifting *= -1;
                        shifting -= 1;
                        for (int i = 0; i < shifting; i++)
                        {
                            num = "0" + num;
                        }
                        num = "0." + num;

                        if (num.Length != num.Replace("-", "").Length)
                        {
                            num = num.Replace("-", "");
                            num = "-" + num;
                        }
                    }
                    else
                    {
                        // Subtracts the digits already present after the first one: mantissa 15
                        // with exponent 3 gets two zeros appended.
                        shifting -= num.Replace("-", "").Length - 1;

                        for (int i = 0; i < shifting; i++)
                        {
                            num = num + "0";
                        }
                    }
                }
                return num;
            }

            /// <summary>
            /// Parses an invariant-culture number and splits lowercase e notation by hand: 2.5e3
            /// gives 2.5 * 10^3 = 2500.
            /// </summary>
            public static double GetDouble(string num)
            {
                if (num != num.Replace("e", ""))
                {
                    string[] split = num.Split('e');
                    return Convert.ToDouble(split[0], CultureInfo.InvariantCulture) * Math.Pow(10, Convert.ToDouble(split[1], CultureInfo.InvariantCulture));
                }
                else
                    return Convert.ToDouble(num, CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Reverses the four bytes: 0x11223344 becomes 0x44332211.
            /// </summary>
            public static uint UIntEndianFlip(uint val)
            {
                return ((val << 24) & 0xFF000000) +
                             ((val << 8) & 0x00FF0000) +
                             ((val >> 8) & 0x0000FF00) +
                             ((val >> 24) & 0x000000FF);
            }
            /// <summary>
            /// Swaps the two bytes: 0x1234 becomes 0x3412. Callers cast the result to short where
            /// -1 must survive.
            /// </summary>
            public static ushort Int16EndianFlip(ushort val)
            {
                return (ushort)(((val << 8) & 0xFF00) + ((val >> 8) & 0x00FF));
            }

            /// <summary>
            /// Copies a boxed value's marshaled bytes, in native order, into a new array through a
            /// temporary unmanaged buffer.
            /// </summary>
            public static byte[] RawSerialize(object anything)
            {
                int rawsize = Marshal.SizeOf(anything);
                IntPtr buffer = Marshal.AllocHGlobal(rawsize);
                Marshal.StructureToPtr(anything, buffer, false);
                byte[] rawdatas = new byte[rawsize];
                Marshal.Copy(buffer, rawdatas, 0, rawsize);
                Marshal.FreeHGlobal(buffer);
                return rawdatas;
            }
            /// <summary>
            /// Rebuilds a value of anytype from the start of rawdatas. Returns null when the array
            /// is shorter than the type's marshaled size.
            /// </summary>
            public static object RawDeserialize(byte[] rawdatas, Type anytype)
            {
                int rawsize = Marshal.SizeOf(anytype);
                if (rawsize > rawdatas.Length)
                    return null;
                IntPtr buffer = Marshal.AllocHGlobal(rawsize);
                Marshal.Copy(rawdatas, 0, buffer, rawsize);
                object retobj = Marshal.PtrToStructure(buffer, anytype);
                Marshal.FreeHGlobal(buffer);
                return retobj;
            }

            /// <summary>
            /// Reverses the float's four bytes through RawSerialize and RawDeserialize. On a
            /// little-endian host, this recovers a big-endian float that BinaryReader read as
            /// little-endian.
            /// </summary>
            public static float FloatEndianFlip(float val)
            {
                byte[] bytes = RawSerialize(val);
                Array.Reverse(bytes);
                val = (float)RawDeserialize(bytes, typeof(float));
                return val;
            }

            /// <summary>
            /// Writes Value into ByteArray at Offset with its native byte order reversed.
            /// WriteShort and WriteInt do the same for 2 and 4 bytes.
            /// </summary>
            public static void WriteSingle(ref byte[] ByteArray, float Value, int Offset)
            {
                byte[] bytes = RawSerialize(Value);
                Array.Reverse(bytes);
                Array.Copy(bytes, 0, ByteArray, Offset, 4);
            }
            public static void WriteShort(ref byte[] ByteArray, short Value, int Offset)
            {
                byte[] bytes = RawSerialize(Value);
                Array.Reverse(bytes);
                Array.Copy(bytes, 0, ByteArray, Offset, 2);
            }
            public static void WriteInt(ref byte[] ByteArray, int Value, int Offset)
            {
                byte[] bytes = RawSerialize(Value);
                Array.Reverse(bytes);
                Array.Copy(bytes, 0, ByteArray, Offset, 4);
            }

            /// <summary>
            /// Returns the one-character string for a code; the loader uses Chr(0) to find where a
            /// stored name ends. Codes outside 0 to 255 throw ApplicationException.
            /// </summary>
            public static string Chr(int asciiCode)
            {
                if (asciiCode >= 0 && asciiCode <= 255)
                {
                    System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
                    byte[] byteArray = new byte[] { (byte)asciiCode };
                    string strCharacter = asciiEncoding.GetString(byteArray);
                    return (strCharacter);
                }
                else
                    throw new System.ApplicationException("ASCII Code is not valid.");
            }
        }
    }
}
