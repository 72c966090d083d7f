using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swmotionstudy;
using Xunit;

namespace KeyShotSwAddIn.Tests
{
    // The add-in's commands as a user picks them in SOLIDWORKS, each on the example's assembly or a model of its own
    public class CommandTests
    {
        /// <summary>
        /// Index follows AddComponent's order in BuildAssembly: 0 is Bracket-1, 1 is Bracket-2
        /// (turned, at x = 50 mm) and 2 is Plate-1.
        /// </summary>
        private static Component2 Component(AssemblyDoc assembly, int index)
        {
            return (Component2)assembly.GetComponents(true)[index];
        }

        /// <summary>
        /// Counts the sent lines that begin with start, such as a command name.
        /// </summary>
        private static int Count(List<string> lines, string start)
        {
            return lines.Count(l => l.StartsWith(start));
        }

        [Fact]
        public void RenderSendsGroupsTransformsObjectsMaterialsAndInstances()
        {
            using (var host = new Host(Program.BuildAssembly()))
            {
                var lines = host.Run("Render");

                Assert.Equal("connect \"\" 1 1000 0 \"\" 1652758611 2024", lines[1]);
                Assert.Equal("beginGroup \"Assem1\"", lines[2]);
                // Substring(13) drops the command word, its space and the opening quote, leaving
                // each component's name and its progress, which grows by 0.266667 (0.8 / 3) per
                // component.
                Assert.Equal(new[] { "Bracket-1\" 0", "Bracket-2\" 0.266667", "Plate-1\" 0.533333" },
                    lines.Where(l => l.StartsWith("setProgress")).Take(3).Select(l => l.Substring(13)));
                // Three components give only two triangle objects, as both brackets share one
                // model.
                Assert.Equal(new[] { "beginTriangleObject \"Bracket\"", "beginTriangleObject \"Plate\"" },
                    lines.Where(l => l.StartsWith("beginTriangleObject")));
                // The bracket's corner at 0.02 by 0.01 m, times 1000, gives 20 10 0; the plate's
                // 0.1 by 0.05 m gives 100 50 0.
                Assert.Contains("addVertex 20 10 0", lines);
                Assert.Contains("addVertex 100 50 0", lines);
                // Each Rectangle holds two triangles, so the two objects send four.
                Assert.Equal(4, Count(lines, "addTriangle"));
                // The bracket has no render material and gets grey, 128 / 255 = 0.501961; the
                // plate's material is named from its file name, and 0x0000FF in 0x00BBGGRR order
                // is red, so it is sent as 1 0 0.
                Assert.Contains("setGeneric 0 \"color:128:128:128\" \"\" 1 \"\" 0.501961 0.501961 0.501961", lines);
                Assert.Contains("setGeneric 1 \"red plastic:255:0:0\" \"\" 1 \"\" 1 0 0", lines);
                // both brackets are instances of the one object, each in its group with its placement in mm
                int second = lines.IndexOf("transform 6.12323e-17 1 0 0 -1 6.12323e-17 0 0 0 0 1 0 50 0 0 1");
                // The group before that transform is named Bracket, the model's title, not
                // Bracket-2.
                Assert.Equal("beginGroup \"Bracket\"", lines[second - 1]);
                // Each endTriangleObject line carries its object's id, and each placed group's
                // setInstanceId names the object it uses, so both brackets point to the first.
                var ids = lines.Where(l => l.StartsWith("endTriangleObject")).Select(l => l.Split(' ')[1]).ToList();
                Assert.Equal(new[] { ids[0], ids[0], ids[1] },
                    lines.Where(l => l.StartsWith("setInstanceId")).Select(l => l.Split(' ')[1]));
                Assert.Equal("disconnect", lines.Last());
            }

            // a part in microinches: an inch square is sent as a million microinches
            var part = new ModelDoc2(swDocumentTypes_e.swDocPART, "C:\\Models\\Shim.SLDPRT", swLengthUnit_e.swUIN);
            // 0.0254 m is one inch, so the square's far corner lies at 1e6 microinches.
            part.AddBody(new Body2("Boss-Extrude1", Program.Rectangle(0.0254f, 0.0254f)));
            using (var host = new Host(part))
            {
                var lines = host.Run("Render");
                // 3.93701e+07 microinches per meter is 1e6 / 0.0254.
                Assert.Equal("connect \"\" 1 3.93701e+07 0 \"\" 1652758611 2024", lines[1]);
                Assert.Contains("addVertex 1e+06 1e+06 0", lines);
            }
        }

