/*
 * Loads the help text from a gzip-compressed Markdown resource embedded in the assembly into
 * markdownSource at construction, and closes the screen on confirmation.
 */
using Caliburn.Micro;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace DallaNo.ViewModels
{
    public class HelpControlsViewModel : Screen
    {
        public HelpControlsViewModel()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The name must match the embedded resource exactly; if it does not, the stream is
            // null and constructing the GZipStream throws.
            var resourceName = "DallaNo.ViewModels.helpControls.md.gz";

            using (var ms = assembly.GetManifestResourceStream(resourceName))
            using (var gz = new GZipStream(ms, CompressionMode.Decompress))
            using (var sr = new StreamReader(gz))
                markdownSource = sr.ReadToEnd();
        }

        public string markdownSource { get; private set; }

        public void actOk()
        {
            TryCloseAsync();
        }
    }
}
