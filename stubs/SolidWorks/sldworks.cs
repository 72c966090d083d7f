// Stand-in for SOLIDWORKS' API, SolidWorks.Interop.sldworks: SOLIDWORKS, a CAD system, is not rebuilt here.
// Only the types and members that the add-in calls, doing the host's work on an in-memory model that the
// host's side (example/, tests/) builds in code; members marked "host's side" are how it builds and changes it.
// Lengths are in meters, as SOLIDWORKS hands them out; the document's units only tell how it shows them.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swmotionstudy;

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        object ActiveDoc { get; }
        string GetCurrentWorkingDirectory();
        void GetBuildNumbers(out string BaseVersion, out string CurrentVersion);
        object GetMathUtility();
        bool SetAddinCallbackInfo2(int ModuleHandle, object AddinCallbacks, int Cookie);
        int AddMenuItem5(int DocumentType, int Cookie, string MenuItem, int Position, string CallbackFunction,
            string EnableMethod, string HintString, object BitmapFileNames);
    }

    public class SldWorks : ISldWorks
    {
        private readonly List<Tuple<int, string, string>> menuItems = new List<Tuple<int, string, string>>();
        private object addinCallbacks;

        public object ActiveDoc { get; set; }

        public string GetCurrentWorkingDirectory()
        {
            return Environment.CurrentDirectory + "\\";
        }

        /// <summary>
        /// Always gives this fixed build for both values, whereas SOLIDWORKS reports the build of
        /// the running installation.
        /// </summary>
        public void GetBuildNumbers(out string BaseVersion, out string CurrentVersion)
        {
            BaseVersion = "sw2024_SP0";
            CurrentVersion = BaseVersion;
        }

        public object GetMathUtility()
        {
            return new MathUtility();
        }

        public bool SetAddinCallbackInfo2(int ModuleHandle, object AddinCallbacks, int Cookie)
        {
            addinCallbacks = AddinCallbacks;
            return true;
        }

        // MenuItem is "item@menu"; the item runs CallbackFunction on the add-in's callback object
        public int AddMenuItem5(int DocumentType, int Cookie, string MenuItem, int Position, string CallbackFunction,
            string EnableMethod, string HintString, object BitmapFileNames)
        {
            menuItems.Add(Tuple.Create(DocumentType, MenuItem.Split('@')[0], CallbackFunction));
            return menuItems.Count;
        }

        // host's side: the user picks a menu item of the active document; false when it has no such item
        public bool RunCommand(string menuItem)
        {
            ModelDoc2 doc = ActiveDoc as ModelDoc2;
            var item = menuItems.FirstOrDefault(m => doc != null && m.Item1 == doc.GetType() && m.Item2 == menuItem);
            if (item == null || addinCallbacks == null)
            {
                return false;
            }
            addinCallbacks.GetType().GetMethod(item.Item3).Invoke(addinCallbacks, null);
            return true;
        }
    }

    public class MathUtility
    {
        public object CreateTransform(object ArrayDataIn)
        {
            return new MathTransform((double[])ArrayDataIn);
        }
    }

    // SOLIDWORKS' 16 values: a 3x3 rotation by rows, a translation, a scale and 3 unused;
    // a point p goes to p * rotation * scale + translation.
    public class MathTransform
    {
        private readonly double[] data;

        public MathTransform(double[] data)
        {
            this.data = (double[])data.Clone();
        }

        // host's side: a move by x, y, z and a turn by angle (radians) about the z axis
        public static MathTransform Placement(double x, double y, double z, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new MathTransform(new double[] { c, s, 0, -s, c, 0, 0, 0, 1, x, y, z, 1, 0, 0, 0 });
        }

        public double[] ArrayData
        {
            get { return (double[])data.Clone(); }
        }

        // this transform, then the other
        public MathTransform Multiply(MathTransform other)
        {
            double[] a = data, b = other.data, m = new double[16];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        m[i * 3 + j] += a[i * 3 + k] * b[k * 3 + j];
                    }
                    m[9 + i] += a[9 + j] * b[j * 3 + i] * b[12];
                }
                m[9 + i] += b[9 + i];
            }
            m[12] = a[12] * b[12];
            return new MathTransform(m);
        }

        public MathTransform Inverse()
        {
            double[] a = data, m = new double[16];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    m[i * 3 + j] = a[j * 3 + i];
                    m[9 + i] -= a[9 + j] * a[i * 3 + j] / a[12];
                }
            }
            m[12] = 1.0 / a[12];
            return new MathTransform(m);
        }
    }

    public class MathPoint
    {
        public MathPoint(double[] xyz)
        {
            ArrayData = (double[])xyz.Clone();
        }

        public double[] ArrayData { get; private set; }

        public MathPoint IAddVector(MathVector vector)
        {
            return new MathPoint(ArrayData.Zip(vector.ArrayData, (p, v) => p + v).ToArray());
        }

        public MathPoint IScale(double factor)
        {
            return new MathPoint(ArrayData.Select(p => p * factor).ToArray());
        }
    }

    public class MathVector
    {
        public MathVector(double[] xyz)
        {
            ArrayData = (double[])xyz.Clone();
        }

        public double[] ArrayData { get; private set; }
    }

    public class ModelDoc2
    {
        private readonly int type;
        private readonly string path;
        private readonly swLengthUnit_e units;
        private Feature firstFeature;
        private Feature cameraFolder;
        internal readonly List<Body2> bodies = new List<Body2>();
        internal readonly List<RenderMaterial> renderMaterials = new List<RenderMaterial>();
        internal readonly List<Camera> cameras = new List<Camera>();
        protected readonly Component2 root;

        // host's side: a part (swDocPART) or another document at that path, showing lengths in those units
        public ModelDoc2(swDocumentTypes_e type, string path, swLengthUnit_e units)
        {
            this.type = (int)type;
            this.path = path;
            this.units = units;
            this.root = new Component2(Title, this, null, null);
            this.ConfigurationManager = new ConfigurationManager(new Configuration(root));
            this.Extension = new ModelDocExtension(this);
            this.SelectionManager = new SelectionMgr();
            this.ActiveView = new ModelView(this);
        }

        // host's side: the file name without folder and extension
        public string Title
        {
            get
            {
                int start = path.LastIndexOf('\\') + 1;
                int end = path.LastIndexOf('.');
                return path.Substring(start, (end < start ? path.Length : end) - start);
            }
        }

        public ConfigurationManager ConfigurationManager { get; private set; }
        public ModelDocExtension Extension { get; private set; }
        public SelectionMgr SelectionManager { get; private set; }
        public IModelView ActiveView { get; private set; }

        public new int GetType()
        {
            return type;
        }

        public string GetPathName()
        {
            return path;
        }

        // length unit, angle unit, fraction base, fraction value, significant digits
        public short[] GetUnits()
        {
            return new short[] { (short)units, 0, 0, 0, 2 };
        }

        public Feature FirstFeature()
        {
            return firstFeature;
        }

        // host's side: a feature at the end of the feature tree
        public Feature AddFeature(Feature feature)
        {
            Feature.Append(ref firstFeature, feature);
            return feature;
        }

        // host's side: a solid body of this part
        public Body2 AddBody(Body2 body)
        {
            bodies.Add(body);
            return body;
        }

        // host's side: a render material applied to faces, features, bodies, components or documents
        public RenderMaterial AddRenderMaterial(RenderMaterial material, params object[] entities)
        {
            material.entities.AddRange(entities);
            if (!renderMaterials.Contains(material))
            {
                renderMaterials.Add(material);
            }
            return material;
        }

        // host's side: a camera, with its feature in the feature tree
        public Camera AddCamera(string name, Camera camera)
        {
            if (cameraFolder == null)
            {
                cameraFolder = AddFeature(new Feature("Lights, Cameras and Scene", "LCSFolder"));
            }
            cameraFolder.AddSubFeature(new Feature(name, "CameraFeature"));
            camera.Name = name;
            camera.ID = cameras.Count;
            cameras.Add(camera);
            return camera;
        }
    }

    public class AssemblyDoc : ModelDoc2
    {
        public AssemblyDoc(string path, swLengthUnit_e units) : base(swDocumentTypes_e.swDocASSEMBLY, path, units)
        {
        }

        // host's side: a component of the model, placed in the assembly by transform; named Title-N
        public Component2 AddComponent(ModelDoc2 model, MathTransform transform)
        {
            int count = root.children.Count(c => c.model == model);
            var component = new Component2(model.Title + "-" + (count + 1), model, transform, root);
            root.children.Add(component);
            return component;
        }

        /// <summary>
        /// ToplevelOnly is ignored and only direct children come back. With false, SOLIDWORKS also
        /// lists components nested in sub-assemblies.
        /// </summary>
        public object[] GetComponents(bool ToplevelOnly)
        {
            return root.children.ToArray<object>();
        }

        public bool ResolveAllLightWeightComponents(bool WarnUser)
        {
            foreach (Component2 component in root.children)
            {
                if (component.Suppression == swComponentSuppressionState_e.swComponentLightweight
                    || component.Suppression == swComponentSuppressionState_e.swComponentFullyLightweight)
                {
                    component.Suppression = swComponentSuppressionState_e.swComponentFullyResolved;
                }
            }
            return true;
        }
    }

    public class Configuration
    {
        private readonly Component2 root;

        internal Configuration(Component2 root)
        {
            this.root = root;
        }

        public Component2 GetRootComponent3(bool Resolve)
        {
            return root;
        }
    }

    public class ConfigurationManager
    {
        internal ConfigurationManager(Configuration active)
        {
            ActiveConfiguration = active;
        }

        public Configuration ActiveConfiguration { get; private set; }
    }

    public class ModelDocExtension
    {
        private readonly ModelDoc2 doc;
        private readonly MotionStudyManager motionStudyManager = new MotionStudyManager();

        internal ModelDocExtension(ModelDoc2 doc)
        {
            this.doc = doc;
        }

        public object[] GetRenderMaterials2(int DisplayStateOption, object DisplayStateNames)
        {
            return doc.renderMaterials.ToArray<object>();
        }

        public Camera GetCameraById(int Id)
        {
            return Id < doc.cameras.Count ? doc.cameras[Id] : null;
        }

        public MotionStudyManager GetMotionStudyManager()
        {
            return motionStudyManager;
        }
    }

    public interface IModelView
    {
        Camera Camera { get; }
        bool SetCameraByName(string CameraName);
    }

    public class ModelView : IModelView
    {
        private readonly ModelDoc2 doc;

        internal ModelView(ModelDoc2 doc)
        {
            this.doc = doc;
        }

        // the camera the view looks through, null for none
        public Camera Camera { get; private set; }

        public bool SetCameraByName(string CameraName)
        {
            Camera camera = doc.cameras.FirstOrDefault(c => c.Name == CameraName);
            if (camera != null)
            {
                Camera = camera;
            }
            return camera != null;
        }
    }

    public class Camera
    {
        // host's side: where it stands, where it looks and which way is up; field of view in radians
        public Camera(double[] position, double[] viewVector, double[] upVector, bool perspective, double fieldOfViewAngle)
        {
            Position = position;
            ViewVector = viewVector;
            UpVector = upVector;
            Perspective = perspective;
            FieldOfViewAngle = fieldOfViewAngle;
        }

        internal string Name;
        public int ID { get; internal set; }
        public double[] Position { get; set; }
        public double[] ViewVector { get; set; }
        public double[] UpVector { get; set; }
        public bool Perspective { get; set; }
        public double FieldOfViewAngle { get; set; }

        public MathPoint GetPosition()
        {
            return new MathPoint(Position);
        }

        public MathVector GetViewVector()
        {
            return new MathVector(ViewVector);
        }

        public MathVector GetUpVector()
        {
            return new MathVector(UpVector);
        }
    }

    public class Feature
    {
        private static int lastId = 0;
        private readonly int id = ++lastId;
        private readonly string typeName;
        private Feature next;
        private Feature firstSubFeature;

        // host's side: a feature of that name and type
        public Feature(string name, string typeName)
        {
            this.Name = name;
            this.typeName = typeName;
        }

        public string Name { get; set; }

        // host's side: a sub-feature at the end of this feature's
        public Feature AddSubFeature(Feature feature)
        {
            Append(ref firstSubFeature, feature);
            return feature;
        }

        internal static void Append(ref Feature first, Feature feature)
        {
            if (first == null)
            {
                first = feature;
                return;
            }
            Feature last = first;
            while (last.next != null)
            {
                last = last.next;
            }
            last.next = feature;
        }

        public int GetID()
        {
            return id;
        }

        public string GetTypeName()
        {
            return typeName;
        }

        public Feature GetFirstSubFeature()
        {
            return firstSubFeature;
        }

        public Feature GetNextSubFeature()
        {
            return next;
        }

        public Feature GetNextFeature()
        {
            return next;
        }
    }

    public class RenderMaterial
    {
        internal readonly List<object> entities = new List<object>();

        // host's side: a material file and its colour as SOLIDWORKS' 0x00BBGGRR
        public RenderMaterial(string fileName, int color)
        {
            FileName = fileName;
            SecondaryColor = color;
            TertiaryColor = color;
            ColorForm = (int)swRenderMaterialColorForm_e.swRenderMaterialColorForm_DiffuseColorSet;
            TextureFilename = "";
            BumpTextureFilename = "";
        }

        public string FileName { get; set; }
        public int ColorForm { get; set; }
        public int SecondaryColor { get; set; }
        public int TertiaryColor { get; set; }
        public string TextureFilename { get; set; }
        public string BumpTextureFilename { get; set; }

        public object[] GetEntities()
        {
            return entities.ToArray();
        }
    }

    public class Component2
    {
        internal readonly ModelDoc2 model;
        internal readonly List<Component2> children = new List<Component2>();
        private readonly Component2 root;

        // a root component (root null) has no transform and no parent; top-level components have no parent
        internal Component2(string name, ModelDoc2 model, MathTransform transform, Component2 root)
        {
            this.Name2 = name;
            this.model = model;
            this.Transform = transform;
            this.root = root;
            this.Visible = (int)swComponentVisibilityState_e.swComponentVisible;
            this.Suppression = swComponentSuppressionState_e.swComponentFullyResolved;
            this.ReferencedConfiguration = "Default";
        }

        public string Name2 { get; private set; }
        // host's side: its placement in the assembly
        public MathTransform Transform { get; set; }
        public int Visible { get; set; }
        public string ReferencedConfiguration { get; set; }
        public swComponentSuppressionState_e Suppression { get; set; }

        // its model is loaded: neither suppressed nor lightweight
        private bool Resolved
        {
            get
            {
                return Suppression != swComponentSuppressionState_e.swComponentSuppressed
                    && Suppression != swComponentSuppressionState_e.swComponentLightweight
                    && Suppression != swComponentSuppressionState_e.swComponentFullyLightweight;
            }
        }

        public int GetSuppression()
        {
            return (int)Suppression;
        }

        public string GetSelectByIDString()
        {
            return root == null ? "" : Name2 + "@" + root.Name2;
        }

        public ModelDoc2 GetModelDoc2()
        {
            return Resolved ? model : null;
        }

        public object[] GetRenderMaterials2(int DisplayStateOption, object DisplayStateNames)
        {
            return Resolved ? model.renderMaterials.ToArray<object>() : null;
        }

        /// <summary>
        /// BodyType is ignored, so every body comes back whatever type is asked for. SOLIDWORKS
        /// returns only bodies of that type.
        /// </summary>
        public object[] GetBodies3(int BodyType, out object BodiesInfo)
        {
            BodiesInfo = null;
            if (!Resolved || model.bodies.Count == 0)
            {
                return null;
            }
            BodiesInfo = model.bodies.Select(b => swBodyInfo_e.swNormalBody_e).ToArray();
            return model.bodies.ToArray<object>();
        }

        public object[] GetChildren()
        {
            return children.ToArray<object>();
        }

        /// <summary>
        /// Gives the component's own placement, whereas SOLIDWORKS combines it with the transforms
        /// of any parent sub-assemblies.
        /// </summary>
        public MathTransform GetTotalTransform(bool WantInterface)
        {
            return Transform;
        }

        /// <summary>
        /// Always null in this stub. SOLIDWORKS gives the parent component of a nested component,
        /// and null only for a top-level one.
        /// </summary>
        public Component2 GetParent()
        {
            return null;
        }
    }

    public class Body2
    {
        private readonly Face2[] faces;

        // host's side: a body of those faces
        public Body2(string name, params Face2[] faces)
        {
            this.Name = name;
            this.faces = faces;
            this.Visible = true;
        }

        public string Name { get; private set; }
        public bool Visible { get; set; }
        // host's side: grows each time the body is rebuilt
        public int UpdateStamp { get; set; }

        public object[] GetFaces()
        {
            return faces.ToArray<object>();
        }

        public string GetSelectionId()
        {
            return Name;
        }

        public int GetUpdateStamp()
        {
            return UpdateStamp;
        }
    }

    public class Face2
    {
        private readonly float[] triangles;
        private readonly float[] normals;
        private readonly double[] textureCoordinates;
        private readonly List<double[]> surfaces = new List<double[]>();
        private int nextSurface = 0;

        // host's side: the face's tessellation, 9 coordinates and 9 normal values a triangle, 6 UV values a triangle
        public Face2(float[] triangles, float[] normals, double[] textureCoordinates)
        {
            this.triangles = triangles;
            this.normals = normals;
            this.textureCoordinates = textureCoordinates;
        }

        // host's side: the feature that made the face
        public Feature Feature { get; set; }

        // host's side: one trimmed NURBS surface of the face in the packed layout of GetTrimCurves2,
        // without the last value, which the stand-in adds: the face's surface count and this one's number
        public Face2 AddNurbsSurface(double[] packedData)
        {
            surfaces.Add(packedData);
            return this;
        }

        // host's side: two shorts in one double, at its first and its fifth byte, as the packed layout holds them
        public static double PackShorts(int first, int second)
        {
            byte[] bytes = new byte[8];
            BitConverter.GetBytes((short)first).CopyTo(bytes, 0);
            BitConverter.GetBytes((short)second).CopyTo(bytes, 4);
            return BitConverter.ToDouble(bytes, 0);
        }

        public int GetTessTriangleCount()
        {
            return triangles.Length / 9;
        }

        public float[] GetTessTriangles(bool NoConversion)
        {
            return triangles;
        }

        public float[] GetTessNorms()
        {
            return normals;
        }

        public double[] GetTessTextures()
        {
            return textureCoordinates;
        }

        public Feature GetFeature()
        {
            return Feature;
        }

        public int IGetTrimCurveSize2(int WantCubic, int WantNRational)
        {
            return surfaces.Count == 0 ? 0 : surfaces[nextSurface].Length + 1;
        }

        // the face's surfaces in turn
        public double[] GetTrimCurves2(bool WantCubic, bool WantNRational)
        {
            // WantCubic and WantNRational are ignored and the data comes back as stored.
            // SOLIDWORKS converts the curves to cubic or non-rational form when asked.
            if (surfaces.Count == 0)
            {
                return null;
            }
            int number = nextSurface + 1;
            nextSurface = number % surfaces.Count;
            return surfaces[number - 1].Concat(new[] { PackShorts(surfaces.Count, number) }).ToArray();
        }
    }

    public class SelectionMgr
    {
        private readonly List<Component2> selection = new List<Component2>();

        // host's side: the user selects a component
        public void Select(Component2 component)
        {
            selection.Add(component);
        }

        public int GetSelectedObjectCount2(int Mark)
        {
            return selection.Count;
        }

        /// <summary>
        /// Always reports a component, whatever was selected. SOLIDWORKS gives the actual type of
        /// the object at Index.
        /// </summary>
        public int GetSelectedObjectType3(int Index, int Mark)
        {
            return (int)swSelectType_e.swSelCOMPONENTS;
        }

        public Component2 GetSelectedObjectsComponent4(int Index, int Mark)
        {
            return selection[Index - 1];
        }

        public dynamic GetSelectedObject6(int Index, int Mark)
        {
            return selection[Index - 1];
        }
    }
}
