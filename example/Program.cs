/*
 * Runs the library end to end from the command line. The constructor parses the stream, and
 * Regions feeds both the printout and the per-region LOD calls. The chosen geometry indexes then
 * drive SaveObj, while SaveNodesMarkers writes its file separately.
 */
using System;
using System.Collections;
using System.IO;
using GbxModelConversionLib;

namespace Example
{
    /// <summary>
    /// Loads a gbxmodel file, prints the geometry index of every region/permutation at the chosen
    /// detail level, and writes the OBJ and the nodes-and-markers text beside the input.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: dotnet run --project example -- <model.gbxmodel> [lod 0-4] [permutation]");
                return 1;
            }

            GbxModelConverter model;
            // Only InvalidDataException, which the loader throws for damaged data, becomes a
            // message and exit code 1; a missing file or another I/O error still escapes Main.
            try
            {
                model = new GbxModelConverter(File.OpenRead(args[0]));
            }
            catch (InvalidDataException e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }

            // The detail level indexes the five-entry GeometryIndexes array, so it must be 0 to 4;
            // a permutation with no geometry at that level prints -1.
            int lod = 4;
            if (args.Length > 1)
                lod = Convert.ToInt32(args[1]);

            foreach (Region region in model.Regions)
            {
                foreach (Region.Permutation p in region.Permutations)
                    Console.WriteLine(region.Name + "/" + p.Name + ": geometry " + p.GeometryIndexes[lod].ToString());
            }

            int[] geometries;
            // A permutation name picks that permutation's geometry in every region; without it,
            // each region's LOD result is appended in region order.
            if (args.Length > 2)
                geometries = model.LOD(lod, args[2]);
            else
            {
                ArrayList geos = new ArrayList();
                foreach (Region region in model.Regions)
                    geos.AddRange(model.LOD(lod, region));
                // ToArray(typeof(int)) needs every boxed element to be an int, which holds because
                // each LOD call returns an int array.
                geometries = (int[])geos.ToArray(typeof(int));
            }

            // ChangeExtension replaces the last extension, so model.gbxmodel gives model.obj and
            // model.txt in the same folder.
            string objPath = Path.ChangeExtension(args[0], ".obj");
            string txtPath = Path.ChangeExtension(args[0], ".txt");
            model.SaveObj(File.Create(objPath), geometries);
            model.SaveNodesMarkers(File.Create(txtPath), 0);
            Console.WriteLine(objPath);
            Console.WriteLine(txtPath);
            return 0;
        }
    }
}