        /// <summary>
        /// The first Update sends all of the model and a second sends nothing; after that, only a
        /// body whose update stamp grew, a part whose materials changed or a selected component's
        /// model is resent.
        /// </summary>
        [Fact]
        public void UpdateSendsOnlyWhatChangedOrIsSelected()
        {
            AssemblyDoc assembly = Program.BuildAssembly();
            using (var host = new Host(assembly))
            {
                object info;
                // KeyShot has no such model yet: all of it is sent
                var lines = host.Run("Update");
                // The probe's last value is 0 here and 1 below, once the first Update has sent the
                // model.
                Assert.Contains("probeKeyShot \"Assem1\" 1 0", lines);
                Assert.Equal(2, Count(lines, "beginTriangleObject"));

                lines = host.Run("Update");
                Assert.Contains("probeKeyShot \"Assem1\" 1 1", lines);
                // Once the model is found, connect names it and its fourth value is 1; no geometry
                // is resent and progress starts at 0.
                Assert.Equal("connect \"Assem1\" 1 1000 1 \"\" 1652758611 2024", lines[1]);
                Assert.Equal(0, Count(lines, "beginTriangleObject"));
                Assert.Equal("0", lines.First(l => l.StartsWith("setProgress")).Split(' ').Last());

                ((Body2)Component(assembly, 0).GetBodies3(-1, out info)[0]).UpdateStamp++;
                Assert.Equal(new[] { "beginTriangleObject \"Bracket\"" }, host.Run("Update").Where(l => l.StartsWith("beginTriangleObject")));

                ModelDoc2 plate = Component(assembly, 2).GetModelDoc2();
                var face = ((Body2)Component(assembly, 2).GetBodies3(-1, out info)[0]).GetFaces()[0];
                // A new material on the plate's face changes only that part; 0xFF0000 in
                // 0x00BBGGRR order is blue, 0:0:255.
                plate.AddRenderMaterial(new RenderMaterial("C:\\Materials\\blue.p2m", 0xFF0000), face);
                lines = host.Run("Update");
                Assert.Equal(new[] { "beginTriangleObject \"Plate\"" }, lines.Where(l => l.StartsWith("beginTriangleObject")));
                Assert.Contains(lines, l => l.StartsWith("setGeneric") && l.EndsWith(" \"blue:0:0:255\" \"\" 1 \"\" 0 0 1"));

                assembly.SelectionManager.Select(Component(assembly, 1));
                Assert.Equal(new[] { "beginTriangleObject \"Bracket\"" }, host.Run("Update").Where(l => l.StartsWith("beginTriangleObject")));
            }
        }

        [Fact]
        public void ExportWritesTheSceneToThePickedFileAndCancelWritesNothing()
        {
            using (var host = new Host(Program.BuildAssembly()))
            {
                // A fresh file name under the temp folder.
                string bip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bip");
                // The path answers Save As, and OK answers the success message.
                host.Run("Export", bip, "OK");

                // The file is deleted before the asserts run, so a failing check leaves nothing
                // behind.
                var scene = host.Lines(bip);
                File.Delete(bip);
                Assert.Equal(new[] { "Save As", "Successfully exported to \"" + bip + "\"" }, host.Messages);
                // A file starts with openFile, which carries the name, up axis 1 and 1000 per
                // meter, and it ends with closeFile.
                Assert.Equal("openFile \"Assem1\" 1 1000 \"\" 1652758611", scene[0]);
                Assert.Equal(2, Count(scene, "beginTriangleObject"));
                Assert.Equal(3, Count(scene, "setInstanceId"));
                Assert.Equal("closeFile", scene.Last());
                Assert.DoesNotContain(host.Lines(), l => l.StartsWith("connect"));

                // Cancel on Save As stops the export: apart from probes nothing is sent and no
                // file is written.
                Assert.DoesNotContain(host.Run("Export", "Cancel"), l => !l.StartsWith("probeKeyShot"));
                Assert.False(File.Exists(bip));
            }
        }

