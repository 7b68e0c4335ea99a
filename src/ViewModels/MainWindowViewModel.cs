/*
 * Drives the main window: it turns menu commands, dropped files, recent-file picks and
 * command-line files into model, scene and support operations on the render view, and shows
 * popups, progress and errors around them. Long work such as model loading, scene merge, load and
 * save, undo/redo and support detection runs behind withProgress and often under a render-thread
 * freeze. The heavy part runs on Task.Run, and its results are applied back on the UI thread.
 * After most edits the same closing steps follow: slice bounds are recalculated,
 * menuEditClearEnabled is recomputed and notified, a render is requested and UndoStack.push
 * records the state. Support points saved in SupportsRestoreController are preserved, pruned,
 * cloned or dropped as models are added, deleted or replaced.
 */
using System.Threading;
using Caliburn.Micro;
using Microsoft.Win32;
using DallaNo.Interop;
using DallaNo.ViewControllers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DallaNo.ViewModels
{
	//
	// Main window view-model
	//
	public class MainWindowViewModel : RenderWindowVM,
		IHandle<AutosavedMessage>,
		IHandle<PrintMessage>,
		iMainWindowVM
		{
		/// <summary>
		/// HRESULT that tryAddModel compares against a failing AddModel; when it matches, the user
		/// sees a model-count message instead of the generic exception text.
		/// </summary>
		private const int DISP_E_OVERFLOW = unchecked((int)0x8002000A);

		//
		// Misc
		//
		private LogViewModel m_log;

		//
		// Copy/Paste & Undo/Redo
		//
		private readonly CopyPasteVM m_cp;
		public CopyPasteVM copyPaste { get { return m_cp; } }
		//
		// Undo & redo
		//
		private readonly UndoRedoVM m_undoRedo;
		public UndoRedoVM undoRedo { get { return m_undoRedo; } }

		//
		// Slicing control
		//
		public SliceControlPreviewVM sliceVm { get; private set; } = new SliceControlPreviewVM();

		//
		// Recent files
		//
		public RecentFilesVM recentFiles { get; } = new RecentFilesVM(AppSettings.recentFiles());
		/// <summary>
		/// Kept apart from recentFiles: picking an entry here goes to loadSolusFile, while
		/// recentFiles entries go to openRecentFile, as wired in the constructor.
		/// </summary>
		public RecentFilesVM recentScenes { get; } = new RecentFilesVM(AppSettings.recentScenes());

		//
		// Profile selection button
		//
		public ProfileButtonViewModel profileButton { get; private set; } = new ProfileButtonViewModel();

		//
		// Strings
		//
		static readonly ComboItemVM<double>[] s_resolutions_xy = new ComboItemVM<double>[]
		{
			Combo.item("25 μm", 25.0), Combo.item("42 μm", 42.0)
		};
		static readonly int[] s_layers = new int[] { 10, 15, 20, 25,  30, 50, 70, 100 };
		// Others
		static XmlConfig.DebugOverlays overlays = new XmlConfig.DebugOverlays();

		public MainWindowViewModel()
			{
			// A null name selects the plain product title.
			setTitle(null);
			recentFiles.evtOpenRecentFile += openRecentFile;
			recentScenes.evtOpenRecentFile += loadSolusFile;
			// Subscribing routes AutosavedMessage and PrintMessage to the two explicit HandleAsync
			// implementations below.
			IoC.Get<IEventAggregator>().Subscribe(this);
			m_cp = new CopyPasteVM(this);
			m_undoRedo = new UndoRedoVM(this);
			// Registers this instance as iMainWindowVM only after the copy/paste and undo helpers
			// exist.
			AppBootstrapper.current.registerInstance<iMainWindowVM>(this);
			}
		protected override async void OnViewLoaded(object objView)
			{
			base.OnViewLoaded(objView);
			// The copy/paste helper needs renderView, which is only available once the view has
			// loaded.
			m_cp.setRenderView(renderView);
			// Command-line files are pasted with undo=false, so they get no undo entry of their
			// own; the single push below records the resulting scene as the first undo state.
			if (CommandLine.files != null)
				await handleDroppedFiles(CommandLine.files, false);
			UndoStack.push();
			updateWarning();
			await Task.Delay(25);
			IoC.Get<iRenderThread>().requestRender();
			}
		private Window window
			{
			get
				{
				// Null when GetView returns something other than a Window.
				return GetView() as Window;
				}
			}
		/// <summary>
		/// Shows whatFailed as the first line, followed by the formatted exception message, in an
		/// error box.
		/// </summary>
		internal void reportError(Exception ex, string whatFailed)
			{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(whatFailed);
			sb.Append(ExceptionHandler.errorMessage(ex));
			MessageBox.Show(window, sb.ToString(), "DallaNo", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		internal void reportWarning(string message)
			{
			MessageBox.Show(window, message, "DallaNo", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		/// <summary>
		/// Activates vm as the active item now and deactivates and closes it when the returned
		/// handle is disposed, so a using block bounds the popup's lifetime. Neither async call is
		/// awaited.
		/// </summary>
		private IDisposable withPopup(object vm)
			{
			ActivateItemAsync(vm);
			return new ActionOnDispose(() => DeactivateItemAsync(vm, true));
			}
		/// <summary>
		/// Starts a progress operation hosted by this conductor, then yields at Background priority
		/// so the dispatcher can show the progress view before the caller begins long work.
		/// Disposing the returned operation ends it, and callers report through
		/// op.operation.setProgress.
		/// </summary>
		private async Task<iOperation<ProgressViewModel>> withProgress(string progressTitle, bool isIndeterminate = false)
			{
			var progress = new ProgressViewModel(progressTitle, isIndeterminate);
			iOperation<ProgressViewModel> res = Operation.start<ProgressViewModel, object>(this, progress);
			await MiscUtils.YieldEx(DispatcherPriority.Background);
			return res;
			}

		//
		// Model edit and manipulation
		//
		private bool tryAddModel(iModel imodel, out Model model)
		{
			// Turns an exception from AddModel into a false result. On failure, the error is
			// logged and shown, model is set to null and false is returned, so callers only need
			// to stop their own add.
			try {
				model = renderView.AddModel(imodel);
				return true;
			}
			catch (Exception ex)
			{
				Logger.logError(ex, "Unable to add model");
				string message;
				// Example: AddModel throwing with HResult 0x8002000A shows the model-count
				// message; any other HResult shows the ExceptionHandler text.
				if (ex.HResult == DISP_E_OVERFLOW) message = "Unable to add the model: maximum models count exceeded.";
				else message = ExceptionHandler.errorMessage(ex);
				MiscUtils.showError(this, message, "operation failed");
				model = null;
				return false;
			}
		}
		/// <summary>
		/// Loads one mesh file into the scene. api.loadModel parses it on a worker, then the model
		/// is added, given its default transform, possibly rescaled through a dialog,
		/// auto-positioned, and an undo entry is pushed. Exceptions from api.loadModel propagate to
		/// the caller. A failed add returns early and skips the render request and the undo push.
		/// </summary>
		private async Task loadModel(string path)
			{
			iWELLEVIOApp app = IoC.Get<iWELLEVIOApp>();

			iModel imodel = null;
			// Shift is sampled before loading and again after it; holding Shift at either moment
			// forces the scale dialog.
			bool shiftWasDown = MiscUtils.isShiftDown();

			// The progress popup and the render-thread freeze both span the whole load, add, scale
			// and position sequence, and both end before the render request below.
			using (var op = await withProgress("loading, please wait…"))
				using (IoC.Get<iRenderThread>().freeze())
					{
					var sw = Stopwatch.StartNew();
					await Task.Run(() =>
						{
						// imodel is assigned inside the lambda and read only after the awaited
						// Task.Run has completed.
						imodel = api.loadModel(app, path, op.operation.setProgress);
						});

					// HACK: Let the user see the "loading" text
					TimeSpan remaining = TimeSpan.FromMilliseconds(100) - sw.Elapsed;
					// Example: a load that took 30 ms waits another 70 ms, so the progress text
					// shows for at least 100 ms; a load over 100 ms waits nothing.
					if (remaining.Ticks > 0)
						await Task.Delay(remaining);

					// Returning here still disposes the freeze and the progress operation, because
					// both are using blocks.
					if (!tryAddModel(imodel, out Model model))
						return;

					// The default transform is applied inside a preserveSupportPoints scope, the
					// same wrapping used wherever a new model is transformed or positioned.
					using (SupportsRestoreController.preserveSupportPoints())
						{
						DefaultTransform.setDefaulTransform(model);
						}
					sliceVm.recalcBounds();
					recentFiles.add(path);
					menuEditClearEnabled = true;
					NotifyOfPropertyChange(() => menuEditClearEnabled);
					renderWindow.renderElement.Focus();

					// Potentially show the rescaling dialog
					var modelSize = model.RawBounds.Size;  // Bounds taken prior to any explicit or implict scale-down.
					var config = IoC.Get<iModelConfig>().getConfig();
					var workArea = config.workAreaSize.asFloat();
					// The dialog opens when Shift was held at either check, or when the work area
					// is smaller than the model's raw size as tested by lessThan.
					if (shiftWasDown || MiscUtils.isShiftDown() || workArea.lessThan(modelSize))
						{
						// the original a bit smaller than the printable area: let the user check the scaling
						var dlg = new ScaleModelViewModel(model);
						dynamic flags = new ExpandoObject();
						flags.WindowStyle = WindowStyle.ToolWindow;

						// Shown modally as a tool window through the ExpandoObject settings. Only
						// an explicit true publishes a ScaleDialog manipulation; false or null
						// reapplies the default transform.
						bool? result = IoC.Get<IWindowManager>().ShowDialog(dlg, null, flags);
						if (result == true) ModelManipulated.publishOnGuiThread(model, eManipulationKind.ScaleDialog, eManipulationMode.Scale);
						else DefaultTransform.setDefaulTransform(model);
						}

					// Positioning runs after any rescaling, so it works with the model's final
					// size.
					renderView.AutoPositionModel(model);
					}
			IoC.Get<iRenderThread>().requestRender();
			UndoStack.push();
			}

		#region Menu File
		/// <summary>
		/// Handler for recentFiles picks. A load failure asks the user whether to drop the entry
		/// instead of removing it automatically.
		/// </summary>
		private async void openRecentFile(string path)
			{
			try
				{
				await loadModel(path);
				}
			catch (Exception ex)
				{
				StringBuilder sb = new StringBuilder();
				sb.AppendLine("Unable to load the model");
				sb.AppendLine(ExceptionHandler.errorMessage(ex));
				sb.AppendLine("Would you like to remove the item from \"Recent Files\" list?");
				if (MessageBox.Show(window, sb.ToString(), "DallaNo", MessageBoxButton.YesNo, MessageBoxImage.Stop) == MessageBoxResult.Yes)
					recentFiles.remove(path);
				}
			}
		/// <summary>
		/// Reads the filter index chosen last time from openFileFilterIndex and restores it, then
		/// dispatches on the extension case-insensitively. Only an empty or unknown extension falls
		/// back to the selected filter. Example: "part.STL" loads as STL even with the Solus filter
		/// selected, while "part" with filter 2 goes to loadSolusFile.
		/// </summary>
		public void actOpen()
			{
			var dlg = new OpenFileDialog();
			dlg.CheckFileExists = true;
			dlg.CheckPathExists = true;
			dlg.Filter = "Stereolythography files (*.stl)|*.stl|Solus scenes or jobs (*.solus)|*.solus";
			int? lastFilter = Registry.readDWord("openFileFilterIndex");
			if (lastFilter != null) dlg.FilterIndex = lastFilter.Value;

			bool? result = dlg.ShowDialog(window);
			if (result != true) return;

			Registry.writeDWord("openFileFilterIndex", dlg.FilterIndex);
			var fname = dlg.FileName;
			// Try to do the best based on file extension
			var ext = Path.GetExtension(fname);
			if (!ext.isEmpty())
				{
				ext = ext.ToLowerInvariant();
				switch (ext)
					{
				case ".stl":
					loadStl(fname);
					return;
				case ".solus":
					loadSolusFile(fname);
					return;
					}
				}
			// Fallback to filter selected
			switch (dlg.FilterIndex)
				{
			// FilterIndex is 1-based and follows the order of the two entries in Filter.
			case 1:
				loadStl(fname);
				return;
			case 2:
				loadSolusFile(fname);
				return;
				}
			}
		/// <summary>
		/// Adds the models of a chosen scene to the current one instead of replacing it. Support
		/// points held in memory are saved first, appended back after the merge, and the controller
		/// is then reset to empty. Any failure is reported in an error box.
		/// </summary>
		public async void actMergeScene()
			{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.CheckFileExists = true;
			dlg.CheckPathExists = true;
			dlg.Filter = "Solus scenes (*.solus)|*.solus";

			bool? result = dlg.ShowDialog(window);
			if (result != true) return;
			string path = dlg.FileName;

			try
				{
				using var op = await withProgress("loading a scene…");
				using (IoC.Get<iRenderThread>().freeze())
					{
					var supportData = SupportsRestoreController.save();

					// mergeScene runs on a worker, so each progress report is posted to the UI
					// thread rather than touching the progress view directly.
					Action<double> actProgress = p => Execute.BeginOnUIThread(() => op.operation.setProgress(p));
					await Task.Run(() => renderView.mergeScene(path, actProgress));

					if (supportData != null)
						{
						IoC.Get<RenderView>().loadSupportPoints(supportData.readStream(),eLoadSupportFlags.Append);
						SupportsRestoreController.reset(null);
						}

					sliceVm.recalcBounds();
					// Computed from the actual model count instead of set to true, because the
					// merged file may add no models.
					menuEditClearEnabled = renderView.ModelsCount > 0;
					NotifyOfPropertyChange(() => menuEditClearEnabled);
					}
				}
			catch (Exception ex)
				{
				reportError(ex, "Unable to merge a scene.");
				}
			}
		private void modelLoadError(Exception ex)
			{
			reportError(ex, "Unable to load the model");
			}
		/// <summary>
		/// async void entry for actOpen; any load failure ends in the shared "Unable to load the
		/// model" box.
		/// </summary>
		private async void loadStl(string path)
			{
			try
				{
				await loadModel(path);
				}
			catch (Exception ex)
				{
				modelLoadError(ex);
				}
			}
		/// Tries to load a Solus job or scene
		private async void loadSolusFile(string path)
			{
			// A .solus file yields either Layers or a scene, and the result type decides what
			// follows. newVm lives outside the try, so the layers view is activated only after the
			// using-declared progress operation has been disposed at the end of the try block.
			object newVm = null;
			try
				{
				object result;
				using var op = await withProgress("loading a file…");
				using (IoC.Get<iRenderThread>().freeze())
					{
					Action<double> actProgress = p => Execute.BeginOnUIThread(() => op.operation.setProgress(p));
					// Loaded on a worker under the render freeze; progress is posted to the UI
					// thread as in actMergeScene.
					result = await Task.Run(() => renderView.loadSolusFile(path, actProgress));
					}

				// If new Layers, show them.
				// If a scene, refresh the view
				if (result is Layers layers)
					{
					newVm = new LayersViewModel(layers, loaded: true);
					}
				else
					{
					// The old scene's kept support points describe none of the new one.
					SupportsRestoreController.drop();
					sliceVm.recalcBounds();
					// Only scenes are added to recentScenes; a Layers result leaves the list
					// unchanged.
					recentScenes.add(path);
					menuEditClearEnabled = renderView.ModelsCount > 0;
					NotifyOfPropertyChange(() => menuEditClearEnabled);
					setTitle(Path.GetFileNameWithoutExtension(path));
					}

				}
			catch (Exception ex)
				{
				reportError(ex, "Unable to load the solus file.");
				// Removal happens without asking, unlike openRecentFile. This applies to any
				// failing path, the autosave file included.
				recentScenes.remove(path);
				}
			if (newVm != null) ActivateItemAsync(newVm);
			}
		#endregion
		#region Menu File / Autosaved scene
		/// Tells whether Solus may restore autosaved scene.
		/// NOTE: if won’t try to load the scene – it may be old or from a different Solus version
		public bool menuLoadAutosaveEnabled
			{
			get
				{
				// Re-evaluated whenever the binding refreshes, which AutosavedMessage triggers.
				return File.Exists(AppSettings.autosave());
				}
			}
		async Task IHandle<AutosavedMessage>.HandleAsync(AutosavedMessage message, CancellationToken ct)
			{
			// Raising the notification makes the menu item recheck File.Exists after each
			// autosave.
			NotifyOfPropertyChange(() => menuLoadAutosaveEnabled);
			}
		public void actOpenAutosave()
			{
			// Goes through the normal scene path, so a failure also removes the autosave path from
			// recentScenes.
			loadSolusFile(AppSettings.autosave());
			}
		#endregion
		#region Right-click menu
		/// if updateView is false, you’ll need to sliceVm.recalcBounds + refresh UI + Render thread itself
		internal async Task<bool> Paste(Union2<Model, string>[] arr, bool updateView = true)
			{
			// Empty input returns false without touching the view.
			if (arr.Length == 0) return false;

			iWELLEVIOApp app = IoC.Get<iWELLEVIOApp>();
			bool any = false;
			foreach (var union in arr)
				{
				Model model;
				if (union.is1)
					{
					// Native object
					if (!tryAddModel(union.get1.nativeObject, out model))
						break;
					using (SupportsRestoreController.preserveSupportPoints())
						{
						// Restores the copied state before auto-positioning, with both steps
						// inside the support-point preservation scope.
						model.restorePartialState(union.get1.state);
						renderView.AutoPositionModel(model);
						}
					}
				else
					{
					// Filename
					string path = union.get2;
					iModel imodel = null;
					string progressString = string.Format("loading {0}, please wait…", Path.GetFileName(path));
					try
						{
						// Unlike loadModel, no render freeze is held while this file loads.
						using (var op = await withProgress(progressString))
							await Task.Run(() =>
							{
								imodel = api.loadModel(app, path, op.operation.setProgress);
							});
						if (!tryAddModel(imodel, out model))
							break;
						using (SupportsRestoreController.preserveSupportPoints())
							{
							DefaultTransform.setDefaulTransform(model);
							renderView.AutoPositionModel(model);
							}
						recentFiles.add(path);
						}
					catch (Exception ex)
						{
						modelLoadError(ex);
						// continue skips the any = true below, so a file that failed to load does
						// not count as pasted.
						continue;
						}
					}
				any = true;
				}
			if (!any) return false;

			if (updateView)
				{
				sliceVm.recalcBounds();
				menuEditClearEnabled = true;
				NotifyOfPropertyChange(() => menuEditClearEnabled);
				renderWindow.renderElement.Focus();
				IoC.Get<iRenderThread>().requestRender();
			}
			return true;
			}
		/// <summary>
		/// Runs synchronously even though it returns a Task. It adds a second instance of orig's
		/// native object, copies orig's state and positions the copy. When saved support points
		/// await restore, orig's points are cloned from its stencil value to the new model's. No
		/// undo entry is pushed here.
		/// </summary>
		internal Task Duplicate(Model orig)
			{
			if (!tryAddModel(orig.nativeObject, out var model))
				return Task.CompletedTask;
			using (SupportsRestoreController.preserveSupportPoints())
				{
				model.restorePartialState(orig.state);
				renderView.AutoPositionModel(model);
				}
			sliceVm.recalcBounds();
			menuEditClearEnabled = true;
			NotifyOfPropertyChange(() => menuEditClearEnabled);

			// Duplicate supports
			if (SupportsRestoreController.needRestore)
				{
				// The cloned buffer replaces the saved one. If the clone reports a translation,
				// the new model is raised to the configured base clearance on Z.
				var copy = api.cloneModelsSupportPoints(SupportsRestoreController.savedPoints, orig.stencilValue, model.stencilValue, out var wasTranslated);
				if (wasTranslated)
					model.controller.translateToZ(XmlConfig.instance.supports.preprocess.mmBaseClearance);
				SupportsRestoreController.reset(copy);
				}

			renderWindow.renderElement.Focus();
			RefreshSlicePreview.publishOnUIThread();
			IoC.Get<iRenderThread>().requestRender();
			return Task.CompletedTask;
			}

		/// <summary>
		/// Pastes the droppable model files, then separately starts loading the first existing
		/// .solus file. Undo is pushed only when undo is true and something was pasted.
		/// loadSolusFile is async void and is not awaited, so this method can return before the
		/// scene finishes loading.
		/// </summary>
		public async Task handleDroppedFiles(string[] files, bool undo)
			{
			if (await Paste(copyPaste.getDroppedModels(files)))
				if (undo) UndoStack.push();

			// Example: for a.stl, b.SOLUS and c.solus, only b.SOLUS is loaded as a scene, provided
			// it exists; c.solus is ignored.
			var file = files.Where(f => Path.GetExtension(f).ToLowerInvariant() == ".solus")
							 .Where(f => File.Exists(f)).FirstOrDefault();
			if (file == null) return;

			// load solus
			loadSolusFile(file);
			}
		#endregion

		/// <summary>
		/// Interface entry that adds one file and returns the new model's id. It does no default
		/// transform, positioning, recent-file update, view refresh or undo push. An exception from
		/// adding a native copy propagates, while a failure on the file path is reported and
		/// returns IntPtr.Zero.
		/// </summary>
		async Task<IntPtr> iMainWindowVM.loadModel(string file)
			{
			// First() throws if getDroppedModels yields nothing for the file.
			var tuple = copyPaste.getDroppedModels(new string[] { file }).First();
			if (tuple.is1)
				{
				var model = renderView.AddModel(tuple.get1.nativeObject);
				return model.id;
				}
			// Filename
			string path = tuple.get2;
			iModel imodel = null;
			string progressString = string.Format("loading {0}, please wait…", Path.GetFileName(path));
			try
				{
				using (var op = await withProgress(progressString))
					await Task.Run(() =>
					{
							iWELLEVIOApp app = IoC.Get<iWELLEVIOApp>();
							imodel = api.loadModel(app, path, op.operation.setProgress);
					});
				var model = renderView.AddModel(imodel);
				return model.id;
				}
			 catch (Exception ex)
				{
				modelLoadError(ex);
				return IntPtr.Zero;
				}
			}
		//
		// Menu File / Save
		//
		public async void menuFileSaveScene()
			{
			var sfd = new Microsoft.Win32.SaveFileDialog();
			sfd.Filter = "Dallano scenes (*.solus)|*.solus";
			sfd.Title = "Save scene";
			bool? result = sfd.ShowDialog(window);
			if (result != true) return;
			try
				{
				using var op = await withProgress("Saving scene, please wait…");
				string path = sfd.FileName;
				await Task.Run(() => IoC.Get<RenderView>().saveScene(path, op.operation.setProgress));
				setTitle(Path.GetFileNameWithoutExtension(path));
				recentScenes.add(path);
				}
			catch (Exception ex)
				{
                Logger.logError(ex, "MainWindowViewModel.menuFileSaveScene");    
                reportError(ex, "Unable to save the model");
				}
			}
		//
		// Menu Debug
		//
		public void dbgSaveSlice()
			{
			// Renders the slice at the slider's current Z into an in-memory stream before asking
			// for a destination, so cancelling the dialog discards the data. The stream is rewound
			// before copying because writing left its position at the end.
			try
				{
				double sliceZ = this.sliceVm.sliderValue;
				// Fill memory stream
				using (var ms = new StreamForWrite())
					{
					var view = IoC.Get<RenderView>();
					view.ShowSlice((float)sliceZ, false, ms);
					// Show dialog!
					var sfd = new SaveFileDialog();
					sfd.Filter = "Scalable Vector Graphics files (*.svg)|*.svg";
					sfd.Title = "Save slice debug data";
					bool? result = sfd.ShowDialog(window);
					if (result != true) return;
					ms.BaseStream.Seek(0, SeekOrigin.Begin);
					using (var fs = new FileStream(sfd.FileName, FileMode.Create, FileAccess.Write))
						{
						ms.BaseStream.CopyTo(fs);
						fs.Close();
						}
					}
				}
			catch (Exception ex)
				{
				MessageBox.Show(GetView() as Window,
					"Failed." + "\n" + ExceptionHandler.errorMessage(ex));
				}

			}
		/// <summary>
		/// Sets the slider's raw value directly and shows how long that took.
		/// </summary>
		public void dbgSliceBug()
			{
			//
			// Set Z to -0.8027045726776123 and recalc bounds - we have a severe bug that freezes our UI
			// for tens of seconds
			//
			double z = -0.8027045726776123;
			TimeSpan span = sliceVm.dbgSetRawValue(z);
			string msg = string.Format("Elapsed: {0} ms", span.TotalMilliseconds);

			MiscUtils.showError(this, msg, "Debug");
			}
		//
		// Menu File
		//
		public void menuFileExit()
			{
			// Requests closing through the conductor; the returned task is not awaited.
			this.TryCloseAsync();
			}

		//
		// Menu Edit
		//
		public bool menuEditClearEnabled { get; private set; }
		/// <summary>
		/// Empties the scene and resets everything that depends on it: selection, slice preview,
		/// saved support points, Clear state and title. It then records the empty scene as an undo
		/// entry.
		/// </summary>
		public void menuEditClear()
			{
			ModelSelected.clear();
			renderView.RemoveAllModels();
			renderView.HideSlicePreview();
			menuEditClearEnabled = false;
			NotifyOfPropertyChange(() => menuEditClearEnabled);
			SupportsRestoreController.drop();
			IoC.Get<iRenderThread>().requestRender();
			sliceVm.recalcBounds();
			UndoStack.push();
			setTitle(null);
			}
		public void menuEditDelete()
			{
			// With one model or none left, deleting is the same as clearing, so title, preview and
			// saved points reset the same way.
			if (renderView.ModelsCount <= 1)
				{
				menuEditClear();
				return;
				}

			sliceVm.recalcBounds();
			Model model = IoC.Get<iSelectionController>().selectedModel;
			if (model == null) return;

			// Captured before RemoveModel and used afterwards to prune that model's points from
			// the pending buffer. A null result from the prune drops the buffer entirely.
			var stencilValue = model.stencilValue;
			menuEditClearEnabled = renderView.RemoveModel(model) != null;
			if (SupportsRestoreController.needRestore)
				{
				var buff = SupportsRestoreController.savedPoints;
				buff = api.deleteModelsSupportPoints(buff, stencilValue);
				if (buff != null) SupportsRestoreController.reset(buff);
				else SupportsRestoreController.drop();
				}
			NotifyOfPropertyChange(() => menuEditClearEnabled);
			IoC.Get<iRenderThread>().requestRender();
			sliceVm.recalcBounds();
			UndoStack.push();
			}
		public void menuViewReset()
			{
			viewController.reset();
			}
		public void menuHelpAbout()
			{
			ActivateItemAsync(new AboutViewModel());
			}
		public void menuHelpControls()
			{
			ActivateItemAsync(new HelpControlsViewModel());
			}
		/// <summary>
		/// A single LogViewModel is created lazily and reused. If its window is already open, it is
		/// brought to the front instead of opening a second one.
		/// </summary>
		public void menuViewLog()
			{
			if (m_log == null)
				m_log = new LogViewModel("Diagnostic Log");
			if ((m_log.GetView() as Window) is Window window)
				{
				window.Activate();
				return;
				}
			IoC.Get<IWindowManager>().ShowWindow(m_log);
			}
		public string versionString
			{
			get
				{
				Version ver = Assembly.GetExecutingAssembly().GetName().Version;
				return "version " + ver.ToString();
				}
			}
		/// <summary>
		/// Replaces the static overlay settings shared by all instances. The two visibility
		/// properties read them on each get, but no change notification is raised here.
		/// </summary>
		public static void initOverlays(XmlConfig.DebugOverlays ovr)
			{
			overlays = ovr;
			}
		public Visibility visFpsOverlay { get { return MiscUtils.visible(overlays.fps); } }
		public Visibility visStatusOverlay { get { return MiscUtils.visible(overlays.status); } }
		//
		// Menu File / Slicing...
		//
		public async void menuFileSlicing()
			{
			// start returns null when slicing does not begin. The slicing popup stays active while
			// its task is awaited, and the layers view is activated only after the popup is
			// closed.
			try
				{
				// Slicing (view is modal)
				SliceProgressViewModel vm = SliceProgressViewModel.start(window);
				if (vm == null) return;
				LayersViewModel newVm;
				using (withPopup(vm))
					{
					newVm = new LayersViewModel(new Layers((iLayers)await vm.Task), false);
					}
				ActivateItemAsync(newVm);
				}
			catch (Exception ex)
				{
				StringBuilder sb = new StringBuilder();
				sb.AppendLine("Slicing failed.");
				sb.AppendLine(ExceptionHandler.errorMessage(ex));
				MessageBox.Show(window, sb.ToString(), "DallaNo", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		//
		// Menu Edit / Preferences...
		//
		public void menuEditPrefs()
			{
			var pvm = new SettingsViewModel();
			this.ActivateItemAsync(pvm);
			}
		public void menuHardwareTest()
			{
			var htvm = new HardwareTestViewModel();
			this.ActivateItemAsync(htvm);
			}
		/// <summary>
		/// Closes the view that requested printing, if one is given, then keeps a PrintViewModel
		/// active for as long as print() runs.
		/// </summary>
		async Task IHandle<PrintMessage>.HandleAsync(PrintMessage message, CancellationToken ct)
			{
			// Close the slice operation
			if (message.vmToDeactivate != null)
				DeactivateItemAsync(message.vmToDeactivate, close: true);

			PrintViewModel vm = new PrintViewModel(message.layers);
			using (withPopup(vm))
				await vm.print();
			}
		//
		// Menu Edit / Machine Profile...
		//
		public void menuEditProfile()
			{
			ProfileViewModel vm = new ProfileViewModel();
			this.ActivateItemAsync(vm);
			}
		public void menuEditProfile2()
			{
			Profile3ViewModel vm = new Profile3ViewModel();
			this.ActivateItemAsync(vm);
			}

		//
		// Undo / Redo
		//
		private void refreshView()
			{
			sliceVm.recalcBounds();
			menuEditClearEnabled = renderView.ModelsCount > 0;
			NotifyOfPropertyChange(() => menuEditClearEnabled);
			renderWindow.renderElement.Focus();
			IoC.Get<iRenderThread>().requestRender();
			}
		public async void Undo()
			{
			// The progress popup is disposed before refreshView runs.
			using (await withProgress("undo"))
				await undoRedo.undoImpl();
			refreshView();
			}
		public async void Redo()
			{
			using (await withProgress("redo"))
				await undoRedo.redoImpl();
			refreshView();
			}

		//
		// Print wizard
		//
		public Visibility vis3DContent { get; private set; }
		/// <summary>
		/// Hides the 3D content and disables Clear for the lifetime of the returned handle. The
		/// Clear state is captured now, so disposing re-enables Clear only if it was enabled
		/// before; visibility is always set back to Visible.
		/// </summary>
		private IDisposable hide3D()
			{
			vis3DContent = Visibility.Collapsed;
			NotifyOfPropertyChange(() => vis3DContent);

			bool wasClearEnabled = menuEditClearEnabled;
			if (menuEditClearEnabled)
				{
				menuEditClearEnabled = false;
				NotifyOfPropertyChange(() => menuEditClearEnabled);
				}

			return new ActionOnDispose(() =>
				{
				// Restore visibility
				vis3DContent = Visibility.Visible;
				NotifyOfPropertyChange(() => vis3DContent);
				if (wasClearEnabled)
					{
					menuEditClearEnabled = true;
					NotifyOfPropertyChange(() => menuEditClearEnabled);
					}
				});
			}
		/// <summary>
		/// Refuses to start while saved support points still await restore. Otherwise the wizard is
		/// initialized under an indeterminate progress popup and run with the 3D view hidden. When
		/// the wizard task ends or fails, the 3D view is restored first and the wizard is then
		/// closed.
		/// </summary>
		public async void menuFileSlicingWizard()
			{
			if (SupportsRestoreController.needRestore)
				{
				MiscUtils.showMessageBox(
					this,
					"There’re supports in this scene but no support meshes.\r\n" +
					"Please, close this message box, press the red “Restore” button, and wait for the meshes to be re-created.",
					"Unable to print",
					MessageBoxButton.OK, MessageBoxImage.Information);                          
				return;
				}
			Logger.Info("Starting the print wizard");
			WizardViewModel vm = null;

			try
				{
				using (hide3D())
					{
					using (await withProgress("initializing the wizard, please wait…", isIndeterminate: true))
						vm = await WizardViewModel.start(GetView() as Window);

					Logger.Info("Print wizard initialized OK");
					ActivateItemAsync(vm);
					await vm.Task;
					}
				}
			catch (Exception ex)
				{
				Logger.logError(ex, "Printing failed");
				StringBuilder sb = new StringBuilder();
				sb.AppendLine("Printing failed.");
				sb.AppendLine(ExceptionHandler.errorMessage(ex));
				MessageBox.Show(window, sb.ToString(), "DallaNo", MessageBoxButton.OK, MessageBoxImage.Error);
				}

			// vm is still null when WizardViewModel.start threw, so there is nothing to
			// deactivate.
			if (vm != null) DeactivateItemAsync(vm, close: true);
			}
		//
		// Menu Edit/Open profiles folder
		//
		public void menuEditProfilesFolder()
			{
			string path = AppSettings.dirUserProfiles();
			// The folder is created on first use; UseShellExecute lets the shell open a directory
			// path.
			if (!Directory.Exists(path)) Directory.CreateDirectory(path);
			Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
			}
		/// <summary>
		/// Decides whether exit may proceed. A developer flag on one specific machine skips all
		/// prompts, and a running wizard asks with a warning. Otherwise an empty scene closes
		/// without asking and a non-empty one asks for confirmation.
		/// </summary>
		public bool shouldClose()
			{
			// Special protection for dev machines to close app without modals
			if (CommandLine.developer && Environment.MachineName == "devbox.example")
				return true;

			if (ActiveItem is WizardViewModel)
				{
				return MessageBoxResult.Yes ==
					MiscUtils.showConfirmation(this,"Printing is in progress!\nAre you sure you want to exit?", MessageBoxButton.YesNo, MessageBoxImage.Warning);
				}

			// Clear being disabled stands for an empty scene here. hide3D disables it during the
			// wizard, but that case has already returned above.
			if (!menuEditClearEnabled) return true;
			return MessageBoxResult.Yes ==
				MiscUtils.showConfirmation(this, "Are you sure you want to exit?", MessageBoxButton.YesNo, MessageBoxImage.Question);
			}
		public void menuUpgradeLicense()
			{
			var vm = new LicenseUpgradeViewModel();
			// Don't pass current window as the owner: open Licensing Wizard in the center of the desktop
			IoC.Get<IWindowManager>().ShowDialog(vm);
			}
		public void dbgLicensingInfo()
			{
			var sb = new StringBuilder();
			// Status, licensee when set, and both machine ID forms; the last line uses
			// AppendFormat, so it has no trailing newline.
			sb.appendLine("Status: {0}", MiscUtils.getAttributeDescription(Registration.licenseStatus));
			if (Registration.licensedTo.notEmpty())
				sb.appendLine("Registered to: {0}", Registration.licensedTo);
			sb.appendLine("Product ID v1: {0}", MachineID.instance.v1);
			sb.AppendFormat("Product ID v2: {0}", MachineID.instance.v2);

			MiscUtils.showMessageBox(this, sb.ToString(), "Licensing info",
				MessageBoxButton.OK, MessageBoxImage.Information);
			}
		//
		// Warning string
		//
		public string warningMessage { get; private set; }
		public Visibility visWarning { get { return warningMessage.notEmpty().visible(); } }
		private void setWarningMessage(string msg)
			{
			// An unchanged string raises no notifications. visWarning is notified together with
			// warningMessage because it is derived from it.
			if (warningMessage == msg) return;
			warningMessage = msg;
			NotifyOfPropertyChange(() => warningMessage);
			NotifyOfPropertyChange(() => visWarning);
			}
		public void updateWarning()
			{
			// Called when the view loads; any later re-check has to call it again.
			if (Settings.instance.hasOldDistortion)
				setWarningMessage("Please go to File / Setup, press “Project grid”, and adjust distortion compensation.");
			else setWarningMessage(null);
			}
		// Open help window
		public void menuHelpDisplays()
			{
			try
				{
				var vm = new HelpDisplaysViewModel();
				ActivateItemAsync(vm);
				}
			catch (Exception ex)
				{
				MiscUtils.showError(this, ex);
				ActivateItemAsync(null);
				}
			}
		//
		// Title
		//
		private void setTitle(string name = null)
			{
			// A null or empty name restores the product title, with the version appended for beta
			// builds. Any other name is shown before the product name, so "bracket" gives "bracket
			// - DallaNo".
			if (string.IsNullOrEmpty(name))
				{
				if (MiscUtils.isBetaVersion())
					{
					// No unique per-scene name so far – but beta userss still see version number.
					DisplayName = "DallaNo beta version " + MiscUtils.appVersionString();
					}
				else DisplayName = "DallaNo";
				return;
				}

			DisplayName = name + " - DallaNo";
			NotifyOfPropertyChange(() => DisplayName);
			}
		//
		// Unsupported detection
		//
		private void reportAllSupported(RenderView view)
			{
			// The box is modal, so ShowUnsupported(null) runs only after the user dismisses it.
			MessageBox.Show(window, "The models are fully supported.",
				"Unsupported Detection", MessageBoxButton.OK, MessageBoxImage.Information);
			view.ShowUnsupported(null);
			}
		public async void menuVisualizeUnsupported()
			{
			// Existing supports are flushed first, then detection runs without raising models. A
			// null result set is reported as fully supported.
			try
				{
				using var op = await withProgress("detecting unsupported features…");

				var view = IoC.Get<RenderView>();
				view.flushSupports();

				iUnsupportedSet set = await view.FindUnsupportedAsync(op.operation.setProgress, raiseModels: false);
				if (set == null) reportAllSupported(view);
				}
			catch (Exception ex)
				{
				reportError(ex, "Unable to detecting unsupported features.");
				}
			}
		//
		// Menu Supports/Generate Supports
		//
		public async void menuGenerateSupports()
			{
			try
				{
				using var op = await withProgress("generating supports…");
					
				var view = IoC.Get<RenderView>();
				// Manual supports are saved before detection and appended after the automatic ones
				// are built, so automatic generation keeps them.
				MemoryStream preservedPoints = view.saveManualSupports();

				double findShare = 0.55;
				// Progress is split at findShare: detection reports toward 0.55 through
				// setProgressTo, and building continues from there through setProgressFrom.
				await view.FindUnsupportedAsync(val => op.operation.setProgressTo(findShare, val), true);

				// Checks lastUnsupportedSet rather than a returned value. When it is null, the
				// method ends without building supports or pushing an undo entry.
				if (view.lastUnsupportedSet == null)
					{
					reportAllSupported(view);
					return;
					}

				await view.BuildSupportsAsync(val => op.operation.setProgressFrom(findShare, val));
				if (preservedPoints != null)
					view.loadSupportPoints(preservedPoints, eLoadSupportFlags.Append);

				view.ShowSupports();
				// Points kept of earlier supports, or saved as the models were raised, are not these.
				SupportsRestoreController.drop();

				sliceVm.recalcBounds();
				UndoStack.push();
				}
			catch (Exception ex)
				{
				reportError(ex, "Unable to generate supports.");
				}
			}
		//
		// Support menu
		public async Task<bool> prepareManualSupports()
			{
			// Returns false when an earlier detection result already exists, and true after
			// running a fresh detection with models raised.
			var view = IoC.Get<RenderView>();
			if (view.lastUnsupportedSet != null) return false; // do not need to recalc unsupported
															   // Not enough to just pick it up - we want it to be detected
			using (var op = await withProgress("preparing manual support mode…"))
				await view.FindUnsupportedAsync(op.operation.setProgress, true);
			return true;
			}
		public void menuClearSupports()
			{
			var view = IoC.Get<RenderView>();
			// With neither a detection result nor supports, it returns without pushing an undo
			// entry.
			if (view.lastUnsupportedSet == null && view.supports == null)
				return; // Nothing to clear

			view.flushSupports();
			UndoStack.push();
			SupportsRestoreController.drop(); // But do not invalidate unsupported!
			IoC.Get<iRenderThread>().requestRender();
			}
		public async Task<bool> restoreSupportsFromPoints(byte[] buff)
			{
			// An empty buffer returns false. Otherwise detection runs first, then the points load
			// with no flags. Render and slice-preview refreshes happen only on success, and any
			// exception is shown and returns false.
			if (buff.isEmpty()) return false;

			var view = IoC.Get<RenderView>();
			try
				{
				using (var op = await withProgress("Restoring supports…"))
					{
					// This is required, otherwise we will be effectively replacing support points.
					await view.FindUnsupportedAsync(op.operation.setProgress, raiseModels: false);

					// Load points but do not filter: should have the same scene
					using (var stream = buff.readStream())
						view.loadSupportPoints(stream, eLoadSupportFlags.None);
					}

				IoC.Get<iRenderThread>().requestRender();
				RefreshSlicePreview.publishOnUIThread();
				return true;
				}
			catch (Exception ex)
				{
				MiscUtils.showError(this, ex);
				}
			return false;
			}
		}
	}
