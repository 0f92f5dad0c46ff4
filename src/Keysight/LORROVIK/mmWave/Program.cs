/*
 * The entry point hands a single LaunchPad instance to the service control manager.
 */
namespace Keysight.LORROVIK.mmWave
{
    using System.ServiceProcess;

    internal static class Program
    {
        #region Internals

        private static void Main(string[] args)
        {
            ServiceBase.Run(new ServiceBase[] { new LaunchPad() });
        }

        #endregion
    }
}
