/*
 * First-time license entry dialog that shows the machine identifier. Blank fields are rejected,
 * and then Registration.verifyAndWrite checks and stores the user and license. Success closes the
 * dialog with true; Invalid or any other result shows a message and leaves it open.
 */
using System;
using System.Linq;
using Caliburn.Micro;
using System.Windows;

namespace DallaNo.ViewModels
{
  class LicenseViewModel : Screen
  {
    public LicenseViewModel() { DisplayName = "DallaNo License"; }

    public string machine { get { return MachineID.instance.v2; } }
    public string user { get; set; }
    public string license { get; set; }

    public void OK()
    {
      if (String.IsNullOrWhiteSpace(user) ||
          String.IsNullOrWhiteSpace(license))
      {
        MiscUtils.showError(this, "Please enter your e-mail address, and paste your license details", "operation failed", MessageBoxImage.Warning);
        return;
      }

      eVerifyResult res = Registration.verifyAndWrite(user, license);
      if (res == eVerifyResult.Invalid)
      {
        MiscUtils.showError(this, "Invalid license", "operation failed", MessageBoxImage.Warning);
        return;
      }
      if (res == eVerifyResult.Success)
      {
        TryCloseAsync(true);
        return;
      }
        // Any result other than Invalid or Success falls through to here.
        MiscUtils.showError(this, "Unable to save your new license.\nPlease contact the developer, sending them DallaNo.log from %LOCALAPPDATA%\\DallaNo folder.", "operation failed", MessageBoxImage.Warning);
    }
  }
}
