// SOLIDWORKS' part, played in the SOLIDWORKS stand-in: builds one small assembly as the active document,
// loads the add-in as SOLIDWORKS would and runs the commands named on the command line, in order.
using System;
using KeyShotSwAddIn;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Example
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            var app = new SldWorks();
            app.ActiveDoc = BuildAssembly();
            var addin = new SwAddin();
            if (!addin.ConnectToSW(app, 1))
            {
                Console.Error.WriteLine("The KeyShot add-in did not load.");
                return 1;
            }
            foreach (string command in args)
            {
                if (!app.RunCommand(command))
                {
                    Console.Error.WriteLine("No command " + command);
                }
            }
            addin.DisconnectFromSW();
            return 0;
        }

        // Two instances of a bracket and one red plate, in millimeters
        public static AssemblyDoc BuildAssembly()
        {
            var bracket = new ModelDoc2(swDocumentTypes_e.swDocPART, "C:\\Models\\Bracket.SLDPRT", swLengthUnit_e.swMM);
            bracket.AddBody(new Body2("Boss-Extrude1", Rectangle(0.02f, 0.01f)));
            var plate = new ModelDoc2(swDocumentTypes_e.swDocPART, "C:\\Models\\Plate.SLDPRT", swLengthUnit_e.swMM);
            plate.AddBody(new Body2("Base-Extrude", Rectangle(0.1f, 0.05f)));
            plate.AddRenderMaterial(new RenderMaterial("C:\\Materials\\red plastic.p2m", 0x0000FF), plate);

            var assembly = new AssemblyDoc("C:\\Models\\Assem1.SLDASM", swLengthUnit_e.swMM);
            assembly.AddComponent(bracket, MathTransform.Placement(0, 0, 0, 0));
            assembly.AddComponent(bracket, MathTransform.Placement(0.05, 0, 0, Math.PI / 2));
            assembly.AddComponent(plate, MathTransform.Placement(0, 0, -0.01, 0));
            return assembly;
        }

        // A face of two triangles, width by height in meters, at z = 0 and facing +z
        public static Face2 Rectangle(float width, float height)
        {
            return new Face2(
                new float[] { 0, 0, 0, width, 0, 0, width, height, 0, 0, 0, 0, width, height, 0, 0, height, 0 },
                new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 },
                new double[] { 0, 0, 1, 0, 1, 1, 0, 0, 1, 1, 0, 1 });
        }
    }
}
