/*
 * Decodes a packed array of doubles that describes a trimmed NURBS surface, then replays it
 * through SceneApiWrapper calls. The constructor reads the array once, moving a running index
 * through these sections in order: loop and trim counts, trims per loop, a header for each trim,
 * trim knots, trim control points, the surface header, surface knots and surface control points.
 * Several small integers are packed into one double by reading its 8 raw bytes as 16-bit values at
 * offsets 0 and 4. output emits the surface, then its trim loops and material, between the
 * wrapper's begin and end calls, and returns the integer the wrapper writes back.
 */
using System;
using System.Collections.Generic;

namespace KeyShotSwAddIn
{
    class NurbsObject
    {
        // Trims
        int numLoops;
        /// <summary>
        /// Total number of trims across all loops; trimsInLoop splits them into consecutive runs,
        /// one run per loop.
        /// </summary>
        int numTrims;
        List<int> trimsInLoop;
        List<int> trimOrders;
        List<int> trimDims;
        List<int> trimNumCtrlPts;
        List<bool> trimPeriodicities;
        List<List<double>> trimKnots;
        List<List<double>> trimCtrlPts;
        // Surface
        int surfaceDimension;
        bool isRational;
        int uOrder;
        int vOrder;
        int uNumCtrolPts;
        int vNumCtrolPts;
        bool uIsPeriodic;
        bool vIsPeriodic;
        List<double> uKnots;
        List<double> vKnots;
        List<double> ctrlPts;
        
        float meterScale;
        bool outputInstances;

