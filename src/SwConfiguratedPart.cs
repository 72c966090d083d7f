using System.Collections.Generic;

namespace KeyShotSwAddIn
{
    // The bodies sent for one configuration of a part, instanced by its other components
    public class SwConfiguratedPart
    {
        /// <summary>
        /// Starts empty rather than null, so callers can add at once.
        /// </summary>
        public List<SwBody> swBodies = new List<SwBody>();
    }
}
