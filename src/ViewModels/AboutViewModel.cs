/*
 * Builds the version text once, when the About screen is created, and closes the screen when the
 * user confirms.
 */
using Caliburn.Micro;
using System.Text;

namespace DallaNo.ViewModels
{
    public class AboutViewModel : Screen
    {
        public AboutViewModel()
        {
            // The result reads "Version ", then the app version, then " beta" for beta builds,
            // then ", " and the platform short name.
            var s = new StringBuilder();
            s.Append("Version ");
            s.Append(MiscUtils.appVersionString());
            if (MiscUtils.isBetaVersion())
                s.Append(" beta");
            s.Append(", ");
            s.Append(Platform.platformShortName);
            versionString = s.ToString();
        }

        public string versionString { get; private set; }

        public void actOk()
        {
            TryCloseAsync();
        }
    }
}
