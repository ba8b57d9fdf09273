/*
 * Gives each test empty user data folders. The assembly attribute turns off parallel xUnit runs,
 * because every test shares and deletes these same folders.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShallowSeaControl.Tests
{
    // The test command points HOME, XDG_DATA_HOME and XDG_CONFIG_HOME at a scratch
    // folder; each test empties the folders the programs write to.
    internal static class Scratch
    {
        /// <summary>
        /// Config and Data are the folders that ApplicationData and LocalApplicationData resolve
        /// to, which the test command redirects.
        /// </summary>
        internal static string Config { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
        internal static string Data { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }

        internal static string Reset()
        {
            // Reset deletes nothing unless SHALLOWSEA_SCRATCH is set.
            if (Environment.GetEnvironmentVariable("SHALLOWSEA_SCRATCH") == null)
                throw new InvalidOperationException("Run the tests through build.sh test, which sets scratch folders.");
            foreach (string root in new[] { Config, Data })
            {
                // A delete that fails with IOException is retried every 100 ms; the IOException is
                // rethrown on the 21st failed attempt.
                for (int attempt = 0; Directory.Exists(root); attempt++)
                {
                    try { Directory.Delete(root, true); }
                    catch (IOException) { if (attempt == 20) throw; System.Threading.Thread.Sleep(100); }
                }
                Directory.CreateDirectory(root);
            }
            // Returns a new, uniquely named temp folder, which Reset itself never deletes.
            string folder = Path.Combine(Path.GetTempPath(), "shallowsea-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
