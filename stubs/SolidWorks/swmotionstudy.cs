// Stand-in for SOLIDWORKS' SolidWorks.Interop.swmotionstudy (SOLIDWORKS, a CAD system, is not rebuilt here):
// a document's motion studies. SetTime places what a study moves, as the host's side defines it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolidWorks.Interop.swmotionstudy
{
    public class MotionStudyManager
    {
        private readonly List<MotionStudy> studies = new List<MotionStudy>();

        // host's side: adds a study to the document
        public MotionStudy AddStudy(MotionStudy study)
        {
            studies.Add(study);
            return study;
        }

        public int GetMotionStudyCount()
        {
            return studies.Count;
        }

        public string[] GetMotionStudyNames()
        {
            return studies.Select(s => s.Name).ToArray();
        }

        public MotionStudy GetMotionStudy(string Name)
        {
            return studies.FirstOrDefault(s => s.Name == Name);
        }
    }

    public class MotionStudy
    {
        private readonly List<Action<double>> motions = new List<Action<double>>();
        private readonly double duration;
        private readonly double frameRate;
        private double time;

        public MotionStudy(string name, int studyType, double duration, double frameRate)
        {
            this.Name = name;
            this.StudyType = studyType;
            this.duration = duration;
            this.frameRate = frameRate;
        }

        public string Name { get; private set; }
        public int StudyType { get; private set; }
        public bool IsActive { get; set; }

        // host's side: something the study moves, placed for a time in seconds
        public MotionStudy AddMotion(Action<double> placeAtTime)
        {
            motions.Add(placeAtTime);
            return this;
        }

        public double GetTime()
        {
            return time;
        }

        public bool SetTime(double Time)
        {
            time = Time;
            foreach (Action<double> motion in motions)
            {
                motion(time);
            }
            return true;
        }

        public double GetDuration()
        {
            return duration;
        }

        public MotionStudyProperties GetProperties(int StudyType)
        {
            // The StudyType argument is ignored here and the frame rate given to the constructor
            // is always returned, whereas SOLIDWORKS returns the properties for the requested
            // study type.
            return new MotionStudyProperties(frameRate);
        }

        public bool Stop()
        {
            // Stops nothing here and always succeeds; in SOLIDWORKS it stops the study's playback.
            return true;
        }
    }

    public class MotionStudyProperties
    {
        private readonly double frameRate;

        internal MotionStudyProperties(double frameRate)
        {
            this.frameRate = frameRate;
        }

        public double GetFrameRate()
        {
            return frameRate;
        }
    }
}
