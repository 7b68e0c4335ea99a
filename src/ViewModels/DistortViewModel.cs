/*
 * Holds the distortion parameters being edited for the configured projector and XY resolution.
 * Every change goes through reset, which sends the parameters to the projector when one exists,
 * stores them in distParams and raises evtPreviewDistortion. saveValues writes them into the
 * settings entry for this projector and resolution, saves the settings and then reports a
 * resolution change.
 */
using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.Print;
using DallaNo.Print.Project;
using DallaNo.ViewControllers;
using System;
using System.Linq;
using static DallaNo.MiscUtils;

namespace DallaNo.ViewModels
{
	public class DistortViewModel : Screen
	{
		protected readonly string idProjector;
		protected readonly ePrinterResolution xyRes;

		public DistortViewModel()
		{
			DisplayName = "";
			// In design mode the title stays an unformatted pattern, and idProjector and xyRes
			// keep their default values.
			if (Execute.InDesignMode)
				title = "Distortion Compensation Setup for {0} @ {1}";
			else
			{
				idProjector = Settings.instance.projectorId;
				if (MiscUtils.isEmpty(idProjector))
					idProjector = ProjectorModels.defaultProjectorId;
				xyRes = Settings.instance.printProfile.xyRes;
				string projectorName = ProjectorModels.name(idProjector);
				title = string.Format("Distortion Compensation Setup, for {0} @ {1}μm XY resolution", projectorName, RezExt.approxMicrons(xyRes));
			}
			// reset is virtual, so a subclass override runs here before that subclass's own
			// constructor body has executed.
			reset(Settings.instance.getDistortionParams());
		}

		public string title { get; private set; }

		public DistortionParams distParams { get; private set; }

		protected virtual void reset(DistortionParams dp)
		{
			// Without a projector the parameters are still stored and previewed.
			Projector.instance?.distortionSetParams(dp);
			distParams = dp;
			evtPreviewDistortion?.Invoke(dp);
		}

		public void btnDefault()
		{
			var dp = DistortionParams.defaultParams;
			reset(dp);
		}

		public void btnDisabled()
		{
			var dp = DistortionParams.disabledParams;
			reset(dp);
		}

		/// <summary>
		/// Keeps one entry per projector and resolution pair, updating an existing entry in place
		/// rather than adding a duplicate.
		/// </summary>
		protected void saveValues(DistortionParams dp)
		{
			var existing = Settings.instance.distortions
				.FirstOrDefault(d => isEqual(d.projector, idProjector) && d.xyRes == xyRes);
			if (existing == null)
				Settings.instance.distortions.Add(new Utils.Distortion(dp, xyRes, idProjector));
			else
				existing.reset(dp);
			Settings.instance.save();
			SupportsRestoreController.resolutionChanged(false);
		}

		public event Action<DistortionParams> evtPreviewDistortion;
	}
}
