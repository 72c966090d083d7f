using System.Collections.Generic;

namespace KeyShotSwAddIn
{
    // A SOLIDWORKS body as sent to KeyShot: one KsBody per material id
    public class SwBody
    {
        /// <summary>
        /// Dictionary.Add throws for an id that is already present.
        /// </summary>
        public Dictionary<int, KsBody> ksBodies = new Dictionary<int, KsBody>();
    }
}
