/*
 * Owns a SenseInterface RPC session. The constructor calls InitializeRPC and sets SenseInterface
 * to null on any nonzero result, and the finalizer calls DeinitializeRPC only when SenseInterface
 * is still set, so callers must check for null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using SenseInternalPRT;

namespace SenseSettings
{
    public class SenseApi
    {
        public SenseInterface SenseInterface { get; set; }

        public SenseApi()
        {
            SenseInterface = new SenseInterface();

            uint result = SenseInterface.InitializeRPC();

            if (result != 0)
            {
                SenseInterface = null;
            }
        }

        ~SenseApi()
        {
            if (SenseInterface != null)
            {
                SenseInterface.DeinitializeRPC();
            }
        }
    }
}