        public NurbsObject(double[] nurbsData, float meterScale, bool outputInstances)
        {
            this.outputInstances = outputInstances;
            this.meterScale = meterScale;
            // Parse data
            int idx = 0;
            // The double is reinterpreted as raw bytes, not converted numerically, so ToInt16
            // reads the loop count at byte 0 and the trim count at byte 4.
            byte[] byteData = BitConverter.GetBytes(nurbsData[idx]);
            int byteCount = byteData.Length;
            this.numLoops = BitConverter.ToInt16(byteData, 0);
            this.numTrims = BitConverter.ToInt16(byteData, byteCount / 2);
            ++idx;
            // # of trims in each loop
            trimsInLoop = new List<int>(numLoops);
            // Two loop counts fit in one double. With 3 loops this is ceil(1.5) = 2 doubles; on
            // the second one the check below fails (2 < 2), so only its low half is read.
            int doubleCount = (int)Math.Ceiling(numLoops / 2.0f);
            for (int i = 0; i < doubleCount; ++i)
            {
                byteData = BitConverter.GetBytes(nurbsData[idx + i]);
                trimsInLoop.Add(BitConverter.ToInt16(byteData, 0));
                if (i * 2 < numLoops - 1)
                    trimsInLoop.Add(BitConverter.ToInt16(byteData, byteData.Length / 2));
            }

            idx += doubleCount;
            trimOrders = new List<int>();
            trimPeriodicities = new List<bool>();
            trimDims = new List<int>();
            trimNumCtrlPts = new List<int>();
            // Each trim uses two doubles. The first holds the order and a periodic flag (any
            // nonzero byte at offset 4 reads as true). The second holds the dimension and the
            // control point count.
            for (int i = 0; i < numTrims * 2; i += 2)
            {
                byteData = BitConverter.GetBytes(nurbsData[idx + i]);
                trimOrders.Add(BitConverter.ToInt16(byteData, 0));
                trimPeriodicities.Add(BitConverter.ToBoolean(byteData, byteData.Length / 2));

                byteData = BitConverter.GetBytes(nurbsData[idx + i + 1]);
                trimDims.Add(BitConverter.ToInt16(byteData, 0));
                trimNumCtrlPts.Add(BitConverter.ToInt16(byteData, byteData.Length / 2));
            }
            idx += numTrims * 2;

            trimKnots = new List<List<double>>();
            int trimKnotCount = 0;
            for (int i = 0; i < numTrims; ++i)
            {
                int order = trimOrders[i];
                int numCtrlPts = trimNumCtrlPts[i];
                // Number of knots is the number of control points plus order
                int knotCount = order + numCtrlPts;
                trimKnots.Add(new List<double>(knotCount));
                for (int j = 0; j < knotCount; ++j)
                {
                    // Knots for all trims are stored back to back, so trimKnotCount is this trim's
                    // starting offset within that run.
                    double knot = nurbsData[idx + trimKnotCount + j];
                    trimKnots[i].Add(knot);
                }
                trimKnotCount += knotCount;
            }
            idx += trimKnotCount;
            int trimCtrlPtsCount = 0;
            trimCtrlPts = new List<List<double>>();
            for (int i = 0; i < numTrims; ++i)
            {
                int dimension = trimDims[i];
                // This counts doubles, not points: 5 points of dimension 3 give 15 values, which
                // are copied flat.
                int numCtrlPts = trimNumCtrlPts[i] * dimension;
                trimCtrlPts.Add(new List<double>(numCtrlPts));
                for (int j = 0; j < numCtrlPts; j += dimension)
                {
                    for (int k = 0; k < dimension; ++k)
                    {
                        trimCtrlPts[i].Add(nurbsData[idx + trimCtrlPtsCount + j + k]);
                    }
                }
                trimCtrlPtsCount += numCtrlPts;
            }
            idx += trimCtrlPtsCount;


            byteData = BitConverter.GetBytes(nurbsData[idx]);
            this.surfaceDimension = BitConverter.ToInt16(byteData, 0);
            // Dimension 4 means each control point carries a weight after x, y and z.
            this.isRational = surfaceDimension == 4;
            ++idx;
            byteData = BitConverter.GetBytes(nurbsData[idx]);
            this.uOrder = BitConverter.ToInt16(byteData, 0);
            this.vOrder = BitConverter.ToInt16(byteData, byteData.Length / 2);
            ++idx;
            byteData = BitConverter.GetBytes(nurbsData[idx]);
            this.uNumCtrolPts = BitConverter.ToInt16(byteData, 0);
            this.vNumCtrolPts = BitConverter.ToInt16(byteData, byteData.Length / 2);
            ++idx;
            byteData = BitConverter.GetBytes(nurbsData[idx]);
            // Each flag is true if the byte at its offset is nonzero.
            this.uIsPeriodic = BitConverter.ToBoolean(byteData, 0);
            this.vIsPeriodic = BitConverter.ToBoolean(byteData, byteData.Length / 2);
            ++idx;

            int uKnotCount = uOrder + uNumCtrolPts;
            int vKnotCount = vOrder + vNumCtrolPts;
            this.uKnots = new List<double>(uKnotCount);
            for (int i = 0; i < uKnotCount; ++i)
            {
                uKnots.Add(nurbsData[idx + i]);
            }
            idx += uKnotCount;
            this.vKnots = new List<double>(vKnotCount);
            for (int i = 0; i < vKnotCount; ++i)
            {
                vKnots.Add(nurbsData[idx + i]);
            }
            idx += vKnotCount;
            // Stored flat; output reads it with u varying fastest.
            int ptsCount = uNumCtrolPts * vNumCtrolPts * surfaceDimension;
            this.ctrlPts = new List<double>(ptsCount);
            for (int i = 0; i < ptsCount; ++i)
            {
                ctrlPts.Add(nurbsData[idx + i]);
            }
        }

