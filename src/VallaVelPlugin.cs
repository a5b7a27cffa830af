/*
 * Rhino's plug-in class for this assembly. It only keeps the instance it creates in a static
 * property.
 */
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace VallaVel
{
    public class VallaVelPlugin : PlugIn
    {
        public VallaVelPlugin()
        {
            Instance = this;
        }

        public static VallaVelPlugin Instance { get; private set; }
    }
}
