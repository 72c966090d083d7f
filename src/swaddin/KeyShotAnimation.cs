/*
 * Collects timed 16-value matrices sampled from a SolidWorks motion study and replays them through
 * SceneApiWrapper as one animation. The constructor takes the name from the study type, the folder
 * from the study name, and presizes the frame list. addFrame records whether any frame differs
 * from its predecessor, and output sends the frames only if one did.
 */
using System;
using System.Collections.Generic;

namespace KeyShotSwAddIn
{
    class KeyShotAnimation
    {
        private const int AssemblyMotionStudy = 1;
        private const int PhysicalMotionStudy = 2;
        private const int CosmosGravityMotionStudy = 4;
        private const int CosmosLoadMotionStudy = 8;
        private const int CosmosParameterizedMotionStudy = 16;

        private string name;
        private string folder;
        private float startTime;
        private float duration;
        private bool interpolate;
        private List<Tuple<int, double[]>> frames;
        private bool frameDifference;

        public KeyShotAnimation(SolidWorks.Interop.swmotionstudy.MotionStudy motionStudy, double fps, bool interpolate)
        {
            folder = motionStudy.Name;
            switch (motionStudy.StudyType)
            {
                case AssemblyMotionStudy: name = "Assembly motion study"; break;
                case PhysicalMotionStudy: name = "Physical motion study"; break;
                // If StudyType matches none of these cases, name stays null.
                case CosmosGravityMotionStudy: case CosmosLoadMotionStudy: case CosmosParameterizedMotionStudy: name = "Cosmos motion study"; break;
            }
            startTime = 0;
            duration = (float)motionStudy.GetDuration();
            double spf = (1 / fps);
            // For example, a 2.75 s duration at 2 fps gives 0.5 s per frame and a capacity of
            // ceil(5.5) = 6.
            int capacity = (int)Math.Ceiling(duration / spf);
            frames = new List<Tuple<int, double[]>>(capacity);
            frameDifference = false;
            this.interpolate = interpolate;
        }

        public void addFrame(int time, double[] mat)
        {
            // Each frame is compared only with the previous one, over its first 16 entries. Checks
            // stop once a difference above 0.0001 is found, so mat needs at least 16 values.
            if (!frameDifference && frames.Count > 0)
            {
                double[] oldMat = frames[frames.Count - 1].Item2;
                for (int i = 0; i < 16; i++)
                {
                    if (Math.Abs(oldMat[i] - mat[i]) > 0.0001)
                    {
                        frameDifference = true;
                        break;
                    }
                }
            }
            frames.Add(new Tuple<int, double[]>(time, mat));
        }

        public void output(bool cameraAnimation)
        {
            // A study with fewer than two frames, or with all frames within tolerance of their
            // predecessor, produces no output.
            if (!frameDifference) { return; }
            SceneApiWrapper.beginAnimation(name, startTime, duration, interpolate);
            foreach (Tuple<int, double[]> f in frames)
            {
                SceneApiWrapper.addFrame(f.Item1, f.Item2);
            }
            SceneApiWrapper.setFolder(folder);
            // When cameraAnimation is true, endAnimation is not called here and the animation
            // stays open.
            if (!cameraAnimation)
            {
                SceneApiWrapper.endAnimation();
            }
        }
    }
}