        /// <summary>
        /// Calls must follow the wrapper's required sequence: begin, domain, order, knots, control
        /// points, trim block, material, end. Returns the value that endNURBSObject writes through
        /// its ref argument.
        /// </summary>
        public int output(string name, int matId)
        {
            SceneApiWrapper.beginNURBSObject(name);
            double uMin, uMax, vMin, vMax;
            // The usable parameter range runs from the knot at index order-1 to the knot at index
            // numCtrlPts. For example, order 4 with 6 points gives 10 knots and a domain of
            // knots[3] to knots[6].
            uMin = uKnots[uOrder - 1];
            uMax = uKnots[uNumCtrolPts];
            vMin = vKnots[vOrder - 1];
            vMax = vKnots[vNumCtrolPts];
            SceneApiWrapper.setKnotDomain(uMin, uMax, vMin, vMax);
            SceneApiWrapper.setOrderUV(uOrder,vOrder);
            foreach(double uKnot in uKnots)
            {
                SceneApiWrapper.addUKnot(uKnot);
            }
            foreach (double vKnot in vKnots)
            {
                SceneApiWrapper.addVKnot(vKnot);
            }
            for(int j = 0; j < vNumCtrolPts; ++j)
            {
                for(int  i = 0; i < uNumCtrolPts; ++i)
                {
                    // Example: with 3 u points and dimension 4, the point at (j=1, i=2) starts at
                    // (1*3+2)*4 = 20.
                    int ctrlPtsIdx = (j * uNumCtrolPts + i) * surfaceDimension;
                    double x = ctrlPts[ctrlPtsIdx] * meterScale;
                    double y = ctrlPts[ctrlPtsIdx + 1] * meterScale;
                    double z = ctrlPts[ctrlPtsIdx + 2] * meterScale;
                    // Non-rational surfaces get a weight of 1.
                    double w = (surfaceDimension == 4 ? ctrlPts[ctrlPtsIdx + 3] : 1);
                    SceneApiWrapper.addControlPoint(x, y, z, w);
                }
            }

            // Begin trim outline
            SceneApiWrapper.beginTrim();
            // Trims are stored loop after loop, so this running offset locates the current loop's
            // first trim in the flat trim lists.
            int trimNum = 0;
            for (int i = 0; i < numLoops; ++i)
            {
                int trimCount = trimsInLoop[i];
                // The first loop is flagged 1 (outer); every later loop is flagged 0.
                int isOuter = (i == 0) ? 1 : 0;
                SceneApiWrapper.addTrimCurve(trimCount, isOuter);
                for (int j = 0; j < trimCount; ++j)
                {
                    int trimIdx = trimNum + j;

                    // Unlike the surface, a trim's domain is taken as the smallest and largest of
                    // all its knots, so the bounds start at the opposite extremes.
                    double domainMin = double.MaxValue;
                    double domainMax = double.MinValue;
                    int order = trimOrders[trimIdx];
                    int dim = trimDims[trimIdx];
                    var trimKnot = trimKnots[trimIdx];
                    var trimCtrlPt = trimCtrlPts[trimIdx];

                    SceneApiWrapper.addTrimNumKnots(trimKnot.Count);
                    SceneApiWrapper.setTrimOrder(order);
                    foreach (double knot in trimKnot)
                    {
                        domainMin = knot < domainMin ? knot : domainMin;
                        domainMax = knot > domainMax ? knot : domainMax;
                        SceneApiWrapper.addTrimKnot(knot);
                    }
                    SceneApiWrapper.setTrimDomain(domainMin, domainMax);
                    // Steps through the flat list one point at a time, dim values per step. A
                    // dimension of 3 supplies a weight as the third value; otherwise the weight is
                    // 1.
                    for(int k = 0; k < trimCtrlPt.Count; k += dim)
                    {
                        double x = trimCtrlPt[k];
                        double y = trimCtrlPt[k + 1];
                        double w = (dim == 3 ? trimCtrlPt[k + 2] : 1);
                        SceneApiWrapper.addTrimControlPoint(x, y, w);
                    }                    
                }
                trimNum += trimCount;
            }
            SceneApiWrapper.endTrim();

            SceneApiWrapper.setMaterial(matId);
            int output = 0;
            // Passes the negation of outputInstances as the flag; the wrapper fills output, which
            // is then returned.
            SceneApiWrapper.endNURBSObject(ref output, !outputInstances);
            return output;
        }
    }
}
