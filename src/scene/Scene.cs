/*
 * Loads a native wrapper DLL that sits beside the add-in assembly and exposes its exported C
 * functions to managed code as delegates. setup loads the library from the folder that
 * getCurrentDirectory derives from the assembly's location. resolveFunctionPointer then looks up
 * each export by name and stores a Cdecl delegate in the matching public static field. Callers
 * must run setup and check its result before invoking any of these fields, since each stays null
 * until its export is resolved. The delegate types fix how arguments cross into native code:
 * strings, arrays and buffers go as pointers, and ref parameters let the native side write values
 * back.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace KeyShotSwAddIn {
    /// <summary>
    /// Holds only static state: one library handle and one delegate per export, shared by every
    /// caller in the process.
    /// </summary>
    internal static class SceneApiWrapper {
        /// <summary>
        /// Failure codes, all negative, named for four ways a connection can fail: unknown, no live
        /// linking, executable not found, and could not start.
        /// </summary>
        public enum ConnectErrors {
            luxERROR_UNKNOWN = -1,
            luxERROR_NO_LIVE_LINKING_AVAILABLE = -2,
            luxERROR_KEYSHOT_EXECUTABLE_NOT_FOUND = -3,
            luxERROR_COULD_NOT_START_KEYSHOT = -4
        };

        // Pointer to the SceneApi wrapper library
        private static IntPtr pDll = IntPtr.Zero;

        // The delegate that represents the signature of the DLL function.
        // This is actually a Pointer to a Function Pointer
        public static connectFunction connect;
        /// <summary>
        /// Every delegate field below starts null and is assigned only by a successful lookup in
        /// setup, so invoking one before setup, or after a failed setup, throws a
        /// NullReferenceException.
        /// </summary>
        public static disconnectFunction disconnect;
        public static openFileFunction openFile;
        public static closeFileFunction closeFile;
        public static probeKeyShotFunction probeKeyShot;
        /// <summary>
        /// The begin and end pairs from here down mirror paired native exports; the wrapper itself
        /// keeps no record of which begin is open, so matching each begin with its end is the
        /// caller's job.
        /// </summary>
        public static beginTriangleObjectFunction beginTriangleObject;
        public static endTriangleObjectFunction endTriangleObject;
        public static addTriangleFunction addTriangle;
        public static addVertexFunction addVertex;
        public static addNormalFunction addNormal;
        public static addUVFunction addUV;
        public static beginNURBSObjectFunction beginNURBSObject;
        public static endNURBSObjectFunction endNURBSObject;
        public static setKnotDomainFunction setKnotDomain;
        public static setOrderUVFunction setOrderUV;
        public static addUKnotFunction addUKnot;
        public static addVKnotFunction addVKnot;
        public static addControlPointFunction addControlPoint;
        public static beginTrimFunction beginTrim;
        public static endTrimFunction endTrim;
        public static addTrimCurveFunction addTrimCurve;
        public static setTrimDomainFunction setTrimDomain;
        public static setTrimOrderFunction setTrimOrder;
        public static addTrimNumKnotsFunction addTrimNumKnots;
        public static addTrimKnotFunction addTrimKnot;
        public static addTrimControlPointFunction addTrimControlPoint;
        public static beginInstanceObjectFunction beginInstanceObject;
        public static endInstanceObjectFunction endInstanceObject;
        public static setInstanceIdFunction setInstanceId;
        public static beginGroupFunction beginGroup;
        public static endGroupFunction endGroup;
        public static setFlagsFunction setFlags;
        public static setFolderFunction setFolder;
        public static beginAnimationFunction beginAnimation;
        public static endAnimationFunction endAnimation;
        public static addFrameFunction addFrame;
        public static transformFunction transform;
        public static setEmissiveFunction setEmissive;
        public static setMetalFunction setMetal;
        public static setPlasticFunction setPlastic;
        public static setGlassFunction setGlass;
        public static setDiffuseFunction setDiffuse;
        public static setGenericFunction setGeneric;
        public static setMaterialFunction setMaterial;
        public static beginCameraFunction beginCamera;
        public static endCameraFunction endCamera;
        public static setCameraFunction setCamera;
        public static addPointLightFunction addPointLight;
        public static addIesLightFunction addIesLight;
        public static addLineLightFunction addLineLight;
        public static setProgressFunction setProgress;
        public static getVersionFunction getVersion;

        /// <summary>
        /// Starts false and is never changed by this class; it is public so other code can record
        /// connection state here.
        /// </summary>
        public static bool connected = false;

        public static string getCurrentDirectory() {
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }
        /// <summary>
        /// Looks up one export by name in the already loaded library. GetProcAddress gives a zero
        /// pointer when the name is not exported, and then func is left untouched and false is
        /// returned. The double cast through object is needed because T has no delegate constraint,
        /// so the compiler will not convert the Delegate result to T directly. T must be a
        /// non-generic delegate type, or GetDelegateForFunctionPointer throws.
        /// </summary>
        private static Boolean resolveFunctionPointer<T>(string name, ref T func) {
            var fp = NativeMethods.GetProcAddress(pDll, name);
            if (fp == IntPtr.Zero) return false;
            func = (T)(object)Marshal.GetDelegateForFunctionPointer(fp, typeof(T));
            return true;
        }

        /// <summary>
        /// Must run, and return true, before any delegate field is used. It builds the full path
        /// from the assembly folder so the DLL is found next to the add-in rather than through the
        /// normal search path, and Windows accepts the forward slash as a separator. LoadLibrary
        /// returns a zero handle on failure, so false is returned before any lookup. The &amp;&amp;
        /// chain short-circuits: the first missing export stops resolution and setup returns false,
        /// while every field resolved before it keeps its delegate and every field after it stays
        /// null.
        /// </summary>
        public static bool setup() {
            pDll = NativeMethods.LoadLibrary(getCurrentDirectory() + "/" + "solidworks_sceneapi_wrapper.dll");
            if(pDll == IntPtr.Zero) return false;

            // yeah this is a hack... but it works!
            return true && resolveFunctionPointer("connectToKeyshot", ref connect) && resolveFunctionPointer("disconnect", ref disconnect)
                && resolveFunctionPointer("openFile", ref openFile) && resolveFunctionPointer("closeFile", ref closeFile)
                && resolveFunctionPointer("probeKeyShot", ref probeKeyShot) && resolveFunctionPointer("beginTriangleObject", ref beginTriangleObject)
                && resolveFunctionPointer("endTriangleObject", ref endTriangleObject) && resolveFunctionPointer("addTriangle", ref addTriangle)
                && resolveFunctionPointer("addVertex", ref addVertex) && resolveFunctionPointer("addNormal", ref addNormal)
                && resolveFunctionPointer("addUV", ref addUV) && resolveFunctionPointer("beginNURBSObject", ref beginNURBSObject)
                && resolveFunctionPointer("endNURBSObject", ref endNURBSObject) && resolveFunctionPointer("setKnotDomain", ref setKnotDomain)
                && resolveFunctionPointer("setOrderUV", ref setOrderUV) && resolveFunctionPointer("addUKnot", ref addUKnot)
                && resolveFunctionPointer("addVKnot", ref addVKnot) && resolveFunctionPointer("addControlPoint", ref addControlPoint)
                && resolveFunctionPointer("beginTrim", ref beginTrim) && resolveFunctionPointer("endTrim", ref endTrim)
                && resolveFunctionPointer("addTrimCurve", ref addTrimCurve) && resolveFunctionPointer("setTrimDomain", ref setTrimDomain)
                && resolveFunctionPointer("setTrimOrder", ref setTrimOrder) && resolveFunctionPointer("addTrimNumKnots", ref addTrimNumKnots)
                && resolveFunctionPointer("addTrimKnot", ref addTrimKnot) && resolveFunctionPointer("addTrimControlPoint", ref addTrimControlPoint)
                && resolveFunctionPointer("beginInstanceObject", ref beginInstanceObject) && resolveFunctionPointer("endInstanceObject", ref endInstanceObject)
                && resolveFunctionPointer("setInstanceId", ref setInstanceId) && resolveFunctionPointer("beginGroup", ref beginGroup)
                && resolveFunctionPointer("endGroup", ref endGroup) && resolveFunctionPointer("setFlags", ref setFlags)
                && resolveFunctionPointer("setFolder", ref setFolder) && resolveFunctionPointer("beginAnimation", ref beginAnimation)
                && resolveFunctionPointer("endAnimation", ref endAnimation) && resolveFunctionPointer("addFrame", ref addFrame)
                && resolveFunctionPointer("transform", ref transform) && resolveFunctionPointer("setEmissive", ref setEmissive)
                && resolveFunctionPointer("setMetal", ref setMetal) && resolveFunctionPointer("setPlastic", ref setPlastic)
                && resolveFunctionPointer("setGlass", ref setGlass) && resolveFunctionPointer("setDiffuse", ref setDiffuse)
                && resolveFunctionPointer("setGeneric", ref setGeneric) && resolveFunctionPointer("setMaterial", ref setMaterial)
                && resolveFunctionPointer("beginCamera", ref beginCamera) && resolveFunctionPointer("endCamera", ref endCamera)
                && resolveFunctionPointer("setCamera", ref setCamera) && resolveFunctionPointer("addPointLight", ref addPointLight)
                && resolveFunctionPointer("addLineLight", ref addLineLight)
                && resolveFunctionPointer("addIesLight", ref addIesLight) && resolveFunctionPointer("setProgress", ref setProgress)
                && resolveFunctionPointer("getVersion", ref getVersion);
        }

        /// <summary>
        /// Every delegate type here is marked Cdecl to match the native exports. A mismatched
        /// convention would unbalance the stack on each call. For connect, str and len form an
        /// output buffer: the native side writes into the StringBuilder, so len should not exceed
        /// its capacity. currentVersion and str carry no MarshalAs, so they use the delegate's
        /// default ANSI marshalling. The other strings go as UTF-16, and the bool goes as a 4-byte
        /// Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int connectFunction([MarshalAs(UnmanagedType.LPWStr)] string name,
                                            StringBuilder str, int len, int upVector, float meterScale, bool update, 
                                            [MarshalAs(UnmanagedType.LPWStr)] string activeCameraName, int id, string currentVersion);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void disconnectFunction();

        /// <summary>
        /// Takes the same up-vector, meter scale, active camera name and id values as connect,
        /// together with a file path.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int openFileFunction([MarshalAs(UnmanagedType.LPWStr)] string file, [MarshalAs(UnmanagedType.LPWStr)] string name,
                                             int upVector, float meterScale, [MarshalAs(UnmanagedType.LPWStr)] string activeCamName, int id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void closeFileFunction();

        /// <summary>
        /// hadModel is passed by reference, so the native call can write a value back into the
        /// caller's variable.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int probeKeyShotFunction([MarshalAs(UnmanagedType.LPWStr)] string name, bool update, ref bool hadModel);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginTriangleObjectFunction([MarshalAs(UnmanagedType.LPWStr)] string name);

        /// <summary>
        /// instanceId is passed by reference, so the native side can read the caller's value and
        /// also overwrite it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endTriangleObjectFunction(ref int instanceId, bool define);

        /// <summary>
        /// Takes three int indices per triangle, next to the separate per-vertex calls for
        /// positions, normals and UVs.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addTriangleFunction(int i0, int i1, int i2);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addVertexFunction(float v0, float v1, float v2);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addNormalFunction(float n0, float n1, float n2);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addUVFunction(float uv0, float uv1);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginNURBSObjectFunction([MarshalAs(UnmanagedType.LPWStr)] string name);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endNURBSObjectFunction(ref int instanceId, bool define);

        /// <summary>
        /// The NURBS surface exports take their knot and control point values as doubles, while the
        /// triangle exports use floats.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setKnotDomainFunction(double umin, double umax, double vmin, double vmax);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setOrderUVFunction(int uOrder, int vOrder);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addUKnotFunction(double uKnot);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addVKnotFunction(double vKnot);

        /// <summary>
        /// Takes one control point as x, y, z and a fourth w component, all doubles.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addControlPointFunction(double x, double y, double z, double w);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginTrimFunction();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endTrimFunction();

        /// <summary>
        /// nedges is an int count, and isInside is passed as an int, not a bool, so it crosses as a
        /// plain 32-bit value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addTrimCurveFunction(int nedges, int isInside);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setTrimDomainFunction(double min, double max);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setTrimOrderFunction(int n);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addTrimNumKnotsFunction(int numKnots);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addTrimKnotFunction(double knot);

        /// <summary>
        /// A trim control point has u, v and w, one fewer component than a surface control point.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addTrimControlPointFunction(double u, double v, double w);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginInstanceObjectFunction([MarshalAs(UnmanagedType.LPWStr)] string name);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endInstanceObjectFunction();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setInstanceIdFunction(int instanceId);

        /// <summary>
        /// Takes a group name; endGroup takes no arguments, so nothing ties an end call to the name
        /// its begin was given.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginGroupFunction([MarshalAs(UnmanagedType.LPWStr)] string name);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endGroupFunction();

        /// <summary>
        /// flags travels as a raw int, and the wrapper neither checks nor interprets the bits.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setFlagsFunction(int flags);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setFolderFunction([MarshalAs(UnmanagedType.LPWStr)] string folder);

        /// <summary>
        /// The bool interpolate is marshalled as a 4-byte Win32 BOOL, like every other bool
        /// parameter here.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginAnimationFunction([MarshalAs(UnmanagedType.LPWStr)] string name, float startTime, float duration, bool interpolate);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endAnimationFunction();

        /// <summary>
        /// The double array crosses as a pointer to its first element and no length is passed. The
        /// array must therefore hold at least as many elements as the native side reads. transform
        /// below follows the same rule.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addFrameFunction(int ms, double[] transform);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void transformFunction(double[] transform);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setEmissiveFunction(int id, [MarshalAs(UnmanagedType.LPWStr)] string name);

        /// <summary>
        /// setMetal, setPlastic, setGlass and setDiffuse share one shape: an int id, a UTF-16 name
        /// and three float colour channels.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setMetalFunction(int id, [MarshalAs(UnmanagedType.LPWStr)] string name, float r, float g, float b);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setPlasticFunction(int id, [MarshalAs(UnmanagedType.LPWStr)] string name, float r, float g, float b);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setGlassFunction(int id, [MarshalAs(UnmanagedType.LPWStr)] string name, float r, float g, float b);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setDiffuseFunction(int id, [MarshalAs(UnmanagedType.LPWStr)] string name, float r, float g, float b);

        /// <summary>
        /// Takes two UTF-16 paths, one for a texture and one for bump, on top of the id, name and
        /// colour the simpler material calls take.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setGenericFunction(int id, [MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.LPWStr)] string texturePath,
                                                bool blend, [MarshalAs(UnmanagedType.LPWStr)] string bumpPath, float r, float g, float b);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setMaterialFunction(int id);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void beginCameraFunction([MarshalAs(UnmanagedType.LPWStr)] string name);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void endCameraFunction();

        /// <summary>
        /// Takes the eye position, view direction and up vector as nine separate floats, then the
        /// ortho flag and the fov value.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setCameraFunction(float eyeX, float eyeY, float eyeZ, float dirX, float dirY, float dirZ,
                                               float upX, float upY, float upZ, bool ortho, float fov);

        /// <summary>
        /// rgb crosses as a pointer with no length, so the array must hold every element the native
        /// side reads.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addPointLightFunction([MarshalAs(UnmanagedType.LPWStr)] string name, float intensity, float[] rgb);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addIesLightFunction([MarshalAs(UnmanagedType.LPWStr)] string name,
            [MarshalAs(UnmanagedType.LPWStr)] string ies);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void addLineLightFunction([MarshalAs(UnmanagedType.LPWStr)] string name, float intensity, float length, float width);

        /// <summary>
        /// message goes as UTF-16, with progress as a float.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void setProgressFunction([MarshalAs(UnmanagedType.LPWStr)] string message, float progress);

        /// <summary>
        /// Fills the caller's StringBuilder through default ANSI marshalling. len should not exceed
        /// the builder's capacity, or the native side could write past the buffer.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void getVersionFunction(StringBuilder str, int len);
    }
}
