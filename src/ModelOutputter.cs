/*
 * Sends the active SolidWorks document to a render scene through SceneApiWrapper, either over a
 * live connection or into a .bip file. outputDoc drives one run in a fixed order: it checks
 * lightweight components, reads the unit scale, probes the target, collects cameras and
 * animations, then opens the file or connection. It then walks the component tree twice from the
 * root. The first walk (outputDefinitions true) emits each part body once as a mesh definition and
 * records the resulting instance ids in instanceMap. The second walk emits the nested groups with
 * local transforms and places instances of those definitions. Material lookups come from
 * per-entity maps filled by SetRenderMatMaps, and UpdateData compares each component with the
 * previous run to decide whether it must be resent.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace KeyShotSwAddIn
{
    /// <summary>
    /// One instance holds the settings and the caches for repeated outputDoc runs; most caches are
    /// cleared at the end of each run.
    /// </summary>
    public class ModelOutputter
    {
        /// <summary>
        /// Registry subkey path under the current user; ReadRegistry sets it before reading the
        /// settings.
        /// </summary>
        public string keyname { get; set; }
        private ISldWorks iSwApp;
        /// <summary>
        /// Number of document length units per meter, recomputed by GetMeterScale on each outputDoc
        /// run and used to scale vertices, translations and camera positions.
        /// </summary>
        private float meterScale;
        /// <summary>
        /// Next material id to hand out; it only grows, because the constructor is the only place
        /// that resets it.
        /// </summary>
        private int materialId;
        
        /// <summary>
        /// Running progress fraction shown through SceneApiWrapper.setProgress; each part component
        /// adds its share of the walk's progress budget.
        /// </summary>
        private float totalProgress;
        
		/// <summary>
		/// When true, lightweight components are resolved without asking; answering Yes in the
		/// prompt also sets it for later runs.
		/// </summary>
		public bool ResolveLightWeights { get; set; }
        public bool SeparateMaterials { get; set; }
        public bool IncludeNurbs { get; set; }
        /// <summary>
        /// True writes a .bip file chosen in a save dialog; false connects live.
        /// </summary>
        public bool Export { get; set; }
		/// <summary>
		/// When true the document name goes to probeKeyShot and connect; otherwise an empty name is
		/// sent.
		/// </summary>
		public bool Update { get; set; }
        /// <summary>
        /// Up-axis code passed unchanged to openFile and connect; ReadRegistry defaults it to 1.
        /// </summary>
        public int Upaxis { get; set; }
        /// <summary>
        /// Select-by-ID strings of the selected components; any component found here, and
        /// everything below it, is output.
        /// </summary>
        private HashSet<String> selectedObjects;
        /// <summary>
        /// Camera feature names in tree order, rebuilt by detectCameras on each run.
        /// </summary>
        private List<String> cameraNames;
        /// <summary>
        /// Set by probeKeyShot through a ref argument; when false every component is output because
        /// the target has no model yet.
        /// </summary>
        private bool hadModel;
        /// <summary>
        /// Pass switch for OutputComponent: true emits mesh definitions only, false emits groups,
        /// transforms and instances.
        /// </summary>
        private bool outputDefinitions = true;
        /// <summary>
        /// Keyed by component select-ID string; kept for the whole run so materials set on assembly
        /// components reach nested parts.
        /// </summary>
        private Dictionary<String, RenderMaterial> asmCompMats;
        /// <summary>
        /// The face, feature and body maps are filled per component and cleared after its own
        /// bodies are output, so they never leak into children.
        /// </summary>
        private Dictionary<Face2, RenderMaterial> faceMats;
        private Dictionary<int, RenderMaterial> featMats;
        private Dictionary<String, RenderMaterial> bodyMats;
        /// <summary>
        /// Keyed by model document path; kept for the whole run like asmCompMats.
        /// </summary>
        private Dictionary<String, RenderMaterial> modelDocMats;
        /// <summary>
        /// Component name, then configuration name, to the bodies emitted in the definition pass;
        /// the second pass reuses the recorded instance ids instead of resending meshes.
        /// </summary>
        private Dictionary<String, Dictionary<String, SwConfiguratedPart>> instanceMap;
        public AnimationCollector AnimationCollector { get; private set; }
        
        /// <summary>
        /// Each value is a single bit, so flags combine with | and are passed as an int to
        /// SceneApiWrapper.setFlags.
        /// </summary>
        [Flags]
        private enum luxFlags
        {
            luxGROUP_NO_COLLAPSE                =0x01,
            luxGROUP_EXPANDED                   =0x02,
            luxGROUP_MERGED_GROUP               =0x04,
            luxGROUP_MERGED_PARTS               =0x08,
            luxGROUP_HAS_ANIMATION              =0x10,
            luxGROUP_UPDATE_MODE                =0x20,
            luxGROUP_UPDATE_TRANSFORM_MODE      =0x40,
            luxGROUP_UPDATE_MERGE               =0x80,
            luxGROUP_LOCAL_TRANSFORM_TEXTURE    =0x100,
            luxGROUP_KEEP_EMPTY                 =0x200,
            luxGROUP_REMOVE_UNUSED_OBJECTS      =0x400,
            luxGROUP_DELETED                    =0x0800,
            luxGROUP_LOCKED                     =0x1000,
            luxGROUP_PROCESSED                  =0x2000,
            luxGROUP_HIDDEN                     =0x4000,
            luxGROUP_REMOVE_UNUSED_GROUPS       =0x8000,
            luxGROUP_BODY                       =0x10000,
            luxGROUP_SCENE_SET                  =0x20000,
            luxGROUP_HAS_CENTER                 =0x40000,
            luxGROUP_HIDDEN_SCENE_SET           =0x80000
        }

        /// <summary>
        /// Resolved material values for one output: channels 0 to 255, a display name and texture
        /// and bump file paths.
        /// </summary>
        private class MaterialInfo
        {
            public int R { get; private set; }
            public int G { get; private set; }
            public int B { get; private set; }
            public string Name { get; private set; }
            public string Texture { get; private set; }
            public string Bump { get; private set; }

            public MaterialInfo(int r, int g, int b, string name, string texture, string bump)
            {
                this.R = r;
                this.G = g;
                this.B = b;
                this.Name = name;
                this.Texture = texture;
                this.Bump = bump;
            }
        }
        
        /// <summary>
        /// The AnimationCollector must receive the app before ReadRegistry runs, because
        /// ReadRegistry writes its interpolate flag.
        /// </summary>
        public ModelOutputter(ISldWorks app)
        {
            this.iSwApp = app;
            this.AnimationCollector = new AnimationCollector();
            this.AnimationCollector.setApp(app);
            this.meterScale = 1.0f;
            this.materialId = 0;
            this.totalProgress = 0.0f;
            this.asmCompMats = new Dictionary<String, RenderMaterial>();
            this.faceMats = new Dictionary<Face2, RenderMaterial>();
            this.featMats = new Dictionary<int, RenderMaterial>();
            this.bodyMats = new Dictionary<String, RenderMaterial>();
            this.modelDocMats = new Dictionary<String, RenderMaterial>();
            this.Export = false;
            this.selectedObjects = new HashSet<String>();
            this.instanceMap = new Dictionary<String, Dictionary<String, SwConfiguratedPart>>();
            this.ReadRegistry();
        }
        /// <summary>
        /// Loads the user settings, using a default for each value that is absent:
        /// SeparateMaterials false, IncludeNurbs true, Upaxis 1, interpolate true,
        /// ResolveLightWeights false.
        /// </summary>
        private void ReadRegistry()
        {
            keyname = "SOFTWARE\\Telbelix\\KeyShot\\Plugins\\SOLIDWORKS";
            // CreateSubKey opens the key or creates it, so key is non-null on first use and every
            // GetValue below returns null.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(keyname);
            if (key.GetValue("SeparateMaterials") != null)
            {
                this.SeparateMaterials = Convert.ToBoolean(key.GetValue("SeparateMaterials"));
            }
            else
            {
                this.SeparateMaterials = false;
            }

            if (key.GetValue("IncludeNurbs") != null)
            {
                this.IncludeNurbs = Convert.ToBoolean(key.GetValue("IncludeNurbs"));
            }
            else
            {
                this.IncludeNurbs = true;
            }

            if (key.GetValue("Upaxis") != null)
            {
                // The stored value is converted to a 16-bit integer before it is widened into the
                // int property.
                this.Upaxis = Convert.ToInt16(key.GetValue("Upaxis"));
            }
            else
            {
                this.Upaxis = 1;
            }
            if (key.GetValue("interpolate") != null)
            {
                this.AnimationCollector.interpolate = Convert.ToBoolean(key.GetValue("interpolate"));
            }
            else
            {
                this.AnimationCollector.interpolate = true;
            }

            if (key.GetValue("ResolveLightWeights") != null)
            {
                this.ResolveLightWeights = Convert.ToBoolean(key.GetValue("ResolveLightWeights"));
            }
            else
            {
                this.ResolveLightWeights = false;
            }
        }
        /// <summary>
        /// Spreads each render material onto lookup maps by the kind of entity it is applied to. A
        /// later material for the same key replaces an earlier one, and null arrays, materials or
        /// entities are skipped.
        /// </summary>
        private void SetRenderMatMaps(object[] renderMats)
        {
            if (renderMats == null) return;

            foreach (RenderMaterial renderMat in renderMats)
            {
                if (renderMat == null) continue;

                object[] entities = renderMat.GetEntities();
                if (entities == null) continue;

                foreach (object entity in entities)
                {
                    if (entity == null) continue;
                    
                    Face2 face = entity as Face2;
                    // Faces are keyed by the COM object itself, so a lookup only succeeds with a
                    // reference that compares equal to this one.
                    if (face != null) { this.faceMats[face] = renderMat; }
                    
                    Body2 body = entity as Body2;
                    // Bodies are keyed by name; two bodies with the same name share one entry.
                    if (body != null) { this.bodyMats[body.Name] = renderMat; }
                    
                    Feature feat = entity as Feature;
                    if (feat != null) { 
                        int id = feat.GetID();
                        this.featMats[id] = renderMat;
                    }
                    
                    Component2 comp = entity as Component2;
                    if (comp != null)
                    {
                        // Components are keyed by select-ID string, the same key OutputComponent
                        // uses for its asmCompMats lookup.
                        string compId = comp.GetSelectByIDString();
                        this.asmCompMats[compId] = renderMat;
                    }
                    
                    ModelDoc2 modelDoc = entity as ModelDoc2;
                    if (modelDoc != null) { 
                        // Documents are keyed by full path, matching the GetPathName lookups in
                        // OutputComponent and outputDoc.
                        String modelName = modelDoc.GetPathName();
                        this.modelDocMats[modelName] = renderMat;
                    }
                }
            }
        }
        
        /// <summary>
        /// Registers a material with the scene under a new id and returns that id; the same
        /// RenderMaterial used on two bodies still gets two ids.
        /// </summary>
        private int OutputMaterial(RenderMaterial mat, String compName)
        {
            MaterialInfo info = GetMaterialInfo(mat, compName, SeparateMaterials);

            // Post-increment returns the current value, so the first material of an instance gets
            // id 0.
            int id = materialId++;

            // Channels are scaled to 0..1 floats, for example 128 becomes about 0.502.
            SceneApiWrapper.setGeneric(id, info.Name, info.Texture, true, info.Bump,
                info.R/255.0f, info.G/255.0f, info.B/255.0f);   
            return id;
        }

        /// <summary>
        /// Builds color, name and texture paths from a RenderMaterial, or a gray default when mat
        /// is null. With no material the name becomes "color:128:128:128".
        /// </summary>
        private MaterialInfo GetMaterialInfo(RenderMaterial mat, String compName, Boolean iSeparateMaterials)
        {
            int grayscale = 128;
            int red = grayscale;
            int green = grayscale;
            int blue = grayscale;
            string materialName = "color";
            string textureFilename="";
            string bumpFilename = "";
            
            if (mat != null)
            {
                var color = 0;
                // The color form chooses which stored color to use; both diffuse forms read
                // SecondaryColor, and every other form reads TertiaryColor.
                switch (mat.ColorForm)
                {
                    case (int)swRenderMaterialColorForm_e.swRenderMaterialColorForm_DiffuseColorSet:
                    case (int)swRenderMaterialColorForm_e.swRenderMaterialColorForm_DiffuseColorExSet:
                        color = mat.SecondaryColor;
                        break;
                    case (int)swRenderMaterialColorForm_e.swRenderMaterialColorForm_TertiaryColorSet:
                        color = mat.TertiaryColor;
                        break;
                    default:
                        color = mat.TertiaryColor;
                        break;
                }

                // Splits the packed integer into bytes; 0x336699 gives 0x99=153 from the low byte,
                // 0x66=102 from the middle byte and 0x33=51 from the third byte.
                blue = (color & 0xFF);   
                green = (color & 0xFF00) >> 8;   
                red = (color & 0xFF0000) >> 16;
                materialName = mat.FileName;                    
                // Keeps the text between the last backslash and the last dot: "C:\mats\steel.p2m"
                // becomes "steel".
                int fpos = materialName.LastIndexOf('\\')+1;   
                int len = materialName.LastIndexOf('.') - fpos;  
                materialName = materialName.Substring(fpos,len);
                textureFilename = mat.TextureFilename;
                bumpFilename = mat.BumpTextureFilename;
            }
            // The three channel values are appended so that materials sharing a file but differing
            // in color get distinct names.
            materialName = materialName + String.Format(":{0}:{1}:{2}", blue, green, red);
            // With SeparateMaterials each component gets its own named copy, for example
            // "Bracket:steel:153:102:51".
            if (iSeparateMaterials)
            {
                materialName = compName + ":" + materialName;
            }
            // Only the file name, after the last backslash, is appended, for example "
            // (wood.png)".
            if (textureFilename.Length > 0)
            {
                int fpos = textureFilename.LastIndexOf('\\') + 1;
                int len = textureFilename.Length - fpos;
                string tname = textureFilename.Substring(fpos, len);
                materialName = materialName + " (" + tname + ")";
                // When the stored path is missing, the same file name in the current working
                // directory is tried; if that is also missing, the stored path is kept.
                if(!File.Exists(textureFilename))
                {
                    //Test for embedded texture
                    textureFilename = iSwApp.GetCurrentWorkingDirectory() + tname;
                    if (!File.Exists(textureFilename))
                    {
                        textureFilename = mat.TextureFilename;//keep the original for output
                    }
                }
            }
            return new MaterialInfo(blue, green, red, materialName, textureFilename, bumpFilename);
        }

        /// <summary>
        /// Adds the face's trim-curve data as a NURBS object and records its instance id on ksBody
        /// next to the mesh instance. Nothing is added when IncludeNurbs is off or the face reports
        /// no trim curves.
        /// </summary>
        private void OutputNURBS(Face2 face, String bodyName, int matId, float meterRatio, KsBody ksBody)
        {
            if (!this.IncludeNurbs) return;
            if (face.IGetTrimCurveSize2(1, 1) == 0) return;
            
            double[] nurbsData = face.GetTrimCurves2(true, true);
			// NurbsObject receives meterScale and the current pass flag; the meterRatio parameter
			// is not used here.
			NurbsObject nurbsObject = new NurbsObject(nurbsData, meterScale, outputDefinitions);
            int meshInstance = nurbsObject.output(bodyName, matId);
            ksBody.instanceIds.Add(meshInstance);
            
            // The bytes of the last trim value are read as two 16-bit integers, at byte 0 and at
            // the midpoint, and these decide whether the method runs again on the same face.
            byte[] parasolidRepFlag = BitConverter.GetBytes (nurbsData.Last());  
            int M = BitConverter.ToInt16(parasolidRepFlag,0);
            int N = BitConverter.ToInt16(parasolidRepFlag,parasolidRepFlag.Length/2);
            if (M > 1 && N < M)
            {
                OutputNURBS(face, bodyName, matId, meterRatio, ksBody);
            }
        }

        /// <summary>
        /// Streams one face's tessellation into the open triangle object. triangleOffset carries
        /// the running vertex count across the faces of one object so that indices stay unique
        /// within it.
        /// </summary>
        private void OutputFace(Face2 face, ref int triangleOffset, float meterRatio)
        {

            int tessCount = face.GetTessTriangleCount();

            if (tessCount == 0)
            {
                return;
            }

            // Each triangle uses 9 vertex floats, 9 normal floats and 6 UV doubles; normals and
            // UVs are skipped when the API returns null.
            float[] vertices = face.GetTessTriangles(true);
            float[] normals = face.GetTessNorms();
            double[] texCoords = face.GetTessTextures();
            if (vertices != null)
            {
                if (tessCount > 0)
                {
                    for (int i = 0; i < tessCount; i++)
                    {
                        // Vertex positions are multiplied by meterRatio; normals are directions
                        // and stay unscaled.
                        int vertexOffset = i * 9;
                        int normOffset = i * 9; 
                        int uvOffset = i * 6; 
                        int tridx = i * 3; 
                        SceneApiWrapper.addVertex(vertices[vertexOffset++] * meterRatio, vertices[vertexOffset++] * meterRatio, vertices[vertexOffset++] * meterRatio);
                        SceneApiWrapper.addVertex(vertices[vertexOffset++] * meterRatio, vertices[vertexOffset++] * meterRatio, vertices[vertexOffset++] * meterRatio);
                        SceneApiWrapper.addVertex(vertices[vertexOffset++] * meterRatio, vertices[vertexOffset++] * meterRatio, vertices[vertexOffset++] * meterRatio);
                        
                        if (normals != null)
                        {
                            SceneApiWrapper.addNormal(normals[normOffset++], normals[normOffset++], normals[normOffset++]);
                            SceneApiWrapper.addNormal(normals[normOffset++], normals[normOffset++], normals[normOffset++]);
                            SceneApiWrapper.addNormal(normals[normOffset++], normals[normOffset++], normals[normOffset++]);
                        }
                        if (texCoords != null)
                        {
                            SceneApiWrapper.addUV((Single)texCoords[uvOffset++], (Single)texCoords[uvOffset++]);
                            SceneApiWrapper.addUV((Single)texCoords[uvOffset++], (Single)texCoords[uvOffset++]);
                            SceneApiWrapper.addUV((Single)texCoords[uvOffset++], (Single)texCoords[uvOffset++]);
                        }
                        // C# evaluates arguments left to right, so each tridx++ yields three
                        // consecutive indices: with triangleOffset 12, triangle 1 gives 15, 16 and
                        // 17.
                        SceneApiWrapper.addTriangle(triangleOffset + tridx++, triangleOffset + tridx++, triangleOffset + tridx++);
                    }
                    // Advances by three vertices per triangle, so the next face continues indexing
                    // after this one.
                    triangleOffset += tessCount * 3;
                }
            }
        }

        /// <summary>
        /// Emits one triangle mesh for a set of faces that share a material, then the NURBS objects
        /// for those faces. In the instance pass the mesh is wrapped in its own body group.
        /// </summary>
        private void OutputKsBody(int matId, List<Face2> faces, string bodyName, float meterRatio, KsBody ksBody)
        {
            // The group is opened only in the instance pass; definitions are emitted outside any
            // group.
            if (!this.outputDefinitions)
            {
                SceneApiWrapper.beginGroup(bodyName);
                SceneApiWrapper.setFlags((int)(luxFlags.luxGROUP_REMOVE_UNUSED_OBJECTS | luxFlags.luxGROUP_BODY));
            }
            SceneApiWrapper.beginTriangleObject(bodyName);
            int triangleOffset = 0;
            foreach (Face2 face in faces)
            {
                OutputFace(face,ref triangleOffset, meterRatio);
            }
            SceneApiWrapper.setMaterial(matId);
    		int meshInstance = 0;
    		// endTriangleObject returns the new mesh's instance id through meshInstance; the
    		// second argument is true only in the instance pass.
    		SceneApiWrapper.endTriangleObject(ref meshInstance, !outputDefinitions);
            ksBody.instanceIds.Add(meshInstance);
            // NURBS go after the mesh so that the mesh's instance id is first in
            // ksBody.instanceIds.
            foreach (Face2 face in faces)
            {
                OutputNURBS(face, bodyName, matId, meterRatio, ksBody);
            }
            if (!outputDefinitions)
            {
                SceneApiWrapper.endGroup();
            }
        }

        /// <summary>
        /// Places instances of meshes recorded in the definition pass, one per stored instance id,
        /// each with the material id recorded for that mesh. It does nothing in the definition
        /// pass.
        /// </summary>
        private void OutputKsBodyInstance(int matId, KsBody ksBody, string bodyName)
        {
            if (!this.outputDefinitions)
            {
                SceneApiWrapper.beginGroup(bodyName);
                SceneApiWrapper.setFlags((int)(luxFlags.luxGROUP_REMOVE_UNUSED_OBJECTS | luxFlags.luxGROUP_BODY));
                foreach (int instanceId in ksBody.instanceIds)
                {
                    SceneApiWrapper.beginInstanceObject(bodyName);
                    SceneApiWrapper.setInstanceId(instanceId);
                    SceneApiWrapper.setMaterial(matId);
                    SceneApiWrapper.endInstanceObject();
                }
                SceneApiWrapper.endGroup();
            }
        }

        /// <summary>
        /// Outputs one visible body, split into one mesh per resolved material plus one
        /// default-material mesh for faces that resolve to no material. In the definition pass the
        /// result is recorded on swCompBodies for later instancing.
        /// </summary>
        private void OutputBody(Body2 body, string compName, RenderMaterial asmMat, RenderMaterial modelDocMat,
            float meterRatio, SwConfiguratedPart swCompBodies)
        {
            if (!body.Visible) return;

            string bodyName = compName;
            // The body group and the material names use the component name, not the body name; an
            // empty name falls back to "Body".
            if (string.IsNullOrEmpty(bodyName)) bodyName = "Body";
			
            RenderMaterial bodyMat;
            this.bodyMats.TryGetValue(body.Name, out bodyMat);

            // In the instance pass each body gets its own group, which is closed at the end of
            // this method.
            if (!this.outputDefinitions)
            {
                SceneApiWrapper.beginGroup(bodyName);
                SceneApiWrapper.setFlags((int)luxFlags.luxGROUP_REMOVE_UNUSED_GROUPS);
            }

            dynamic faces = body.GetFaces();
            if (faces != null)
            {
                // Faces are bucketed by material object so that each material becomes one triangle
                // object.
                Dictionary<RenderMaterial, List<Face2>> meshFaceMap = new Dictionary<RenderMaterial, List<Face2>>();
                List<Face2> noMatFaces = new List<Face2>();
                SwBody swBody = new SwBody();

                foreach (Face2 face in faces)
                {
                    RenderMaterial faceMat =  this.GetFaceMaterial(asmMat, faceMats, face, featMats, bodyMat, modelDocMat);
                    if (faceMat != null)
                    {
                        if (!meshFaceMap.ContainsKey(faceMat))
                        {
                            meshFaceMap[faceMat] = new List<Face2>();
                        }
                        meshFaceMap[faceMat].Add(face);
                    }
                    else
                    {
                        noMatFaces.Add(face);
                    }
                }
                foreach (var mesh in meshFaceMap)
                {
                    // A new material id is created for each bucket; the KsBody is stored under
                    // that id so the instance pass can reapply it.
                    int matId = OutputMaterial(mesh.Key, bodyName);
                    KsBody ksBody = new KsBody();
                    OutputKsBody(matId, mesh.Value, bodyName, meterRatio, ksBody);
                    swBody.ksBodies[matId] = ksBody;
                }
                // Faces with no material still get a mesh, using GetMaterialInfo's gray default.
                if (noMatFaces.Count > 0)
                {
                    int matId = OutputMaterial(null, bodyName);
                    KsBody ksBody = new KsBody();
                    OutputKsBody(matId, noMatFaces, bodyName, meterRatio, ksBody);
                    swBody.ksBodies[matId] = ksBody;
                }
                // Only definitions are recorded; in the instance pass this method outputs geometry
                // directly and keeps nothing.
                if (this.outputDefinitions)
                {
                    swCompBodies.swBodies.Add(swBody);
                }
            }

            if (!this.outputDefinitions)
            {
                SceneApiWrapper.endGroup();
            }
        }
        
        /// <summary>
        /// Resolves a face's material by precedence: assembly-level material, then face, then
        /// owning feature, then body, then document. For example, a face with no own entry on a
        /// painted feature gets the feature's material even when the body has one.
        /// </summary>
        private RenderMaterial GetFaceMaterial(
            RenderMaterial asmMat, Dictionary<Face2, RenderMaterial> faceMats, Face2 face, Dictionary<int, RenderMaterial> featMats, 
            RenderMaterial bodyMat, RenderMaterial modelDocMat)
        {
            if (asmMat != null) return asmMat;
            
            RenderMaterial mat = null;
            if (faceMats.TryGetValue(face, out mat)) return mat;

            Feature featLevelFace = face.GetFeature();
            if (featLevelFace != null)
            {
                int featureId = featLevelFace.GetID();
                if (featMats.TryGetValue(featureId, out mat)) return mat;
            }

            if (bodyMat != null) return bodyMat;
            return modelDocMat; 
        }

        /// <summary>
        /// Outputs every body of the component; a null body array outputs nothing.
        /// </summary>
        private void OutputBodies(Component2 comp, string compName, RenderMaterial asmMat, RenderMaterial modelDocMat,
            float meterRatio, SwConfiguratedPart swCompBodies)
        {
            object bodyInfo = null;
			var bodies = (object[])comp.GetBodies3((int)swBodyType_e.swAllBodies, out bodyInfo);
            if (bodies != null)
            {
                foreach (Body2 body in bodies)
                {
                    OutputBody(body, compName, asmMat, modelDocMat, meterRatio, swCompBodies);
                }
            }
        }

        /// <summary>
        /// Recurses into the child components, splitting this component's progress budget evenly
        /// among them.
        /// </summary>
        private void OutputChildren(Component2 comp, RenderMaterial asmMat, float progress, bool parentSelected)
        {
            dynamic children = (object[])comp.GetChildren();
            if (children != null)
            {
                // For example, 0.8 shared by 4 children gives 0.2 each, so a whole walk adds up to
                // its starting budget.
                float childProgress = progress / children.Length;
                foreach (Component2 child in children)
                {
                    OutputComponent(child, asmMat, childProgress, parentSelected);
                }
            }
        }

        /// <summary>
        /// Writes the component's transform relative to its parent as a 4x4 matrix, because groups
        /// are nested and each one carries a local transform.
        /// </summary>
        private void OutputTransform(Component2 comp, float meterScale)
        {
            MathTransform transform = comp.GetTotalTransform(true);
            if (transform == null) {
                return;
            }

            Component2 parent = comp.GetParent();
            if (parent != null)
            {
                // Multiplying by the inverse of the parent's total transform cancels the parent's
                // placement, leaving the child's placement inside the parent group.
                transform = transform.Multiply(parent.GetTotalTransform(true).Inverse());
            }

            // ArrayData holds 16 values: 9 rotation entries, 3 translation entries, a scale, then
            // 3 more entries.
            double[] vals = transform.ArrayData;
            double[] matrix = new double[16];
           
            //convert 3x3 rotation matrix
            for (int ii = 0; ii < 3; ii++)
            {
                for (int jj = 0; jj < 3; jj++)
                {
                    // Rotation entry (ii, jj) moves from a 3-wide layout to a 4-wide layout: entry
                    // 5 (row 1, column 2) goes to index 6.
                    int inMatIdx = ((ii * 3) + jj);
                    int outMatIdx = ((ii * 4) + jj);
                    matrix[outMatIdx] = vals[inMatIdx];
                }
            }
            //convert translatation and scale to KeyShot unit
            for (int ii = 0; ii < 3; ii++)
            {
                // Translation (entries 9 to 11) fills indices 12 to 14 and is converted to
                // document units, for example 0.05 m times 1000 gives 50 mm.
                int inMatIdx = (9 + ii);
                int outMatIdx = (12 + ii);
                matrix[outMatIdx] = vals[inMatIdx] * meterScale;
            }
            //convert last row
            for (int ii = 0; ii < 3; ii++)
            {
                // Entries 13 to 15 fill the fourth column, indices 3, 7 and 11.
                int inMatIdx = (13 + ii);
                int outMatIdx = (ii*4)+3;
                matrix[outMatIdx] = vals[inMatIdx];
            }
            // The scale entry, index 12, becomes the last matrix entry.
            matrix[15] = vals[12];
            
            SceneApiWrapper.transform(matrix); 
        }
        
        /// <summary>
        /// Outputs one component and then its subtree, in whichever pass outputDefinitions selects.
        /// Hidden and suppressed components, with their whole subtrees, are skipped. The method
        /// resolves the component's materials, decides whether it must be resent, and then emits
        /// definitions, instances or inline bodies.
        /// </summary>
        private void OutputComponent(Component2 comp, RenderMaterial asmMat, float progress, bool parentSelected)
        {
            if (comp.Visible == (int)swComponentVisibilityState_e.swComponentHidden)
            {
                return;
            }

            if (comp.GetSuppression() == (int)swComponentSuppressionState_e.swComponentSuppressed)
            {
                return;
            }

            string compName = comp.Name2;
            if (string.IsNullOrEmpty(compName))
                compName = "Component";

            string compId = comp.GetSelectByIDString();

            // A component without a model document keeps scale 1, no document material and no
            // render-material lookup.
            ModelDoc2 compModelDoc = comp.GetModelDoc2();
            var configuration = comp.ReferencedConfiguration;

            float compMeterScale = 1.0f;
            RenderMaterial modelDocMat = null;
            if (compModelDoc != null)
            {
                // Progress is reported only for part documents, before the budget is added, so the
                // bar shows the value reached before this part.
                compMeterScale = this.meterScale;
                if (compModelDoc.GetType() == (int)swDocumentTypes_e.swDocPART)
                {
                    SceneApiWrapper.setProgress(compName, this.totalProgress);
                    this.totalProgress += progress;
                }
                
                // When the document has a path, the group name becomes the file's base name,
                // replacing the component instance name.
                string compPath = compModelDoc.GetPathName();
                if (!string.IsNullOrEmpty(compPath))
                {
                    int fpos = compPath.LastIndexOf('\\') + 1;
                    int len = compPath.LastIndexOf('.') - fpos;
                    compName = compPath.Substring(fpos, len);
                }
                
                // Fills the face, feature, body, component and document maps for this component
                // before any lookup below.
                var renderMats = (object[])comp.GetRenderMaterials2(1, null);
                SetRenderMatMaps(renderMats);
                // An inherited assembly material wins. Otherwise a material set on this component
                // is used, and for a sub-assembly also one set on its document, so the material
                // flows down through OutputChildren.
                if (asmMat == null)
                {
                    if (!asmCompMats.TryGetValue(compId, out asmMat))
                    {
                        if (compModelDoc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
                        {
                            modelDocMats.TryGetValue(compPath, out asmMat);
                        }
                    }
                }
                // compPath is declared inside this block; the lookup is made only when a model
                // document exists.
                modelDocMats.TryGetValue(compPath, out modelDocMat);
            }

            // Only the instance pass builds the visible group hierarchy with transforms; the group
            // is closed at the end of this method.
            if (!this.outputDefinitions)
            {
                SceneApiWrapper.beginGroup(compName);
                this.OutputTransform(comp, this.meterScale);
            }

            // Selection is inherited: once a component is selected, every descendant counts as
            // selected.
            bool hadParentSelected = parentSelected || this.selectedObjects.Contains(compId);
            // UpdateData caches the answer by component name for the run, so the instance pass
            // reuses the snapshot taken in the definition pass.
            var updated = UpdateData.IsUpdated(IncludeNurbs,asmMat,modelDocMat,faceMats,featMats,bodyMats,comp,this);
            // A component is skipped when it has not changed since the last run, is not selected,
            // is not exported and the target already holds a model.
            bool output = this.Export || !this.hadModel || hadParentSelected || updated;

            object info = null;
            var bodies = (object[])comp.GetBodies3((int)swBodyType_e.swAllBodies, out info);
            // Flags may be 0 in the definition pass, in which case setFlags is not called.
            luxFlags flags = this.GetFlags(output, bodies != null);
            if (flags != 0)
            {
                SceneApiWrapper.setFlags((int)flags);
            }
            if (output)
            {
                bool foundExtPart = false;
                if (bodies != null)
                {
                    // Any body whose info is not a normal body sets foundExtPart, which turns off
                    // definition and instance reuse for this component.
                    foreach (var option in (swBodyInfo_e[])info)
                    {
                        if (option != swBodyInfo_e.swNormalBody_e)
                        {
                            foundExtPart = true;
                            break;
                        }
                    }

                    // Reuse is allowed only without an inherited assembly material, because that
                    // material changes every face of the instance.
                    var bodyOutput = asmMat == null && !foundExtPart;
                    // Definitions are shared by component name and configuration, so repeated
                    // copies of the same configured part are meshed once.
                    bool configurationExist = instanceMap.ContainsKey(compName) && instanceMap[compName].ContainsKey(configuration);
                    if (outputDefinitions)
                    {
                        // The first copy of each configured part is defined; later copies add
                        // nothing in this pass.
                        if (!configurationExist && bodyOutput)
                        {
                            if (!instanceMap.ContainsKey(compName))
                            {
                                instanceMap[compName] = new Dictionary<string, SwConfiguratedPart>();
                            }
                            if (!instanceMap[compName].ContainsKey(configuration))
                            {
                                instanceMap[compName][configuration] = new SwConfiguratedPart();
                            }
                            SwConfiguratedPart swCompBodies = instanceMap[compName][configuration];
                            OutputBodies(comp, compName, asmMat, modelDocMat, compMeterScale, swCompBodies);
                        }
                    }
                    else
                    {
                        // A recorded definition is instanced with its stored material ids, which
                        // avoids resending meshes.
                        if (bodyOutput && configurationExist)
                        {
                            foreach (SwBody swBody in instanceMap[compName][configuration].swBodies)
                            {
                                foreach (var ksBodyPair in swBody.ksBodies)
                                {
                                    int matId = ksBodyPair.Key;
                                    OutputKsBodyInstance(matId, ksBodyPair.Value, compName);
                                }
                            }
                        }
                        else
                        {
                            // Components that cannot reuse a definition output their bodies inline
                            // inside the current group. The entry is created first so that
                            // OutputBodies always receives a non-null target.
                            if (!instanceMap.ContainsKey(compName))
                            {
                                instanceMap[compName] = new Dictionary<string, SwConfiguratedPart>();
                            }
                            if (!instanceMap[compName].ContainsKey(configuration))
                            {
                                instanceMap[compName][configuration] = new SwConfiguratedPart();
                            }
                            SwConfiguratedPart swCompBodies = instanceMap[compName][configuration];
                            OutputBodies(comp, compName, asmMat, modelDocMat, compMeterScale, swCompBodies);
                        }
                    }
                }
            }
            // The per-component maps are cleared before the children run, so a child's faces
            // cannot match this component's entries; asmMat carries the inherited material
            // instead.
            this.faceMats.Clear();
            this.featMats.Clear();
            this.bodyMats.Clear();
            // hadParentSelected is passed down so that selected ancestors force output of the
            // whole subtree.
            OutputChildren(comp, asmMat, progress, hadParentSelected);

            // Animations are attached inside the component's group, before the group is closed.
            if (!this.outputDefinitions)
            {
                this.AnimationCollector.outputAnimationsForComp(comp);
                SceneApiWrapper.endGroup();
            }
        }

		/// <summary>
		/// Finds the name of the active view camera by counting camera features in tree order and
		/// matching that count against the camera's ID. Returns an empty string when no camera is
		/// active or none matches.
		/// </summary>
		private string GetActiveCameraName(ModelDoc2 rootModelDoc)
		{
			Feature feat, subFeat;
			feat = rootModelDoc.FirstFeature();
			var active = rootModelDoc.ActiveView.Camera;
			int activeCamId = 100;
			int current = 0;
			if (active == null) {
				return "";
			}
            activeCamId = active.ID;
			
			// Only sub-features are searched; camera features appear as sub-features under a
			// top-level feature.
			while(feat != null)
			{
				subFeat = feat.GetFirstSubFeature();
                while (subFeat != null)
				{
					if(subFeat.GetTypeName() == "CameraFeature")
					{
						// For example, with ID 1 the second camera feature found is returned.
						if(activeCamId == current)
						{
							return subFeat.Name;
						}
                        current++;
					}
					subFeat = subFeat.GetNextSubFeature();
				}
				feat = feat.GetNextFeature();
			}
			return "";
		}
		
		/// <summary>
		/// Emits every detected camera, switching the active view to each one first and then
		/// reading its position and vectors.
		/// </summary>
		private void OutputCameras(ModelDoc2 rootModelDoc, Dictionary<int, Tuple<Camera, String>> cameraList)
		{
			IModelView modelViewManager = rootModelDoc.ActiveView;
			foreach (var cameraPair in cameraList.Values) {
				var camera = cameraPair.Item1;
				// Selecting the camera by name makes the active view use it before its vectors are
				// read.
				modelViewManager.SetCameraByName(cameraPair.Item2);
                var position = camera.GetPosition();
                var viewVector = camera.GetViewVector();
                var upVector = camera.GetUpVector();
				
                // For non-perspective cameras the position becomes (position + viewVector) scaled
                // by -0.33.
                if (!camera.Perspective) {
					position = position.IAddVector(viewVector).IScale(-0.33);
				}
				
				SceneApiWrapper.beginCamera(cameraPair.Item2);
				// Only the position is multiplied by meterScale; the view and up vectors are
				// directions and are passed unchanged.
				SceneApiWrapper.setCamera((float)position.ArrayData[0] * meterScale,
					(float)position.ArrayData[1] * meterScale, (float)position.ArrayData[2] * meterScale,
					(float)viewVector.ArrayData[0], (float)viewVector.ArrayData[1], (float)viewVector.ArrayData[2],
					(float)upVector.ArrayData[0], (float)upVector.ArrayData[1], (float)upVector.ArrayData[2],
					!camera.Perspective, (float)(camera.FieldOfViewAngle*57.3));
				
				this.AnimationCollector.outputAnimationsForCamera(camera);
				SceneApiWrapper.endCamera();
			}
		}
		
		/// <summary>
		/// Collects all camera features in tree order and returns them keyed by camera ID with
		/// their names; the same dictionary is given to AnimationCollector.
		/// </summary>
		private Dictionary<int, Tuple<Camera, String>> detectCameras(ModelDoc2 rootModelDoc)
		{
			ModelDocExtension docExtension = rootModelDoc.Extension;
			Feature feat, subFeat;
			feat = rootModelDoc.FirstFeature();
			var modelViewManager = rootModelDoc.ActiveView;
			
			var cameraList = new Dictionary<int, Tuple<Camera, String>>();
			
			cameraNames = new List<String>();
			String currentCameraName = "";
			int cameraId = 0;
			
			while(feat != null)
			{
				subFeat = feat.GetFirstSubFeature();
				while(subFeat != null)
				{
					if(subFeat.GetTypeName() == "CameraFeature")
					{
						currentCameraName = subFeat.Name;
						cameraNames.Add(currentCameraName);
						// Cameras are fetched by a running index 0, 1, 2... in the order their
						// features are found.
						var camera = docExtension.GetCameraById(cameraId++);
						modelViewManager.SetCameraByName(currentCameraName);
						// Dictionary.Add throws if two cameras report the same ID.
						cameraList.Add(camera.ID, new Tuple<Camera, String>(camera, currentCameraName));
					}
					subFeat = subFeat.GetNextSubFeature();
				}
				feat = feat.GetNextFeature();
			}
			// AnimationCollector gets the same map that OutputCameras later uses.
			this.AnimationCollector.setCameraDictionary(cameraList);
			return cameraList;
		}

        /// <summary>
        /// Chooses group flags from the output decision and the pass. Definition pass: none when
        /// output, NO_COLLAPSE when not. Instance pass with bodies and output: NO_COLLAPSE |
        /// REMOVE_UNUSED_GROUPS | REMOVE_UNUSED_OBJECTS.
        /// </summary>
        private luxFlags GetFlags(bool output, bool hasBodies)
        {
            luxFlags flags = (luxFlags)0;

            if (!output 	|| (hasBodies && !this.outputDefinitions))
            {
                flags |= luxFlags.luxGROUP_NO_COLLAPSE;
            }
            if (output && !this.outputDefinitions)
            {
                flags |= luxFlags.luxGROUP_REMOVE_UNUSED_GROUPS;
            }
            if (output && hasBodies && !this.outputDefinitions)
            {
                flags |= luxFlags.luxGROUP_REMOVE_UNUSED_OBJECTS;
            }

            return flags;
        }

        /// <summary>
        /// Returns how many document length units make one meter, for example 1000 for millimeters,
        /// so multiplying a meter value gives document units. Unknown units or null data give 1.
        /// </summary>
        private float GetMeterScale(ModelDoc2 modelDoc)
        {
            float factor = 1.0f;
            short[] unitsa = modelDoc.GetUnits();
            if (unitsa != null)
            {
                // Only the first entry of GetUnits, the length unit, is read.
                swLengthUnit_e units = (swLengthUnit_e)unitsa[0];
                switch (units)
                {
                    case swLengthUnit_e.swANGSTROM:
                        factor = 1e10f;  //angstrom to meter
                        break;
                    case swLengthUnit_e.swCM:
                        factor = 100.0f;  //cm to meter
                        break;
                    case swLengthUnit_e.swFEET:
                        factor = 3.28084f;  //feet to meter
                        break;
                    case swLengthUnit_e.swFEETINCHES:
                        factor = 3.28084f;  //feet&inches to meter
                        break;
                    case swLengthUnit_e.swINCHES:
                        factor = 39.3700787f;  //inches to meter
                        break;
                    case swLengthUnit_e.swMETER:
                        factor = 1.0f;  //meter to meter
                        break;
                    case swLengthUnit_e.swMICRON:
                        factor = 1000000f;  //micron to meter
                        break;
                    case swLengthUnit_e.swMIL:
                        factor = 39370.0787f;  //mils to meter
                        break;
                    case swLengthUnit_e.swMM:
                        factor = 1000.0f;  //mm to meter
                        break;
                    case swLengthUnit_e.swNANOMETER:
                        factor = 1000000000f;  //nanometer to meter
                        break;
                    case swLengthUnit_e.swUIN:
                        factor = 39370078.7f;  //microinches to meter
                        break;
                }
            }
            return factor;
        }
        
        /// <summary>
        /// Counts this component and all its descendants that are lightweight or fully lightweight.
        /// </summary>
        public int CountLightWeight(Component2 comp)
        {
            int count = 0;
            swComponentSuppressionState_e compSuppression =
                (swComponentSuppressionState_e)comp.GetSuppression();
            if (compSuppression == swComponentSuppressionState_e.swComponentLightweight 
                || compSuppression == swComponentSuppressionState_e.swComponentFullyLightweight)
            {
                count++;
            }
            var childComps = (object[])comp.GetChildren();
            if (childComps != null)
            {
                foreach (Component2 child in childComps)
                {
                    count += CountLightWeight(child);
                }
            }
            return count;
        }

        /// <summary>
        /// Rebuilds selectedObjects from the current selection, storing the select-ID string of
        /// each selected component.
        /// </summary>
        private void makeSelectionSet(ModelDoc2 doc)
        {
            this.selectedObjects.Clear();
            SelectionMgr selectionMgr = doc.SelectionManager;
            int count = selectionMgr.GetSelectedObjectCount2(-1);
            // Selection indices are 1-based, so the loop runs from 1 through count.
            for (int i=1;i<=count;i++)
            {
                swSelectType_e selectType = (swSelectType_e)selectionMgr.GetSelectedObjectType3(i, -1);
                // For a selected face, edge or similar entity, its owning component is recorded; a
                // component selected directly is read through GetSelectedObject6.
                Component2 swComp = selectionMgr.GetSelectedObjectsComponent4(i, -1);
                if (swComp != null)
                {
                    string compId = swComp.GetSelectByIDString();
                    this.selectedObjects.Add(compId);
                }
                else if (selectType == swSelectType_e.swSelCOMPONENTS)
                {
                    swComp = selectionMgr.GetSelectedObject6(i, -1);
                    if (swComp != null)
                    {
                        string compId = swComp.GetSelectByIDString();
                        this.selectedObjects.Add(compId);
                    }
                }
            }
        }

        /// <summary>
        /// Runs one full export or live send of the active document, returning early on a missing
        /// document, a cancelled prompt, a failed connection or a drawing. Caches are reset only
        /// when the send completes.
        /// </summary>
        public void outputDoc()
        {
            if (this.iSwApp.ActiveDoc == null)
            {
                return;
            }

            ModelDoc2 doc = (ModelDoc2)this.iSwApp.ActiveDoc;
            if (doc == null)
            {
                return;
            }

            makeSelectionSet(doc);
            // Only assemblies can contain lightweight components, so parts skip this check.
            if (doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                AssemblyDoc assmDoc = (AssemblyDoc)doc;
                var components = (object[])assmDoc.GetComponents(true);
                int lightWeights = 0;
                foreach (Component2 comp in components)
                {
                    lightWeights += CountLightWeight(comp);
                }
                // Lightweight components are resolved automatically when the setting is on;
                // otherwise the user chooses Yes (resolve and remember), No (send as is) or
                // Cancel.
                if (lightWeights > 0)
                {
                    if (ResolveLightWeights)
                    {
                        assmDoc.ResolveAllLightWeightComponents(false);
                    }
                    else
                    {
                        DialogResult answer = MessageBox.Show("Lightweight Components detected. For best results, all components should be fully resolved. "
                            + "Automatic resolving can be enabled in the KeyShot plugin settings.\n\n"
                            + "Export with fully resolved components?", "KeyShot Add-in",
                            MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                        if (answer == DialogResult.Yes)
                        {
                            this.ResolveLightWeights = true;
                            assmDoc.ResolveAllLightWeightComponents(false);
                        }
                        if (answer == DialogResult.Cancel)
                        {
                            return;
                        }
                    }
                }
            }
            // Per-run state is reset before any output, including the progress counter and the
            // scale given to the animation collector.
            this.AnimationCollector.reset();
            this.totalProgress = 0.0f;
            this.meterScale = this.GetMeterScale(doc);
            this.AnimationCollector.setMeterScale(this.meterScale);

            // connected stays false through setup and is set true only after the root group opens.
            SceneApiWrapper.connected = false;
            StringBuilder buffer = new StringBuilder(200);

            string docpath = doc.GetPathName();
            string docName = docpath;

            if (string.IsNullOrEmpty(docName))
            {
                docName = "SOLIDWORKS document";
            }
            else
            {
                // Base name of the document path, for example "C:\d\gear.SLDPRT" becomes "gear".
                int fpos = docName.LastIndexOf('\\') + 1;
                int len = docName.LastIndexOf('.') - fpos;
                docName = docName.Substring(fpos, len);
            }
            // hadModel starts false so that a probe that does not set it forces full output.
            this.hadModel = false;
            if (this.Update)
            {
            	SceneApiWrapper.probeKeyShot(docName, this.Update, ref this.hadModel);
            }
            else
            {
            	SceneApiWrapper.probeKeyShot("", this.Update, ref this.hadModel);
            }
            
            // A false result from the animation prompt ends the run before any file or connection
            // is opened.
            if (!this.AnimationCollector.promptForAnimations(doc))
            {
                return;
            }

			string fpath = "";
			// Camera detection switches the active view through each camera, so the active camera
			// name is read only after that.
			var cameraDict = this.detectCameras(doc);

			string cameraName = GetActiveCameraName(doc);
			int cameraType = 0x62831853;

            // Export opens a .bip file from a save dialog; cancelling or leaving the name empty
            // ends the run.
            if (this.Export)
            {
                SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                saveFileDialog1.InitialDirectory = "%USERPROFILE%/Documents";
                saveFileDialog1.Filter = "KeyShot scenes (*.bip)|*.bip";
                saveFileDialog1.FilterIndex = 1;
                saveFileDialog1.RestoreDirectory = true;
                saveFileDialog1.AddExtension = true;
                saveFileDialog1.CheckFileExists = false;
                saveFileDialog1.DefaultExt = ".bip";

                if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    if (!string.IsNullOrEmpty(saveFileDialog1.FileName))
                    {
                        fpath = saveFileDialog1.FileName;
                        SceneApiWrapper.openFile(fpath, docName, this.Upaxis, this.meterScale, 
                            cameraName, cameraType);
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            else
            {

                string fblds = "";
                string fbcurrblds = "";
                iSwApp.GetBuildNumbers(out fblds, out fbcurrblds);
                // Four characters starting at index 2 of the build string are passed as the
                // version.
                string versionStr = fblds.Substring(2, 4);

                int result = -1;
				if (this.Update)
				{
					result = SceneApiWrapper.connect(docName, buffer, buffer.Capacity, this.Upaxis, 
					                                 this.meterScale, this.Update, cameraName, cameraType, versionStr);
				}
				else
				{
					result = SceneApiWrapper.connect("", buffer, buffer.Capacity, this.Upaxis, 
					                                 this.meterScale, this.Update, cameraName, cameraType, versionStr);
				}
                // A nonzero result means failure; the message text is read from the buffer that
                // connect filled.
                if (result != 0)
                {
                    MessageBox.Show("An error occured during connection to KeyShot: \n" + buffer.ToString(), "KeyShot Add-in");
                    return;
                }
            }

            // Everything is nested under one root group named after the document.
            SceneApiWrapper.beginGroup(docName);
            SceneApiWrapper.setFlags((int)luxFlags.luxGROUP_NO_COLLAPSE);
            SceneApiWrapper.connected = true;

            bool compRelatedSelection = false;
            int docType = doc.GetType();
            // Drawings produce only the empty root group, and the file or connection is closed at
            // once.
            if (docType == (int)swDocumentTypes_e.swDocDRAWING)
            {
                SceneApiWrapper.endGroup();
                if (this.Export) SceneApiWrapper.closeFile(); else SceneApiWrapper.disconnect();
                SceneApiWrapper.connected = false;
                return;
            }
            else if (docType == (int)swDocumentTypes_e.swDocPART)
            {
                // In a part document the root counts as selected, so the single part is always
                // output.
                compRelatedSelection = true;
            }

            this.AnimationCollector.collectAnimations(doc);
            // The root component of the active configuration is the entry point for both walks.
            Component2 rootComponent = doc.ConfigurationManager.ActiveConfiguration.GetRootComponent3(false);
            RenderMaterial modelDocMat = null;
            ModelDocExtension modelDocExt = doc.Extension;

			this.OutputCameras(doc, cameraDict);
			
			// Document-level materials go into the maps before the walks; for an assembly the
			// document's own material becomes the inherited material for every component.
			if (modelDocExt != null)
            {
                var renderMats = (object[])modelDocExt.GetRenderMaterials2(1, null);
                this.SetRenderMatMaps(renderMats);
                if (docType == (int)swDocumentTypes_e.swDocASSEMBLY)
                {
                    modelDocMats.TryGetValue(docpath, out modelDocMat);
                }
            }
            
            // The definition pass must run first, because the instance pass reads the ids it
            // records in instanceMap; the progress budgets 0.8 and 0.2 add up to 1.
            outputDefinitions = true;
            OutputComponent(rootComponent, modelDocMat, 0.8f,
                selectedObjects.Contains("") || compRelatedSelection);

            // The second pass builds the visible hierarchy and places instances of the
            // definitions.
            outputDefinitions = false;
            OutputComponent(rootComponent, modelDocMat, 0.2f,          
                selectedObjects.Contains("") || compRelatedSelection);

            SceneApiWrapper.endGroup();
            if (this.Export)
            {
                SceneApiWrapper.closeFile();
                MessageBox.Show("Successfully exported to \"" + fpath + "\"", "KeyShot Add-in");
            }
            else
            {
                SceneApiWrapper.disconnect();
            }
            SceneApiWrapper.connected = false;
            this.AnimationCollector.reset();
            // UpdateData.Clear turns this run's snapshots into the baseline for the next run's
            // change checks.
            UpdateData.Clear();
            this.instanceMap.Clear();
            this.asmCompMats.Clear();
            this.modelDocMats.Clear();
        }

        /// <summary>
        /// Change detection between runs, keyed by component name and stored in static fields, so
        /// it is shared by all ModelOutputter instances.
        /// </summary>
        static class UpdateData
        {
            /// <summary>
            /// A snapshot of everything that affects a component's output: the NURBS setting,
            /// inherited materials, per-entity material names, body update stamps and child
            /// suppression states.
            /// </summary>
            class UpdateValue
            {
                public bool IncludeNurbs { get; private set; }
                public RenderMaterial AsmMat { get; private set; }
                public RenderMaterial ModelDocMat { get; private set; }
                /// <summary>
                /// Materials are stored by resolved name rather than by object, so two runs compare
                /// names.
                /// </summary>
                public Dictionary<Face2, String> FaceMats { get; private set; }
                public Dictionary<int, String> FeatMats { get; private set; }
                public Dictionary<String, String> BodyMats { get; private set; }
                /// <summary>
                /// Body selection ID to update stamp; a higher stamp in the new snapshot marks the
                /// body as changed.
                /// </summary>
                public Dictionary<String, int> BodyUpdateStampMap { get; private set; }
                public Dictionary<String, bool> CompChildrenSuppressMap { get; private set; }
                public UpdateValue(bool includeNurbs, RenderMaterial asmMat, RenderMaterial modelDocMat, 
                    Dictionary<Face2, RenderMaterial> faceMats, 
                    Dictionary<int, RenderMaterial> featMats, Dictionary<String, RenderMaterial> bodyMats,
                    Component2 comp, ModelOutputter modelOutputter)
                {
                    this.IncludeNurbs = includeNurbs;
                    this.AsmMat = asmMat;
                    this.ModelDocMat = modelDocMat;
                    // The maps passed in are the per-component maps at the time of the first
                    // IsUpdated call for this name, which is the definition pass.
                    this.FaceMats = GetMaterialMap(faceMats, comp, modelOutputter);
                    this.FeatMats = GetMaterialMap(featMats, comp, modelOutputter);
                    this.BodyMats = GetMaterialMap(bodyMats, comp, modelOutputter);
                    this.SetBodyUpdateStampData(comp);
                    this.SetComponentChildrenSuppressData(comp);
                }
                /// <summary>
                /// Maps each key to the name GetMaterialInfo would give it, using the current
                /// SeparateMaterials setting and the component name.
                /// </summary>
                private Dictionary<T, String> GetMaterialMap<T>(
                    Dictionary<T, RenderMaterial> dic, Component2 comp, ModelOutputter modelOutputter)
                {
                    return dic.ToDictionary(
                        x => x.Key, x => modelOutputter.GetMaterialInfo(x.Value, comp.Name2, modelOutputter.SeparateMaterials).Name);
                }
                private void SetBodyUpdateStampData(Component2 comp)
                {
                    this.BodyUpdateStampMap = new Dictionary<string, int>();
                    object info = null;
                    var bodies = (object[])comp.GetBodies3((int)swBodyType_e.swAllBodies, out info);
                    if (bodies != null)
                    {
                        foreach (Body2 body in bodies)
                        {
                            this.BodyUpdateStampMap[body.GetSelectionId()] = body.GetUpdateStamp();
                        }
                    }
                }
                private void SetComponentChildrenSuppressData(Component2 comp)
                {
                    this.CompChildrenSuppressMap = new Dictionary<string, bool>();
                    var childComps = (object[])comp.GetChildren();
                    if (childComps != null)
                    {
                        foreach (Component2 child in childComps)
                        {
                            this.CompChildrenSuppressMap[child.Name2] =
                                child.GetSuppression() == (int)swComponentSuppressionState_e.swComponentSuppressed;
                        }
                    }
                }
                /// <summary>
                /// Any change in the setting, the material references, the material-name maps, a
                /// body stamp or the child suppression states counts as an update.
                /// </summary>
                public bool IsUpdated(UpdateValue uv)
                {
                    return (
                        this.IncludeNurbs != uv.IncludeNurbs || this.AsmMat != uv.AsmMat || this.ModelDocMat != uv.ModelDocMat ||
                        !this.DictionaryEquals(this.FaceMats, uv.FaceMats) ||
                        !this.DictionaryEquals(this.FeatMats, uv.FeatMats) ||
                        !this.DictionaryEquals(this.BodyMats, uv.BodyMats) ||
                        this.IsBodyUpdateStampUpdated(uv.BodyUpdateStampMap) ||
                        !this.DictionaryEquals(this.CompChildrenSuppressMap, uv.CompChildrenSuppressMap));
                }
                /// <summary>
                /// Reports true for a body that is new in uv or whose stamp went up.
                /// </summary>
                private bool IsBodyUpdateStampUpdated(Dictionary<String, int> newBodyUpdateStampMap)
                {
                    foreach (var key in newBodyUpdateStampMap.Keys)
                    {
                        if (!this.BodyUpdateStampMap.ContainsKey(key) ||
                            this.BodyUpdateStampMap[key] < newBodyUpdateStampMap[key])
                        {
                            return true; 
                        }
                    }
                    return false;
                }
                /// <summary>
                /// Same count, and no pair on either side missing from the other, compared with the
                /// default equality of key and value.
                /// </summary>
                private bool DictionaryEquals<TKey, TValue>(Dictionary<TKey, TValue> left, Dictionary<TKey, TValue> right)
                {
                    return left.Count == right.Count
                        && !(left.Except(right).Any()) && !(right.Except(left).Any());
                }
            }
            /// <summary>
            /// Per-run cache of each component's answer, so both passes get the same result.
            /// </summary>
            private static Dictionary<String, bool> updateMap = new Dictionary<String, bool>();
            /// <summary>
            /// The previous run's snapshots form the baseline; the current run's snapshots become
            /// that baseline when Clear runs.
            /// </summary>
            private static Dictionary<String, UpdateValue> prevUpdateValues = new Dictionary<String, UpdateValue>();
            private static Dictionary<String, UpdateValue> newUpdateValues = new Dictionary<String, UpdateValue>();
            /// <summary>
            /// Returns whether the named component differs from the last completed run; a name with
            /// no earlier snapshot always counts as updated.
            /// </summary>
            public static bool IsUpdated(
                bool includeNurbs, RenderMaterial asmMat, RenderMaterial modelDocMat, 
                Dictionary<Face2, RenderMaterial> faceMats, 
                Dictionary<int, RenderMaterial> featMats, Dictionary<String, RenderMaterial> bodyMats, 
                Component2 comp, ModelOutputter modelOutputter)
            {
                // Only the first call for a name in a run takes a snapshot; later calls return the
                // cached result.
                if (!updateMap.ContainsKey(comp.Name2))
                {
                    newUpdateValues[comp.Name2] = new UpdateValue(includeNurbs,
                        asmMat, modelDocMat, faceMats, featMats, bodyMats, comp, modelOutputter);
                    updateMap[comp.Name2] = 
                        !prevUpdateValues.ContainsKey(comp.Name2) ||
                        prevUpdateValues[comp.Name2].IsUpdated(
                            newUpdateValues[comp.Name2]);
                }
                return updateMap[comp.Name2];
            }
            /// <summary>
            /// Ends a run: drops the cached answers, replaces the baseline with this run's
            /// snapshots and empties the new set.
            /// </summary>
            public static void Clear()
            {
                updateMap.Clear();
                prevUpdateValues.Clear();
                // prevUpdateValues was cleared just before, so Add cannot hit a duplicate key
                // here.
                foreach (var pair in newUpdateValues)
                {
                    prevUpdateValues.Add(pair.Key, pair.Value);
                }
                newUpdateValues.Clear();
            }
        }
    }
}