        // The example's assembly with an active motion study that turns the plate a quarter turn in 1 s, at 4 frames a second
        private static AssemblyDoc AnimatedAssembly()
        {
            AssemblyDoc assembly = Program.BuildAssembly();
            Component2 plate = Component(assembly, 2);
            var study = new MotionStudy("Motion Study 1", 1, 1.0, 4.0) { IsActive = true };
            // t is in seconds: the plate stays 10 mm down and turns t·π/2, which is a quarter turn
            // at 1 s.
            study.AddMotion(t => plate.Transform = MathTransform.Placement(0, 0, -0.01, t * Math.PI / 2));
            assembly.Extension.GetMotionStudyManager().AddStudy(study);
            return assembly;
        }

        [Fact]
        public void RenderAsksForTheMotionStudyAndSendsItsAnimationsOnYes()
        {
            using (var host = new Host(AnimatedAssembly()))
            {
                var lines = host.Run("Render", "Yes");

                // The only dialog shown is the motion study question.
                Assert.StartsWith("Output animations from Motion Study \"Motion Study 1\"?", host.Messages.Single());
                int begin = lines.IndexOf("beginAnimation \"Assembly motion study\" 0 1 1");
                Assert.Equal(1, Count(lines, "beginAnimation"));
                // inside the plate's group, which is placed 10 mm down
                Assert.Equal("transform 1 0 0 0 -0 1 0 0 0 0 1 0 0 0 -10 1", lines.Take(begin).Last(l => l.StartsWith("transform")));
                // At 4 frames a second over 1 s, the frames fall at 0 to 750 ms and carry only the
                // turn: at 250 ms the angle is 0.25·π/2 = π/8, giving cos 0.92388 and sin
                // 0.382683.
                Assert.Equal(new[] {
                    "addFrame 0 1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1",
                    "addFrame 250 0.92388 0.382683 0 0 -0.382683 0.92388 0 0 0 0 1 0 0 0 0 1",
                    "addFrame 500 0.707107 0.707107 0 0 -0.707107 0.707107 0 0 0 0 1 0 0 0 0 1",
                    "addFrame 750 0.382683 0.92388 0 0 -0.92388 0.382683 0 0 0 0 1 0 0 0 0 1",
                    "setFolder \"Motion Study 1\"", "endAnimation", "endGroup" }, lines.Skip(begin + 1).Take(7));

                // No sends the scene without animations; Cancel sends nothing.
                Assert.DoesNotContain(host.Run("Render", "No"), l => l.StartsWith("beginAnimation"));
                Assert.DoesNotContain(host.Run("Render", "Cancel"), l => l.StartsWith("connect"));
            }
        }

        [Fact]
        public void RenderSendsTheCamerasAndTheActiveCamerasName()
        {
            AssemblyDoc assembly = Program.BuildAssembly();
            double[] down = { 0, 0, -1 }, up = { 0, 1, 0 };
            assembly.AddCamera("Camera1", new Camera(new[] { 0.1, 0.2, 0.3 }, down, up, true, 0.5));
            assembly.AddCamera("Camera2", new Camera(new[] { 0, 0, 0.5 }, down, up, false, 0.3));
            assembly.ActiveView.SetCameraByName("Camera2");
            using (var host = new Host(assembly))
            {
                var lines = host.Run("Render");

                // connect's fifth value names the view's camera; in setCamera, 0.1 m becomes 100,
                // the flag is 0 for perspective and 1 for orthographic, and 0.5 and 0.3 radians
                // become 28.65 and 17.19 degrees.
                Assert.Equal("connect \"\" 1 1000 0 \"Camera2\" 1652758611 2024", lines[1]);
                // the orthographic camera stands back from the view, as SOLIDWORKS' position is on the model
                Assert.Equal(new[] {
                    "beginCamera \"Camera1\"", "setCamera 100 200 300 0 0 -1 0 1 0 0 28.65", "endCamera",
                    "beginCamera \"Camera2\"", "setCamera -0 -0 165 0 0 -1 0 1 0 1 17.19", "endCamera" },
                    lines.Skip(lines.IndexOf("beginCamera \"Camera1\"")).Take(6));
            }
        }

