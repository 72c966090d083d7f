/*
 * Samples SolidWorks motion studies frame by frame and turns component and camera poses into
 * KeyShotAnimation keyframes. promptForAnimations asks the user about each active study and sets
 * the flag that collectAnimations checks. collectAnimations then steps every active study at its
 * frame rate and records a relative transform for each assembly component (recursing into
 * children) and for each camera in the camera dictionary. Keyframes are grouped by component
 * select-ID or camera ID, then by study name. outputAnimationsForComp and
 * outputAnimationsForCamera write them out later, and reset clears the state between runs; setApp
 * must come before collection because camera matrices are built through the application's
 * MathUtility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System.Windows.Forms;
using SolidWorks.Interop.swmotionstudy;
using System.Runtime.InteropServices;

namespace KeyShotSwAddIn
{
    [ComVisible(false)]
    public class AnimationCollector
    {
        /// <summary>
        /// Outer key is the component's select-by-ID string and inner key is the study name, so one
        /// component can hold one animation per study.
        /// </summary>
        private Dictionary<string, Dictionary<string, KeyShotAnimation>> animationDict;
        /// <summary>
        /// Outer key is the camera ID and inner key is the study name, the same layout as the
        /// component dictionary.
        /// </summary>
        private Dictionary<int, Dictionary<string, KeyShotAnimation>> cameraAnimationDict;
        /// <summary>
        /// Holds the inverse of each component's first sampled parent-relative transform, so later
        /// frames are expressed relative to that first pose; only reset empties it.
        /// </summary>
        private Dictionary<string, MathTransform> inverseStaticTransforms;
        /// <summary>
        /// Maps a camera ID to the camera and the view name passed to SetCameraByName;
        /// setCameraDictionary stores the caller's own dictionary, so reset's Clear empties that
        /// same instance.
        /// </summary>
        private Dictionary<int, Tuple<Camera, string>> cameraDictionary;
        /// <summary>
        /// Holds the inverse of each camera's matrix at time zero of the active study, filled in
        /// collectAnimations before sampling starts.
        /// </summary>
        private Dictionary<Camera, MathTransform> camAndInverseDict;
        /// <summary>
        /// Scales only the translation part in rearrangeMatrix; rotation and scale entries are
        /// copied unchanged.
        /// </summary>
        private float meterScale;
        private MotionStudy currentStudy;
        /// <summary>
        /// Replaced by the study's frame rate in collectAnimations and used both as the sampling
        /// step and for each new KeyShotAnimation.
        /// </summary>
        private double fps;
        private bool iInterpolate;
        /// <summary>
        /// Passed to every KeyShotAnimation created afterwards; reset does not restore it.
        /// </summary>
        public bool interpolate
        {
            set { iInterpolate = value; }
            get { return iInterpolate; }
        }

        double prevTime;
        /// <summary>
        /// Set only by a Yes answer in promptForAnimations; collectAnimations does nothing while it
        /// is false.
        /// </summary>
        bool outputAnimations;
        ISldWorks swApp;



        public AnimationCollector()
        {
            animationDict = new Dictionary<string, Dictionary<string, KeyShotAnimation>>();
            cameraAnimationDict = new Dictionary<int, Dictionary<string, KeyShotAnimation>>();
            inverseStaticTransforms = new Dictionary<string, MathTransform>();
            cameraDictionary = new Dictionary<int, Tuple<Camera, string>>();
            camAndInverseDict = new Dictionary<Camera, MathTransform>();
            meterScale = 1.0f;
            currentStudy = null;
            fps = 30.0;
            interpolate = true;
            prevTime = 0.0;
            outputAnimations = false;
        }

        public void setMeterScale(float meterScale_)
        {
            meterScale = meterScale_;
        }

        public void setApp(ISldWorks app)
        {
            swApp = app;
        }

        public void setCameraDictionary(Dictionary<int, Tuple<Camera, string>> cd)
        {
            cameraDictionary = cd;
        }

        /// <summary>
        /// Gets the component's transform relative to its parent by multiplying by the inverse of
        /// the parent's total transform. The first call for a component caches the inverse of that
        /// result, so the first frame comes out as identity (X times X inverse) and later frames as
        /// motion relative to it.
        /// </summary>
        private double[] getTransform(Component2 comp)
        {
            MathTransform xform = comp.GetTotalTransform(true);
            Component2 parent = comp.GetParent();
            if (parent != null)
                xform = xform.Multiply(parent.GetTotalTransform(true).Inverse());
            string compName = comp.GetSelectByIDString();
            if (!inverseStaticTransforms.ContainsKey(compName))
            {
                inverseStaticTransforms[compName] = xform.Inverse();
            }
            xform = xform.Multiply(inverseStaticTransforms[compName]);
            return rearrangeMatrix(xform);
        }

        /// <summary>
        /// Reads the SolidWorks 16-value transform (9 rotation values, 3 translation, 1 scale, 3
        /// more) and lays it out as a 4x4 array with a stride of 4.
        /// </summary>
        private double[] rearrangeMatrix(MathTransform swMat)
        {
            double[] xformArr = swMat.ArrayData;
            double[] xformRearranged = new double[16];
            for (int c = 0; c < 3; c++)
            {
                for (int r = 0; r < 3; r++)
                {
                    // Rotation element c*3+r moves to c*4+r; for example c=1, r=2 takes index 5 to
                    // index 6, leaving slots 3, 7 and 11 for the values copied below.
                    int arrIdx = (c * 3) + r;
                    int rearrIdx = (c * 4) + r;

                    xformRearranged[rearrIdx] = xformArr[arrIdx];
                }
            }
            for (int t = 0; t < 3; t++)
            {
                int xformIdx = 9 + t;
                int rearrIdx = 12 + t;
                // Translation goes to indices 12 to 14 and is scaled; for example 2.0 with
                // meterScale 0.5 becomes 1.0.
                xformRearranged[rearrIdx] = xformArr[xformIdx] * meterScale;
            }
            for (int s = 0; s < 3; s++)
            {
                int xformIdx = 13 + s;
                int rearrIdx = (s * 4) + 3;
                xformRearranged[rearrIdx] = xformArr[xformIdx];
            }
            // The SolidWorks scale value ends up in the last cell of the 4x4 array.
            xformRearranged[15] = xformArr[12];
            return xformRearranged;
        }


        /// <summary>
        /// Records one keyframe for this component at the study's current time, creating its
        /// per-study animation on first sight, then recurses into the children so nested
        /// sub-assemblies are sampled too.
        /// </summary>
        private void collectComponentAnimations(Component2 comp)
        {
            string compName = comp.GetSelectByIDString();
            double[] xform = getTransform(comp);
            Dictionary<string, KeyShotAnimation> compDict = null;
            if (!animationDict.ContainsKey(compName))
            {
                animationDict[compName] = new Dictionary<string, KeyShotAnimation>();
            }
            compDict = animationDict[compName];
            if (!animationDict[compName].ContainsKey(currentStudy.Name))
            {
                compDict[currentStudy.Name] = new KeyShotAnimation(currentStudy, fps, interpolate);

            }
            KeyShotAnimation anim = compDict[currentStudy.Name];
            // Time is truncated to whole milliseconds; for example 0.0333 s becomes 33.
            int timeMs = (int)(currentStudy.GetTime() * 1000);
            anim.addFrame(timeMs, xform);
            object[] children = comp.GetChildren();

            if (children != null)
            {
                foreach (Component2 child in children)
                {
                    collectComponentAnimations(child);
                }
            }
        }

        /// <summary>
        /// Same keyframe recording as for components but keyed by camera ID and with no recursion;
        /// getCameraTransform requires the camera's time-zero inverse to be present already.
        /// </summary>
        private void collectCameraAnimations(Camera cam)
        {
            int camId = cam.ID;
            double[] xform = getCameraTransform(cam);
            Dictionary<string, KeyShotAnimation> camDict = null;
            if (!cameraAnimationDict.ContainsKey(camId))
            {
                cameraAnimationDict[camId] = new Dictionary<string, KeyShotAnimation>();
            }
            camDict = cameraAnimationDict[camId];
            if (!cameraAnimationDict[camId].ContainsKey(currentStudy.Name))
            {
                camDict[currentStudy.Name] = new KeyShotAnimation(currentStudy, fps, interpolate);

            }

            KeyShotAnimation anim = camDict[currentStudy.Name];
            int timeMs = (int)(currentStudy.GetTime() * 1000);
            anim.addFrame(timeMs, xform);
        }

        /// <summary>
        /// Packs the camera into the SolidWorks transform layout, with the rotation rows holding
        /// the view, up and side vectors and the translation holding the position.
        /// </summary>
        private MathTransform CameraPositionToMathTransform(Camera cam)
        {
            MathPoint swPos = (MathPoint) cam.GetPosition();
            MathVector swViewVec = (MathVector) cam.GetViewVector();
            MathVector swUpVec = (MathVector) cam.GetUpVector();
            dynamic pos = swPos.ArrayData;
            dynamic lookAtVec = swViewVec.ArrayData;
            dynamic upVec = swUpVec.ArrayData;

            // third axis is the cross product of the view and up vectors
            double[] sideVec = { 0, 0, 0 };
            sideVec[0] = (lookAtVec[1] * upVec[2]) - (lookAtVec[2] * upVec[1]);
            sideVec[1] = (lookAtVec[2] * upVec[0]) - (lookAtVec[0] * upVec[2]);
            sideVec[2] = (lookAtVec[0] * upVec[1]) - (lookAtVec[1] * upVec[0]);

            double[] matrix = new double[16];

            matrix[0] = lookAtVec[0];
            matrix[1] = lookAtVec[1];
            matrix[2] = lookAtVec[2];
            matrix[3] = upVec[0];
            matrix[4] = upVec[1];
            matrix[5] = upVec[2];
            matrix[6] = sideVec[0];
            matrix[7] = sideVec[1];
            matrix[8] = sideVec[2];
            matrix[9] = pos[0];
            matrix[10] = pos[1];
            matrix[11] = pos[2];
            // Element 12 is the SolidWorks scale factor, so 1 keeps the transform unscaled; the
            // last three values stay zero.
            matrix[12] = 1;
            matrix[13] = 0;
            matrix[14] = 0;
            matrix[15] = 0;

            MathUtility mathUtil = (MathUtility) swApp.GetMathUtility();
            MathTransform swMat = (MathTransform) mathUtil.CreateTransform(matrix);
            return swMat;
        }

        /// <summary>
        /// Left-multiplies by the inverse captured at time zero, so the result is relative to the
        /// starting pose; this is the reverse order from the component path. A camera with no
        /// captured inverse raises KeyNotFoundException.
        /// </summary>
        private double[] getCameraTransform(Camera cam)
        {
            MathTransform xform = CameraPositionToMathTransform(cam);
            xform = camAndInverseDict[cam].Multiply(xform);
            return rearrangeMatrix(xform);
        }

        /// <summary>
        /// These motion-study callbacks ignore their arguments and return constants; only the
        /// output time-step handler returns 1.
        /// </summary>
        public int ForceOutputTimeStepChangeNotifyEventHandler(double Time, object ForceNames, object Displacement, object Velocity, object Acceleration, object ForceOrTorque, ref object ForceTorqueValue)
        {
            return 0;
        }

        public int ForceTimeStepChangeNotifyEventHandler(string Force, double Time, ref double ForceMagnitude)
        {
            return 0;
        }

        public int MotorOutputTimeStepChangeNotifyEventHandler(double Time, object MotorNames, object Position, object Velocity, object Acceleration, object ForceOrTorque, ref object MotorValue)
        {
            return 0;
        }

        public int MotorTimeStepChangeNotifyEventHandler(string Motor, double Time, ref double MotorSpeed)
        {
            return 0;
        }

        public int OutputTimeStepChangeNotifyEventHandler(double Time)
        {
            return 1;
        }

        public int PartCollideNotifyEventHandler(double Time, object Component1, object Component2, object Vector1, object Vector2, object SurfaceNormal1, object SurfaceNormal2)
        {
            return 0;
        }

        public int SpecialMotionEventNotifyEventHandler(double Time, int EventType)
        {
            return 0;
        }

        public int StartCalculateNotifyEventHandler(double Time)
        {
            return 0;
        }

        public int StopCalculateNotifyEventHandler(double Time)
        {
            return 0;
        }

        /// <summary>
        /// Restores the constructor defaults except interpolate and the stored application.
        /// </summary>
        public void reset()
        {
            animationDict.Clear();
            cameraAnimationDict.Clear();
            inverseStaticTransforms.Clear();
            camAndInverseDict.Clear();
            cameraDictionary.Clear();
            meterScale = 1.0f;
            currentStudy = null;
            fps = 30.0;
            prevTime = 0.0;
            outputAnimations = false;
        }

        /// <summary>
        /// Returns false only when the user picks Cancel. It returns true when the document has no
        /// motion study manager, and also after Yes or No. Any Yes enables output, and no later
        /// answer turns it off again; currentStudy is left at the last study that was found.
        /// </summary>
        public bool promptForAnimations(ModelDoc2 doc)
        {
            ModelDocExtension docExt = doc.Extension;
            MotionStudyManager motionMgr = docExt.GetMotionStudyManager();
            if (motionMgr == null)
            {
                return true;
            }
            int studyCnt = motionMgr.GetMotionStudyCount();
            string[] studyNames = motionMgr.GetMotionStudyNames();
            if (studyCnt > 0 && studyNames != null)
            {
                for (int s = 0; s < studyCnt; s++)
                {
                    MotionStudy study = motionMgr.GetMotionStudy(studyNames[s]);
                    if (study == null)
                        continue;
                    currentStudy = study;
                    if (study.IsActive)
                    {
                        DialogResult result = MessageBox.Show(
                            "Output animations from Motion Study \"" + studyNames[s] + "\"?" +
                                "\n\nOld Motion Study animations will remain in the scene. " +
                                "For best result when updating animations, delete the " +
                                "Motion Study animation folder in the scene prior to " +
                                "sending to KeyShot.",
                            "KeyShot Add-in",
                            MessageBoxButtons.YesNoCancel,
                            MessageBoxIcon.Question
                        );
                        if (result == DialogResult.Cancel)
                            return false;
                        else if (result == DialogResult.Yes)
                            outputAnimations = true;
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Does nothing unless promptForAnimations has enabled output.
        /// </summary>
        public void collectAnimations(ModelDoc2 doc)
        {
            if (!outputAnimations)
                return;

            ModelDocExtension docExt = doc.Extension;
            object[] comps = null;
            // Only assemblies give a component list; other documents leave comps null, so only
            // cameras are sampled.
            if (doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                AssemblyDoc assem = (AssemblyDoc)doc;
                // Passing true requests top-level components only; collectComponentAnimations
                // reaches deeper levels through GetChildren.
                comps = assem.GetComponents(true);
            }
            
            MotionStudyManager motionMgr = docExt.GetMotionStudyManager();
            if (motionMgr == null)
            {
                 return;
            }
            int studyCnt = motionMgr.GetMotionStudyCount();
            string[] studyNames = motionMgr.GetMotionStudyNames();
            if (studyCnt > 0 && studyNames != null)
            {
                for (int s = 0; s < studyCnt; s++)
                {
                    MotionStudy study = motionMgr.GetMotionStudy(studyNames[s]);
                    if (study == null)
                        continue;
                    currentStudy = study;
                    if (study.IsActive)
                    {
                        IModelView swModelView = doc.ActiveView;
                        prevTime = study.GetTime();
                        // The frame rate comes from the study's own properties, and time is
                        // rewound to zero so the reference poses are taken at the start.
                        MotionStudyProperties studyProp = study.GetProperties(study.StudyType);
                        fps = studyProp.GetFrameRate();
                        study.SetTime(0.0);

                        // Each named camera view is activated before its matrix is read, and the
                        // inverse of that matrix at time zero becomes the camera's reference.
                        foreach(Tuple<Camera, string> camEntry in cameraDictionary.Values)
                        {
                            Camera cam = camEntry.Item1;
                            swModelView.SetCameraByName(camEntry.Item2);
                            MathTransform cameraSwMat = CameraPositionToMathTransform(cam);
                            camAndInverseDict.Add(cam, cameraSwMat.Inverse());
                        }
                        // For example fps 30 gives a step of about 0.0333 s, so a 2 s study yields
                        // about 60 samples starting at 0; the duration is read again on every pass
                        // of the loop.
                        double timeStep = 1.0 / fps;
                        double dur = study.GetDuration();
                        for (double t = 0.0; t < study.GetDuration(); t += timeStep)
                        {
                            // Progress is the fraction of the duration reached, from 0 up to just
                            // under 1.
                            SceneApiWrapper.setProgress(String.Format("Collecting animations ({0})", study.Name), (float)(t / dur));
                            study.SetTime(t);
                            if (comps != null)
                            {
                                foreach (Component2 comp in comps)
                                {
                                    collectComponentAnimations(comp);
                                }
                            }
                            if (cameraDictionary.Count > 0)
                            {
                                foreach (Tuple<Camera, string> camEntry in cameraDictionary.Values)
                                {
                                    collectCameraAnimations(camEntry.Item1);
                                }
                            }
                        }
                        // Rewinds and stops the study after sampling so the document returns to
                        // its start state.
                        study.SetTime(0.0);
                        study.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Looks the component up by its select-by-ID string, the same key used during collection,
        /// and outputs every study's animation with the flag false.
        /// </summary>
        public void outputAnimationsForComp(Component2 comp)
        {
            string compName = comp.GetSelectByIDString();
            if (animationDict.ContainsKey(compName))
            {
                foreach (KeyValuePair<string, KeyShotAnimation> compAnim in animationDict[compName])
                {
                    compAnim.Value.output(false);
                }
            }
        }

        /// <summary>
        /// Outputs every study's animation for this camera ID with the flag true; a camera that was
        /// never sampled produces no output.
        /// </summary>
        public void outputAnimationsForCamera(Camera cam)
        {
            int camId = cam.ID;
            if (cameraAnimationDict.ContainsKey(camId))
            {
                foreach (KeyValuePair<string, KeyShotAnimation> camAnim in cameraAnimationDict[camId])
                {
                    camAnim.Value.output(true);
                }
            }
        }
    }
}
