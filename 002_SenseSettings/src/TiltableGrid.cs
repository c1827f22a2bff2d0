using Microsoft.Phone.Controls;
using System.Windows.Controls;


namespace SenseSettings
{
    /// <summary>
    /// Identical to the standard Grid, but is capable of the tilt & bounce effects.
    /// </summary>
    public class TiltableGrid : Grid
    {
        // WP8 - Apply tilt effect to touch controls
        public TiltableGrid()
            : base()
        {
            // Registers this type for tilt on each construction; the registration applies to the
            // type, not just this instance.
            TiltEffect.TiltableItems.Add(typeof(SenseSettings.TiltableGrid));
        }
    }
}
