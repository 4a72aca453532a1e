/*
 * Tests the converter against a small big-endian model that is built byte by byte in memory. Load
 * places fields with the library's own write helpers and then parses only the filled prefix. Each
 * test checks one stage: parsing, rejecting damaged data, combining markers, choosing by detail
 * level, OBJ and text export, the endian and number-text helpers, and the count totals. The buffer
 * and cursor belong to each test instance, and xUnit builds a new instance for every test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using GbxModelConversionLib;
using Xunit;

namespace GbxModelConversionLib.Tests
{
    public class GbxModelConverterTests
    {
        /// <summary>
        /// The buffer is fixed at 4096 bytes and Load passes on only the first pos bytes, so gaps
        /// that are never written stay zero and the whole model must fit.
        /// </summary>
        byte[] data = new byte[4096];
        int pos;

        // Every test runs under a culture whose decimal separator is a comma.
        public GbxModelConverterTests()
        {
            // The assertions below expect dot separators, so when they pass, export and number
            // parsing ignore the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        }

        /// <summary>
        /// Each helper advances pos by the size of the value after writing it, so consecutive calls
        /// lay fields out back to back.
        /// </summary>
        void Ints(params int[] values)
        {
            foreach (int v in values) { GbxModelConverter.Functions.WriteInt(ref data, v, pos); pos += 4; }
        }
        void Shorts(params short[] values)
        {
            foreach (short v in values) { GbxModelConverter.Functions.WriteShort(ref data, v, pos); pos += 2; }
        }
        void Floats(params float[] values)
        {
            foreach (float v in values) { GbxModelConverter.Functions.WriteSingle(ref data, v, pos); pos += 4; }
        }
        void Name(string name)
        {
            // Names take fixed 32-byte slots: the ASCII bytes are copied in and the rest of the
            // slot stays zero.
            Encoding.ASCII.GetBytes(name).CopyTo(data, pos);
            pos += 32;
        }
        void Part(int verts, int compressed, int triangles)
        {
            // The vertex, compressed-vertex and triangle counts sit between skipped gaps, giving
            // 32+4+8+4+8+4+72 = 132 bytes per part.
            pos += 32; Ints(verts); pos += 8; Ints(compressed); pos += 8; Ints(triangles); pos += 72;
        }
        void Verts(int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Vertex i gets X = i, so the OBJ lines can be told apart, and the small 0.00001
                // shows whether numbers are written without exponent notation.
                Floats(i, 0, 0); pos += 12; Floats(0, 0.00001f, 0.5f); pos += 12; Floats(0.75f, 0.25f); pos += 12;
            }
        }

        // Two nodes, a model marker, regions "body" (base, damaged) and "head" (base), and two
        // geometries: geometry 0 has two parts (4 verts with one compressed and a strip that ends a
        // triple early, then 3), geometry 1 one. "damaged" has no geometry at detail level 4.
        GbxModelConverter Load(int nodeCount = 2, short childParent = 0)
        {
            // The first values go at absolute offsets; from 0x128 on, each block starts where the
            // previous one ended, so the order of these calls matters.
            pos = 0x70; Floats(2, 1);
            pos = 236; Ints(1);
            pos = 248; Ints(nodeCount);
            pos = 260; Ints(2);
            pos = 272; Ints(2);
            pos = 0x128;
            Name("mm"); pos += 20; Ints(1); pos += 8;
            data[pos + 1] = 1; data[pos + 2] = 1; pos += 4; Floats(1, 0, 0, 0, 0, 0, 1);
            Name("root"); pos += 4; Shorts(-1); pos += 2; Floats(2, 0, 0, 0, 0, 0, 0.5f); pos += 88;
            // With childParent 1 the child becomes its own parent, which is one of the damaged
            // inputs the rejection test uses.
            Name("child"); pos += 4; Shorts(childParent); pos += 2; Floats(1, 1, 0, 0, 0, 0, 1); pos += 88;
            Name("body"); pos += 32; Ints(2); pos += 8;
            Name("head"); pos += 32; Ints(1); pos += 8;
            // The five shorts are the geometry index for detail levels 0 to 4: body/base uses
            // geometry 0 up to level 3 and geometry 1 at level 4.
            Name("base"); pos += 32; Shorts(0, 0, 0, 0, 1); pos += 2; Ints(1); pos += 8;
            // The -1 at level 4 leaves damaged without geometry there, so its Geometries[4] is
            // null.
            Name("damaged"); pos += 32; Shorts(1, 1, 1, 1, -1); pos += 2; Ints(0); pos += 8;
            Name("rm"); Shorts(1); pos += 2; Floats(0, 0, 0, 1, 0, 0, 1); pos += 16;
            Name("base"); pos += 32; Shorts(1, 1, 1, 1, 0); pos += 2; Ints(0); pos += 8;
            pos += 36; Ints(2); pos += 8;
            pos += 36; Ints(1); pos += 8;
            Part(4, 1, 3); Part(3, 0, 2);
            // Part 0's strip 0,1,2,3 stops at the first -1, so its real index count is 4 even
            // though three triples are written; part 1's strip starts with a repeated 0.
            Verts(4); pos += 32; Shorts(0, 1, 2, 3, -1, -1, 0, 0, 0);
            Verts(3); Shorts(0, 0, 1, 2, -1, -1);
            Part(3, 0, 1);
            Verts(3); Shorts(0, 1, 2);
            // Cutting the stream at pos makes the loader see exactly the bytes written.
            return new GbxModelConverter(new MemoryStream(data, 0, pos));
        }

        [Fact]
        public void LoadFillsNodesMarkersRegionsAndGeometries()
        {
            GbxModelConverter model = Load();

            Assert.Equal("root", model.Nodes[0].Name);
            // The -1 stored as a short reads back as 65535, so the parent index is unsigned here.
            Assert.Equal(65535, model.Nodes[0].ParentNodeIndex);
            Assert.Equal("child", model.Nodes[1].Name);
            // The child's stored offset 1,1,0 is added to root's 2,0,0, so nodes hold absolute
            // positions, here 3,1,0.
            Assert.Equal(new float[] { 3, 1, 0 }, new float[] { model.Nodes[1].X, model.Nodes[1].Y, model.Nodes[1].Z });
            Assert.Equal("mm", model.Markers[0].Name);
            Assert.Equal(1, model.Markers[0].Instances[0].PermutationIndex);
            Assert.Equal("body", model.Regions[0].Name);
            Assert.Equal("damaged", model.Regions[0].Permutations[1].Name);
            Assert.Equal(new int[] { 0, 0, 0, 0, 1 }, model.Regions[0].Permutations[0].GeometryIndexes);
            Assert.Equal("rm", model.Regions[0].Permutations[0].Markers[0].Name);
            // Geometries[k] must be the very object Geometries[GeometryIndexes[k]], or null
            // wherever the index is -1.
            foreach (Region region in model.Regions)
                foreach (Region.Permutation p in region.Permutations)
                    for (int k = 0; k < 5; k++)
                        Assert.Same(p.GeometryIndexes[k] == -1 ? null : model.Geometries[p.GeometryIndexes[k]], p.Geometries[k]);

            Geometry.Part part = model.Geometries[0].Parts[0];
            Assert.Equal(1, part.Verts[1].X);
            Assert.Equal(0.5f, part.Verts[1].U);
            Assert.Equal(0.75f, part.Verts[1].V);
            // Only the first four entries are compared, the ones RealIndexCount counts.
            Assert.Equal(new int[] { 0, 1, 2, 3 }, part.Indexes[0..4]);
            Assert.Equal(4, part.RealIndexCount);
            Assert.Equal(4, model.Geometries[0].Parts[1].RealIndexCount);
            Assert.Equal(new int[] { 0, 1, 2 }, model.Geometries[1].Parts[0].Indexes);
            Assert.Equal(3, model.Geometries[1].Parts[0].RealIndexCount);
        }

        [Fact]
        public void LoadRejectsDamagedModels()
        {
            // A node count of 1000 cannot fit in the buffer, and a node cannot be its own parent;
            // both must come out as InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Load(nodeCount: 1000));
            Assert.Throws<InvalidDataException>(() => Load(childParent: 1));
        }

        [Fact]
        public void MarkersExCombinesRegionAndModelMarkersAtAbsolutePositions()
        {
            CombineMarker[] markers = Load().MarkersEx;

            // Region markers come before model markers, and each combined marker keeps its region
            // and permutation indexes together with an absolute position.
            Assert.Equal(2, markers.Length);
            Assert.Equal("rm", markers[0].Name);
            Assert.Equal(new float[] { 0, 0, 3, 1, 1 }, new float[] { markers[0].RegionIndex, markers[0].PermutationIndex, markers[0].X, markers[0].Y, markers[0].Z });
            Assert.Equal("mm", markers[1].Name);
            Assert.Equal(new float[] { 0, 1, 4, 1, 0 }, new float[] { markers[1].RegionIndex, markers[1].PermutationIndex, markers[1].X, markers[1].Y, markers[1].Z });
        }

        [Fact]
        public void LODPicksGeometriesByRegionAndByPermutationName()
        {
            GbxModelConverter model = Load();

            // Level 0 of region body takes base then damaged, which are 0 and 1 at that level;
            // level 4 by the name base takes body/base's 1, then head/base's 0.
            Assert.Equal(new int[] { 0, 1 }, model.LOD(0, model.Regions[0]));
            Assert.Equal(new int[] { 1, 0 }, model.LOD(4, "base"));
        }

        [Fact]
        public void SaveObjWritesVerticesThenFacesNumberedAcrossParts()
        {
            MemoryStream output = new MemoryStream();
            // The -1 entry is skipped, so only geometry 0's two parts are written.
            Load().SaveObj(output, new int[] { 0, -1 });
            string[] lines = Encoding.UTF8.GetString(output.ToArray()).Split(Environment.NewLine);

            // The 27 lines are the header, 7 v, 7 vt, 7 vn, one group line, 3 faces and the empty
            // piece after the final newline.
            Assert.Equal(27, lines.Length);
            Assert.Equal("#GBXModel Export by ExampleAuthor", lines[0]);
            Assert.Equal("v 1 0 0", lines[2]);
            Assert.Equal("v 0 0 0", lines[5]);
            Assert.Equal("vt 0.5 0.75", lines[8]);
            Assert.Equal("vn 0 0.00001 0.5", lines[21]);
            Assert.Equal("g object_0", lines[22]);
            // OBJ indexes start at 1. The strip 0,1,2,3 becomes triangles 0,2,1 and 1,2,3 with
            // alternating winding, and part 1's degenerate 0,0,1 is dropped. Its 0,1,2 is shifted
            // by the four earlier vertices to 5,6,7.
            Assert.Equal("f 1/1/1 3/3/3 2/2/2", lines[23]);
            Assert.Equal("f 2/2/2 3/3/3 4/4/4", lines[24]);
            Assert.Equal("f 5/5/5 6/6/6 7/7/7", lines[25]);
        }

        [Fact]
        public void SaveNodesMarkersWritesNodesThenCombinedMarkers()
        {
            MemoryStream output = new MemoryStream();
            Load().SaveNodesMarkers(output, 0);

            // Each | stands for a newline: node count, then each node's name, parent (root as -1),
            // tab-separated position and rotation; then the marker count and the same fields for
            // each combined marker.
            string expected = "2|root|-1|2\t0\t0|0\t0\t0\t0.5|child|0|3\t1\t0|0\t0\t0\t1|"
                + "2|rm|1|3\t1\t1|0\t0\t0\t1|mm|1|4\t1\t0|0\t0\t0\t1|";
            Assert.Equal(expected.Replace("|", Environment.NewLine), Encoding.UTF8.GetString(output.ToArray()));
        }

        [Fact]
        public void FunctionsReadAndWriteBigEndianValues()
        {
            // The flips reverse byte order and the writes store big-endian, so 0x01020304 becomes
            // 1,2,3,4, -2 as a short becomes FF FE, and 1.5f becomes 3F C0 00 00.
            Assert.Equal(0x04030201u, GbxModelConverter.Functions.UIntEndianFlip(0x01020304));
            Assert.Equal((ushort)0x0201, GbxModelConverter.Functions.Int16EndianFlip(0x0102));
            byte[] bytes = new byte[10];
            GbxModelConverter.Functions.WriteInt(ref bytes, 0x01020304, 0);
            GbxModelConverter.Functions.WriteShort(ref bytes, -2, 4);
            GbxModelConverter.Functions.WriteSingle(ref bytes, 1.5f, 6);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF, 0xFE, 0x3F, 0xC0, 0, 0 }, bytes);
            Assert.Equal(1.5f, GbxModelConverter.Functions.FloatEndianFlip(BitConverter.ToSingle(bytes, 6)));
            Assert.Equal(2.5f, GbxModelConverter.Functions.RawDeserialize(GbxModelConverter.Functions.RawSerialize(2.5f), typeof(float)));
            // Two bytes are too few for a float, so deserializing them yields null instead of
            // throwing.
            Assert.Null(GbxModelConverter.Functions.RawDeserialize(new byte[2], typeof(float)));
        }

        [Fact]
        public void FunctionsConvertNumberText()
        {
            // ExpandPoint rewrites exponent notation as plain decimals: 1.5E-3 moves the point
            // three places left to 0.0015, keeps the sign, and leaves plain input as it is.
            Assert.Equal("0.0015", GbxModelConverter.Functions.ExpandPoint("1.5E-3"));
            Assert.Equal("1500", GbxModelConverter.Functions.ExpandPoint("1.5E3"));
            Assert.Equal("-1500", GbxModelConverter.Functions.ExpandPoint("-1.5E3"));
            Assert.Equal("-0.0000025", GbxModelConverter.Functions.ExpandPoint("-2.5E-06"));
            Assert.Equal("2.5", GbxModelConverter.Functions.ExpandPoint("2.5"));
            // GetDouble reads a dot and a lowercase exponent even under the comma culture set in
            // the constructor.
            Assert.Equal(250, GbxModelConverter.Functions.GetDouble("2.5e2"));
            Assert.Equal("A", GbxModelConverter.Functions.Chr(65));
            // Character codes above 255 raise ApplicationException.
            Assert.Throws<ApplicationException>(() => GbxModelConverter.Functions.Chr(256));
        }

        [Fact]
        public void CountsSumPartsAndPermutations()
        {
            GbxModelConverter model = Load();
            Geometry geometry = model.Geometries[0];

            // The totals add up geometry 0's parts: vertices 4+3, compressed 1+0, triangles 3+2,
            // real indexes 4+4.
            Assert.Equal(7u, geometry.TotalUncompressedVertsCount());
            Assert.Equal(1u, geometry.TotalCompressedVertsCount());
            Assert.Equal(5u, geometry.TotalTrianglesCount());
            Assert.Equal(8, geometry.TotalIndexesCount());
            // Region body's single marker comes from base, because damaged has none.
            Assert.Equal(1, model.Regions[0].TotalMarkersCount());
            Assert.Equal(1u, model.Regions[0].Permutations[0].MarkersCount());
        }
    }
}
