using System.Collections.Generic;

namespace KeyShotSwAddIn
{
    // The KeyShot objects (triangle and NURBS) sent for one body and material, by instance id
    public class KsBody
    {
        /// <summary>
        /// The triangle object id is added first, then the NURBS object ids.
        /// </summary>
        public List<int> instanceIds = new List<int>();
    }
}
