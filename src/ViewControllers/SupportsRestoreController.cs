using Caliburn.Micro;
using DallaNo.Interop;
using DallaNo.ViewModels;
using Microsoft.Xna.Framework;
using System;
using System.Windows;

namespace DallaNo.ViewControllers
{
	/// <summary>
	/// Moving, removing or re-slicing models drops the support meshes. Their points are kept here
	/// first, so the supports can be restored from them ("RESTORE" on the toolbar).
	/// </summary>
	class SupportsRestoreController
	{
		public static readonly SupportsRestoreController instance = new SupportsRestoreController();

		/// <summary>
		/// True when the view shows a restore button.
		/// </summary>
		public event Action<bool> canRestoreChanged;

		public static byte[] savedPoints { get; private set; }

		public static bool needRestore => savedPoints != null;

		/// <summary>
		/// The view hears only a change, so that a restore button holds one click handler.
		/// </summary>
		public static void reset(byte[] points)
		{
			bool had = needRestore;
			savedPoints = points;
			if(had != needRestore)
				instance.canRestoreChanged?.Invoke(needRestore);
		}

		public static void drop() => reset(null);

		/// <summary>
		/// The points to keep: the saved ones, or else those of the supports shown now.
		/// </summary>
		public static byte[] save() => savedPoints ?? IoC.Get<RenderView>().saveSupportPoints(255);

		/// <summary>
		/// Keeps the points of the supports shown now, but those of model skipModelId, unless points are kept already.
		/// </summary>
		public void saveSupportPoints(byte skipModelId)
		{
			if(savedPoints == null)
				reset(IoC.Get<RenderView>().saveSupportPoints(skipModelId));
		}

		/// <summary>
		/// Applies a model's transform; the supports it drops stay restorable.
		/// </summary>
		public void manupulateModel(iModel model, Matrix mat)
		{
			saveSupportPoints(255);
			IoC.Get<RenderView>().GetModel(model).trySetTransform(mat, true);
		}

		/// <summary>
		/// For a scope that transforms models: the supports they drop stay restorable.
		/// </summary>
		public static IDisposable preserveSupportPoints()
		{
			instance.saveSupportPoints(255);
			return new ActionOnDispose(() => {});
		}

		/// <summary>
		/// The supports were built for another resolution: they are dropped and kept as points;
		/// with restoreNow they are built again at once.
		/// </summary>
		public static void resolutionChanged(bool restoreNow)
		{
			var rv = IoC.Get<RenderView>();
			if(rv.supports == null)
				return;
			instance.saveSupportPoints(255);
			rv.flushSupports();
			if(restoreNow)
				instance.restore(null, null);
		}

		public async void restore(object sender, RoutedEventArgs e)
		{
			if(await IoC.Get<MainWindowViewModel>().restoreSupportsFromPoints(savedPoints))
				drop();
		}
	}
}
