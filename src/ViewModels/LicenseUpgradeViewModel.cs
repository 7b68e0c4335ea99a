/*
 * Dialog for entering a replacement license, pre-filled with the currently licensed user and
 * showing the machine identifier. OK rejects blank fields, then lets Registration.verifyAndWrite
 * validate and store them. The dialog closes with true only on Success; Invalid and any other
 * result show an error and keep it open. Cancel closes it with false.
 */
using System;
using System.Linq;
using Caliburn.Micro;
using System.Windows;

namespace DallaNo.ViewModels
{
  class LicenseUpgradeViewModel : Screen
  {
    public LicenseUpgradeViewModel()
    {
      DisplayName = "DallaNo License";
      user = Registration.licensedTo;
    }

    public string machine { get { return MachineID.instance.v2; } }
    public string user { get; set; }
    public string license { get; set; }

    public void OK()
    {
      if (String.IsNullOrWhiteSpace(user) ||
          String.IsNullOrWhiteSpace(license))
      {
        MiscUtils.showError(this, "Please paste your new license details", "operation failed", MessageBoxImage.Warning);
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
      // Reached for any result other than Invalid or Success, meaning the license was not stored.
      MiscUtils.showError(this, "Unable to save your new license.\nPlease contact the developer, sending them DallaNo.log from %LOCALAPPDATA%\\DallaNo folder.", "operation failed", MessageBoxImage.Warning);
    }
    public void Cancel()
    {
      TryCloseAsync(false);
    }
  }
}