        // GetTrimCurves2's packed data of a 10 mm bilinear patch trimmed by one outer loop of four lines
        private static double[] PatchData()
        {
            Func<int, int, double> pack = Face2.PackShorts;
            var data = new List<double> { pack(1, 4), pack(4, 0) };
            // Four trim curves, each of order 2 with two control points, as setTrimOrder 2 and the
            // eight addTrimControlPoint lines show.
            for (int i = 0; i < 4; i++)
            {
                data.AddRange(new[] { pack(2, 0), pack(2, 2) });
            }
            for (int i = 0; i < 4; i++)
            {
                // Each curve's knots are 0 0 1 1.
                data.AddRange(new double[] { 0, 0, 1, 1 });
            }
            double[] corners = { 0, 0, 1, 0, 1, 1, 0, 1 };
            // With % 8 wrapping, each curve runs from one corner of the unit UV square to the
            // next: (0,0)-(1,0), (1,0)-(1,1), (1,1)-(0,1) and (0,1)-(0,0).
            for (int i = 0; i < 8; i += 2)
            {
                data.AddRange(new[] { corners[i], corners[i + 1], corners[(i + 2) % 8], corners[(i + 3) % 8] });
            }
            // Then the surface's header and its U and V knots, 0 0 1 1 each, matching setOrderUV 2
            // 2.
            data.AddRange(new[] { pack(3, 0), pack(2, 2), pack(2, 2), pack(0, 0), 0, 0, 1, 1, 0, 0, 1, 1 });
            // Four control points in meters at the corners of a 10 mm square at z = 0.
            data.AddRange(new[] { 0, 0, 0, 0.01, 0, 0, 0, 0.01, 0, 0.01, 0.01, 0 });
            return data.ToArray();
        }

        [Fact]
        public void RenderSendsTheTrimmedNurbsSurfacesOfFacesUnlessIncludeNurbsIsOff()
        {
            // The rectangle gives the tessellation and the patch gives the NURBS surface.
            Face2 face = Program.Rectangle(0.01f, 0.01f).AddNurbsSurface(PatchData());
            var part = new ModelDoc2(swDocumentTypes_e.swDocPART, "C:\\Models\\Patch.SLDPRT", swLengthUnit_e.swMM);
            part.AddBody(new Body2("Surface-Plane1", face));
            part.AddRenderMaterial(new RenderMaterial("C:\\Materials\\green.p2m", 0x00FF00), face);
            using (var host = new Host(part))
            {
                var lines = host.Run("Render");

                var nurbs = lines.Skip(lines.IndexOf("beginNURBSObject \"Patch\"")).TakeWhile(l => !l.StartsWith("endNURBSObject")).ToList();
                Assert.Equal(new[] { "beginNURBSObject \"Patch\"", "setKnotDomain 0 1 0 1", "setOrderUV 2 2",
                    "addUKnot 0", "addUKnot 0", "addUKnot 1", "addUKnot 1", "addVKnot 0", "addVKnot 0", "addVKnot 1", "addVKnot 1",
                    "addControlPoint 0 0 0 1", "addControlPoint 10 0 0 1", "addControlPoint 0 10 0 1", "addControlPoint 10 10 0 1",
                    "beginTrim", "addTrimCurve 4 1", "addTrimNumKnots 4", "setTrimOrder 2",
                    "addTrimKnot 0", "addTrimKnot 0", "addTrimKnot 1", "addTrimKnot 1", "setTrimDomain 0 1" }, nurbs.Take(24));
                // Substring(20, 3) skips the command word and its space and keeps the UV pair,
                // tracing the four sides in order.
                Assert.Equal(new[] { "0 0", "1 0", "1 0", "1 1", "1 1", "0 1", "0 1", "0 0" },
                    nurbs.Where(l => l.StartsWith("addTrimControlPoint")).Select(l => l.Substring(20, 3)));
                // The green material's id is the second word of its setGeneric line, because
                // 0x00FF00 is green.
                string green = lines.Single(l => l.Contains(" \"green:0:255:0\" ")).Split(' ')[1];
                Assert.Equal(new[] { "endTrim", "setMaterial " + green }, nurbs.Skip(nurbs.Count - 2));
                Assert.Equal(1, Count(lines, "beginNURBSObject"));

                // a face of two surfaces hands out the second when asked again
                face.AddNurbsSurface(PatchData());
                Assert.Equal(2, Count(host.Run("Render"), "beginNURBSObject"));
            }
            // With IncludeNurbs 0, only the triangles are sent.
            using (var host = new Host(part, "IncludeNurbs", 0))
            {
                var lines = host.Run("Render");
                Assert.Equal(1, Count(lines, "beginTriangleObject"));
                Assert.Equal(0, Count(lines, "beginNURBSObject"));
            }
        }

        [Fact]
        public void RenderAsksToResolveLightweightComponentsOrResolvesThemWhenSetTo()
        {
            AssemblyDoc assembly = Program.BuildAssembly();
            Component2 plate = Component(assembly, 2);
            plate.Suppression = swComponentSuppressionState_e.swComponentLightweight;
            using (var host = new Host(assembly))
            {
                // Cancel sends nothing, after one warning.
                Assert.DoesNotContain(host.Run("Render", "Cancel"), l => l.StartsWith("connect"));
                Assert.StartsWith("Lightweight Components detected.", host.Messages.Single());

                var lines = host.Run("Render", "No");
                Assert.Equal(swComponentSuppressionState_e.swComponentLightweight, plate.Suppression);
                Assert.Equal(new[] { "beginTriangleObject \"Bracket\"" }, lines.Where(l => l.StartsWith("beginTriangleObject")));

                // Yes resolves every lightweight component, so Plate becomes fully resolved and is
                // sent.
                Assert.Contains("beginTriangleObject \"Plate\"", host.Run("Render", "Yes"));
                Assert.Equal(swComponentSuppressionState_e.swComponentFullyResolved, plate.Suppression);
            }
            plate.Suppression = swComponentSuppressionState_e.swComponentFullyLightweight;
            // With ResolveLightWeights 1, even a fully lightweight component is resolved without
            // asking.
            using (var host = new Host(assembly, "ResolveLightWeights", 1))
            {
                Assert.Contains("beginTriangleObject \"Plate\"", host.Run("Render"));
                Assert.Empty(host.Messages);
            }
        }

        [Fact]
        public void SettingsFromTheRegistryTakeEffect()
        {
            // Upaxis 2 becomes connect's second value, SeparateMaterials 1 prefixes each material
            // with its part's title, and interpolate 0 sets beginAnimation's last value.
            using (var host = new Host(AnimatedAssembly(), "SeparateMaterials", 1, "Upaxis", 2, "interpolate", 0))
            {
                var lines = host.Run("Render", "Yes");

                Assert.Equal("connect \"\" 2 1000 0 \"\" 1652758611 2024", lines[1]);
                Assert.Contains(lines, l => l.StartsWith("setGeneric") && l.Contains(" \"Plate:red plastic:255:0:0\" "));
                Assert.Contains(lines, l => l.StartsWith("setGeneric") && l.Contains(" \"Bracket:color:128:128:128\" "));
                Assert.Contains("beginAnimation \"Assembly motion study\" 0 1 0", lines);
            }
        }

        [Fact]
        public void RenderWithoutKeyShotShowsTheConnectionErrorAndSendsNothing()
        {
            using (var host = new Host(Program.BuildAssembly()))
            {
                // With KEYSHOT_SCENE cleared, no KeyShot is found; OK dismisses the error.
                Environment.SetEnvironmentVariable("KEYSHOT_SCENE", null);
                host.Run("Render", "OK");

                Assert.StartsWith("An error occured during connection to KeyShot: \nKeyShot could not be found", host.Messages.Single());
                Assert.False(File.Exists(host.ScenePath));
            }
        }
    }
}
