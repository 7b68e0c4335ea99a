/*
 * View models for the profile, settings and projector adjustment dialogs, plus the nav bar profile
 * button, all of which read from and write back to the shared Settings.instance object.
 * Profile3ViewModel lets the user select, create, reset, delete and apply print profiles: it saves
 * profile XML files, updates the active profile path and xy resolution in Settings, and publishes
 * a ProfileChangedMessage. ProfileButtonViewModel handles that message, along with model events,
 * to refresh the shown profile name, resolution and a print time estimate that is computed on a
 * short timer. The other screens copy settings into bindable properties when built and write them
 * back and save on OK.
 */
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using DallaNo.Print;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using Point = DallaNo.Interop.Vector3D;

namespace DallaNo.ViewModels
{
	class Profile3ViewModel : Profile3EditorViewModel
	{
		/// <summary>
		/// Hooks every editor entry's change event, loads the profile list and selects the item
		/// that reports itself selected. First throws if no item does. Because the backing field
		/// starts out null, that assignment runs the full setter, which also fills the editor
		/// values.
		/// </summary>
		public Profile3ViewModel()
		{
			foreach (var entry in allEntries)
			{
				entry.evtChanged += () => entryChanged();
			}

			profiles = new ObservableCollection<ProfileItemVM> (ProfilesIO.all());
			selectedProfile = profiles.First(vm => vm.isSelected());
			selectedProfile.ensureLoaded();

			// The xy resolution and layer height at dialog start are kept so Apply can tell
			// whether supports must react to a resolution change.
			startedXyRez = Settings.instance.printProfile.xyRes;
			startedLayerMicron = Settings.instance.printProfile.profile.misc.layerMicrons;


			// In the designer there is no selection logic, so both buttons are enabled for
			// preview.
			if (Execute.InDesignMode)
			{
				CanReset = true;
				CanDeleteProfile = true;
			}
		}

		private readonly ePrinterResolution startedXyRez;
		private readonly int startedLayerMicron;

		public ObservableCollection<ProfileItemVM> profiles { get; private set; }

		private ProfileItemVM m_selectedProfile;
		/// <summary>
		/// Assigning the same item does nothing. Assigning null only disables Reset and Delete. Any
		/// other item is loaded, copied into the editor by resetToProfile, and then the buttons are
		/// enabled by kind: Reset only for BuiltinModified, Delete only for User.
		/// </summary>
		public override ProfileItemVM selectedProfile
		{
			get { return m_selectedProfile; }
			set
			{
				if (value == m_selectedProfile)
					return;

				m_selectedProfile = value;
				if (value == null)
				{
					setCanReset(false);
					setCanDelete(false);
					return;
				}
				m_selectedProfile.ensureLoaded();

				resetToProfile();
				entryChanged();
				xyValuesChanged();

				setCanReset(m_selectedProfile.kind == eProfileKind.BuiltinModified);
				setCanDelete(m_selectedProfile.kind == eProfileKind.User);
			}
		}

		/// <summary>
		/// In this class updateOkEnabled has an empty override, so the null check is the only thing
		/// this call does here.
		/// </summary>
		private void entryChanged()
		{
			if (m_selectedProfile == null)
				return;

			updateOkEnabled();
		}


		/// <summary>
		/// Raises the change notification only when the value actually changes. setCanDelete works
		/// the same way.
		/// </summary>
		private void setCanReset(bool a)
		{
			if (a == CanReset)
				return;

			CanReset = a;
			NotifyOfPropertyChange(() => CanReset);
		}

		private void setCanDelete(bool a)
		{
			if (a == CanDeleteProfile)
				return;

			CanDeleteProfile = a;
			NotifyOfPropertyChange(() => CanDeleteProfile);
		}

		public bool CanReset { get; private set; }
		/// <summary>
		/// Works only on a user-modified built-in. The current layer thickness is read before the
		/// selection changes, because the setter's resetToProfile overwrites it. The item is then
		/// restored if the built-in offers the same thickness.
		/// </summary>
		public void Reset()
		{
			if (selectedProfile.kind != eProfileKind.BuiltinModified)
			{
				MiscUtils.showError(this, "Can only reset system profiles that were modified by user", "operation failed", MessageBoxImage.Warning);
				return;
			}

			int layerThicknessToRetainIfPossible = layerThickness.value;

			//delete the .xml, set selection back to built-in
			var builtin = m_selectedProfile.original;

			// Deleting the modified XML makes the built-in item stored in original the entry that
			// stays in use.
			File.Delete(m_selectedProfile.path);

			// change selection so that we can force a re-load ...
			int index = profiles.IndexOf(m_selectedProfile);
			// Replacing the item in place keeps its position in the list. Assigning
			// selectedProfile then runs the setter, which reloads the editor from the built-in.
			profiles[index] = builtin;
			selectedProfile = builtin;
			NotifyOfPropertyChange(() => selectedProfile);

			// Stores the built-in's path as active and publishes the change so other views update.
			saveActiveProfilePath();
			if (layerThickness.items.Contains(layerThicknessToRetainIfPossible))
				layerThickness.reset(layerThicknessToRetainIfPossible);
		}


		public bool CanDeleteProfile { get; private set; }
		/// <summary>
		/// Works only on User profiles. After removal, the item now at the same index is selected,
		/// or the one before it if the removed item was last. For example, deleting index 2 of 3
		/// leaves Count 2, so index 1 is chosen.
		/// </summary>
		public void DeleteProfile()
		{
			if (selectedProfile.kind != eProfileKind.User)
			{
				MiscUtils.showError(this, "Can only delete user profiles", "operation failed", MessageBoxImage.Warning);
				return;
			}

			// delete the .xml and remove the element from the list, which causes the selection to change automatically

			File.Delete(m_selectedProfile.path);
			int index = profiles.IndexOf(m_selectedProfile);
			profiles.Remove(m_selectedProfile);
			ProfileItemVM next = null;
			if (index < profiles.Count)
				next = profiles[index];
			else
				next = profiles[index - 1];

			selectedProfile = next;
			NotifyOfPropertyChange(() => selectedProfile);
		}


		/// <summary>
		/// The name is made safe for the file system, given an .xml extension and placed in the
		/// user profiles folder.
		/// </summary>
		private static string profilePath(string name)
		{
			string fileName = SafeFileNames.file(name) + ".xml";
			return Path.Combine(AppSettings.dirUserProfiles(), fileName);
		}

		/// <summary>
		/// Settings are written to disk only when the selected path or the chosen xy resolution
		/// differ from the stored ones. The profile object is always assigned and the change
		/// message is always published. Returns true when Settings was saved.
		/// </summary>
		private bool saveActiveProfilePath()
		{
			bool keepPath = MiscUtils.isEqual(m_selectedProfile.path, Settings.instance.printProfile.path);
			bool keepXy = xyValues.profileValue.value == Settings.instance.printProfile.xyRes;
			bool keep = keepPath && keepXy;

			if (!keep)
			{
				Settings.instance.printProfile.path = m_selectedProfile.path;
				Settings.instance.printProfile.xyRes = xyValues.profileValue.value;
				Settings.instance.save();
			}
			//since no way to convert from layerThickness to xyRes, force the sync
			Settings.instance.printProfile.profile = m_selectedProfile.profile;

			ProfileChangedMessage.publish(m_selectedProfile.path, m_selectedProfile.profile);
			return !keep;
		}

		/// <summary>
		/// Nothing happens unless the dialog returns true, so a false or null result cancels. The
		/// new profile starts from the default built-in and gets its path from the entered name. No
		/// file is written until Apply.
		/// </summary>
		public void NewProfile()
		{
			var vm = new ProfileNewPopupViewModel(profiles);
			var wm = IoC.Get<IWindowManager>();
			var result = wm.ShowDialog(vm);
			if (result != true)
				return;

			// input is validated, because OK button is disabled otherwise. the profile name does not exist yet.
			var builtin = ProfilesIO.findDefaultBuiltin(profiles);
			builtin.ensureLoaded();
			var newProfile = new Profile(builtin.profile);

			var path = profilePath(vm.profileName);
			// The backing field is set directly rather than through the setter, so the notify and
			// resetToProfile calls below do the setter's work here.
			m_selectedProfile = new ProfileItemVM(path, eProfileKind.User, newProfile);
			profiles.Add(m_selectedProfile);
			NotifyOfPropertyChange(() => selectedProfile);


			// fill in the values.
			resetToProfile();

			// The flag makes isDirty report true until Apply clears it, even if no value was
			// edited.
			m_bNewProfile = true;
			setCanReset(false);
			setCanDelete(true);
			updateOkEnabled();
		}

		private bool m_bNewProfile;

		/// <summary>
		/// Puts the work area size back to the stored xy resolution before closing without saving.
		/// </summary>
		public void Cancel()
		{
			updateWorkAreaSize(Settings.instance.printProfile.xyRes);
			TryCloseAsync(false);
		}

		public void OK()
		{
			// save the selected profile path after all

			Apply();
			TryCloseAsync(true);
		}

		protected override void updateOkEnabled() { }

		/// <summary>
		/// Dirty when the base editor has changes, when a new profile is pending, or when the
		/// selected profile is not the one stored as active in Settings.
		/// </summary>
		protected override bool isDirty()
		{
			if (base.isDirty())
				return true;

			if (m_bNewProfile)
				return true;

			if (m_selectedProfile != null
				&& Settings.instance.printProfile != null
				&& !MiscUtils.isEqual(m_selectedProfile.path, Settings.instance.printProfile.path))
			{
				return true;
			}

			return false;
		}

		public bool CanOK { get { return CanApply; } }
		public bool CanApply { get { return true; } }
		/// <summary>
		/// User and BuiltinModified profiles are written over their own file. The default kind is
		/// refused. Any other kind, meaning built-ins, is saved as a new file named after the
		/// display name and wrapped in a BuiltinModified item that replaces the built-in in the
		/// list. The path is then saved as active, and the editor is reloaded.
		/// </summary>
		public void Apply()
		{
			if (m_selectedProfile.kind == eProfileKind.User || m_selectedProfile.kind == eProfileKind.BuiltinModified)
			{
				// update and save
				saveProfile(m_selectedProfile.profile);
				m_selectedProfile.profile.save(m_selectedProfile.path);
			}
			else if (m_selectedProfile.kind == default(eProfileKind))
			{
				MiscUtils.showError(this, "Unable to save this profile", "operation failed", MessageBoxImage.Warning);
				return;
			}
			else
			{
				// do not replace the built-ins any longer; create a new user-modified profile file every time.

				// update the values from UI and save a copy of the Profile
				// under different name and store that name as the current profile active path

				var path = profilePath(m_selectedProfile.displayName);

				// A separate Profile receives the UI values, so the built-in item is not written
				// to its own path.
				var renamed = new Profile(m_selectedProfile.profile);
				saveProfile(renamed);
				renamed.save(path);

				var newItem = new ProfileItemVM(path, eProfileKind.BuiltinModified, renamed);
				// Linking the original lets Reset later swap the built-in item back in.
				newItem.setOriginal(m_selectedProfile);

				int index = profiles.IndexOf(m_selectedProfile);
				profiles[index] = newItem;
				selectedProfile = newItem;
			}

			saveActiveProfilePath();

			resetToProfile();

			m_bNewProfile = false;

			// The comparison uses values from dialog start. For example, starting at 50 microns
			// and applying 25 notifies supports on this and on every later Apply in the same
			// dialog.
			if (startedXyRez != Settings.instance.printProfile.xyRes ||
				startedLayerMicron != Settings.instance.printProfile.profile.misc.layerMicrons)
			{
				ViewControllers.SupportsRestoreController.resolutionChanged(true);
			}

			if (startedXyRez != Settings.instance.printProfile.xyRes)
				IoC.Get<MainWindowViewModel>().updateWarning();
		}
	}

	/// <summary>
	/// Display a profile ui button in the nav bar, automatically updating the displayed values
	/// </summary>
	public class ProfileButtonViewModel : PropertyChangedBase,
		IHandle<ProfileChangedMessage>
		, IHandle<ModelManipulated>
		, IHandle<ModelsChanged>
	{
		/// <summary>
		/// A single timer delays the print time estimate. Events that arrive while a tick is
		/// pending share one computation.
		/// </summary>
		private System.Windows.Threading.DispatcherTimer m_updateTimer;

		/// <summary>
		/// Fills the name and resolution from the active settings. Colors are applied without
		/// recoloring existing models, and only then is the view model subscribed to events.
		/// </summary>
		public ProfileButtonViewModel()
		{
			if (Execute.InDesignMode)
			{
				resolution = "25XY-30Z";
				profile = "BeldelinCast 1.0 - 25XY";
				estimatedPrintTime = "2 hours 5 minutes";
			}
			else
				estimatedPrintTime = "n/a";

			updateUi(Settings.instance.printProfile.path, Settings.instance.printProfile.profile);
			updateModelColors(false);

			IoC.Get<IEventAggregator>().Subscribe(this);
		}

		public string resolution { get; private set; }
		public string profile { get; private set; }

		public void actClick()
		{
			MainPanelLostFocus.publish();
			IoC.Get<MainWindowViewModel>().menuEditProfile2();
		}

		async Task IHandle<ProfileChangedMessage>.HandleAsync(ProfileChangedMessage message, CancellationToken ct)
		{
			updateUi(message.path, message.profile);
			updatePrintTime();
			updateModelColors(true);
		}

		/// <summary>
		/// The shown name is the file name without its extension, passed through
		/// SafeFileNames.display. Resolution combines the xy microns from Settings with the
		/// profile's layer microns, for example 25 and 30 giving "25XY-30Z". Each property is
		/// notified only when its text changes.
		/// </summary>
		private void updateUi(string path, Profile p)
		{
			string name = SafeFileNames.display(Path.GetFileNameWithoutExtension(path));
			if (name != profile)
			{
				profile = name;
				NotifyOfPropertyChange(() => profile);
			}

			var xyMicrons = Settings.instance.printProfile.xyRes.approxMicrons();
			var zMicrons = p.misc.layerMicrons;
			string newResolution = string.Format("{0}XY-{1}Z", xyMicrons, zMicrons);
			if (newResolution != resolution)
			{
				resolution = newResolution;
				NotifyOfPropertyChange(() => resolution);
			}
		}

		public string estimatedPrintTime { get; private set; }

		async Task IHandle<ModelManipulated>.HandleAsync(ModelManipulated message, CancellationToken ct)
		{
			updatePrintTime();
		}

		async Task IHandle<ModelsChanged>.HandleAsync(ModelsChanged message, CancellationToken ct)
		{
			updatePrintTime();
		}

		/// <summary>
		/// The timer is created on first use. Each call starts it, and the estimate runs on a later
		/// tick.
		/// </summary>
		private void updatePrintTime()
		{
			if (m_updateTimer == null)
			{
				m_updateTimer = new System.Windows.Threading.DispatcherTimer();
				m_updateTimer.Interval = TimeSpan.FromMilliseconds(100);
				m_updateTimer.Tick += updatePrintTimeImpl;
			}

			m_updateTimer.Start();
		}

		/// <summary>
		/// Stopping the timer first makes each start produce one estimate. Below one hour, minutes
		/// are rounded up, so 45.2 minutes shows "46 minutes". Otherwise whole hours and the
		/// minutes component are shown, so 2 h 5 min 40 s gives 2 hours and 5 minutes.
		/// </summary>
		private void updatePrintTimeImpl(object sender, EventArgs e)
		{
			m_updateTimer.Stop();

			var view = IoC.Get<Interop.RenderView>();
			var est = PrintTimeEstimate.estimate(view.GetHeightFromBuildPlate(), Settings.instance.printProfile.profile);

			if (est < TimeSpan.FromHours(1))
				estimatedPrintTime = string.Format("{0} minutes", Math.Ceiling(est.TotalMinutes));
			else
			{
				var hours = (int)est.TotalHours;
				estimatedPrintTime = string.Format("{0} {1}", MiscUtils.pluralString(hours, "hour"), MiscUtils.pluralString(est.Minutes, "minute"));
			}

			NotifyOfPropertyChange(() => estimatedPrintTime);
		}

		private bool hadColors = false;
		/// <summary>
		/// Skipped while no colors were ever set and none are set now. Once colors existed, a null
		/// stream is still passed when they go away. hadColors records whether the last call passed
		/// a stream.
		/// </summary>
		private void updateModelColors(bool updateModels)
		{
			var newColors = Settings.instance.printProfile.profile.modelColors;
			if (!hadColors && newColors == null)
				return;

			var stream = newColors?.read();
			var app = IoC.Get<Interop.iWELLEVIOApp>();
			app.updateModelColors(stream);

			if (updateModels)
			{
				foreach (var m in IoC.Get<Interop.RenderView>().Models())
					m.updateColor();
			}

			hadColors = stream != null;
		}
	}


	/// <summary>Unified editor for all profile settings -  the values form the old ProfilesIO and Settings classes
	/// </summary>
	class ProfileViewModel : Screen
	{
		private readonly List<ProfileEntryVM> m_entries;

		/// <summary>
		/// Entries are built from the active profile and grouped by their group property for
		/// display.
		/// </summary>
		public ProfileViewModel()
		{
			m_entries = constructAllSettings(Settings.instance.printProfile.profile);

			var lcd = new ListCollectionView(m_entries);
			lcd.GroupDescriptions.Add(new PropertyGroupDescription("group"));
			lcd.IsLiveGrouping = false; // too expensive; even if disabling FirePropertyChanged(ObservableCollection<T>)

			this.entries = lcd;
		}


		/// <summary>
		/// The order of these yields sets the order of groups and entries in the list.
		/// </summary>
		private static IEnumerable<IEnumerable<ProfileEntryVM>> allSettings(Profile src)
		{
			yield return ProfileEntryVM.miscSettings("Miscellaneous parameters", src.misc);
			yield return ProfileEntryVM.fromDictionary<eSpeedKey>("Movement speed, mm/min", src.speed, 1);
			yield return ProfileEntryVM.fromDictionary<eAbsKey>("Absolute moves, mm", src.abs, 1000);
			yield return ProfileEntryVM.fromDictionary<eRelKey>("Relative moves, mm", src.rel, 1000);
		}

		private static List<ProfileEntryVM> constructAllSettings(Profile src)
		{
			return allSettings(src).SelectMany(vm => vm).ToList();
		}


		public ListCollectionView entries { get; private set; }

		/// <summary>
		/// Each entry writes its value back first, and then the whole active profile is saved to
		/// its path.
		/// </summary>
		public void actOk()
		{
			foreach (var e in m_entries)
				e.save();

			Settings.instance.printProfile.profile.save(Settings.instance.printProfile.path);

			TryCloseAsync(true);
		}

		public void actCancel()
		{
			TryCloseAsync(false);
		}
	}


	class SettingsViewModel : Screen
	{
		static readonly ComboItemVM<int>[] s_aa;
		static readonly ComboItemVM<Point>[] s_workArea;
		static readonly ComboItemVM<Settings.eSupportDownViewStyle>[] s_supportDownView;

		/// <summary>
		/// Developer mode offers two extra anti-aliasing values. Values 1, 4, 8 and 16 appear in
		/// both lists.
		/// </summary>
		static SettingsViewModel()
		{
			s_workArea = new ComboItemVM<Point>[]
			{
				Combo.item("80 × 45", new Point(80, 45, 80)),
				Combo.item("48 × 27", new Point(48, 27, 80))
			};

			s_supportDownView = new ComboItemVM<Settings.eSupportDownViewStyle>[]
			{
				Combo.item("Complete", Settings.eSupportDownViewStyle.Normal),
				Combo.item("Opaque Tips", Settings.eSupportDownViewStyle.TipsOpaque),
				Combo.item("Translucent Tips", Settings.eSupportDownViewStyle.TipsTranslucent),
			};

			if (CommandLine.developer)
			{
				s_aa = new ComboItemVM<int>[]
				{
					Combo.item("None", 1),
					Combo.item("4 × 4", 4),
					Combo.item("8 × 8", 8),
					Combo.item("16 × 16", 16),
					Combo.item("8 × 8 x 4", 72),
					Combo.item("8 × 8 x 8", 136)
				};
			}
			else
			{
				s_aa = new ComboItemVM<int>[]
				{
					Combo.item("None", 1),
					Combo.item("Low", 4),
					Combo.item("Medium", 8),
					Combo.item("High", 16)
				};
			}
		}

		public ComboItemVM<int>[] aaValues { get { return s_aa; } }
		public ComboItemVM<int> selectedAaValue { get; set; }

		public ComboItemVM<Point>[] workAreaValues { get { return s_workArea; } }
		public ComboItemVM<Point> selectedWorkAreaValue { get; set; }

		public ComboItemVM<Settings.eSupportsTriSize>[] supportMeshValues { get; private set; } =
			MiscUtils.enumValues<Settings.eSupportsTriSize>().Select(e => new ComboItemVM<Settings.eSupportsTriSize>(e.ToString(), e)).ToArray();

		public SettingsViewModel()
		{
			// First throws when the stored antiAliasing value is not in the current list, for
			// example 72 outside developer mode.
			selectedAaValue = s_aa.First(i => i.value == Settings.instance.antiAliasing);
			// An unknown stored work area size falls back to the first item, 80 × 45.
			selectedWorkAreaValue = s_workArea.FirstOrDefault(i => i.value == Settings.instance.workAreaSize);
			if (selectedWorkAreaValue == null)
			{
				selectedWorkAreaValue = s_workArea.First();
			}

			disableProjectorPowerControls = Settings.instance.miscellaneous.disableProjectorPowerControls;
			disableProjectorWindow = Settings.instance.miscellaneous.disableProjectorWindow;
			updateToBetaVersions = Settings.instance.miscellaneous.updateToBetaVersions;

			visSupportQuality = Visibility.Visible;

			if (Execute.InDesignMode)
			{
				projectors = new[]{
					Combo.item("Optoma HD37", ""),
					Combo.item("Infocus IN8606D", ""),
					Combo.item("Vivitek H1185HD / H1186-WT / H1188HD", "") };

				supportMesh = supportMeshValues.FirstOrDefault();
			}
			else
			{
				// When the stored projector id is not found, the default id is tried. If that is
				// also missing, construction fails.
				projectors = Print.Project.ProjectorModels.projectorNames;
				if (!selectProjector(Settings.instance.projectorId))
				{
					if (!selectProjector(Print.Project.ProjectorModels.defaultProjectorId))
						throw new ApplicationException("Error in config: no projectors");
				}

				supportMesh = supportMeshValues.First(i => i.value == Settings.instance.supports.triSize);

				disableMsaa = Settings.instance.miscellaneous.disableMsaa;
			}

			// An unmatched style falls back to the last item, Translucent Tips.
			supportDownViewStyle = s_supportDownView.FirstOrDefault(i => i.value == Settings.instance.supports.downViewStyle) ?? s_supportDownView.Last();
			disableMeshRepair = Settings.instance.miscellaneous.disableMeshRepair;
		}

		private bool selectProjector(string id)
		{
			selectedProjector = projectors.FirstOrDefault(i => MiscUtils.isEqual(i.value, id));
			return selectedProjector != null;
		}

		public ComboItemVM<string>[] projectors { get; private set; }
		public ComboItemVM<string> selectedProjector { get; set; }

		public bool disableProjectorPowerControls { get; set; }
		public bool disableProjectorWindow { get; set; }
		public bool updateToBetaVersions { get; set; }

		public bool disableMsaa { get; set; }
		public Visibility visSupportQuality { get; private set; }

		public Visibility visDisableMeshRepair { get { return MiscUtils.visible(CommandLine.developer); } }
		public bool disableMeshRepair { get; set; }
		public ComboItemVM<Settings.eSupportsTriSize> supportMesh { get; set; }


		public ComboItemVM<Settings.eSupportDownViewStyle>[] supportDownViewStyleValues { get { return s_supportDownView; } }
		public ComboItemVM<Settings.eSupportDownViewStyle> supportDownViewStyle { get; set; }


		/// <summary>
		/// Every value is copied back. The restart warning is raised only when disableMsaa or the
		/// support down view style changed. Settings are saved before the dialog closes.
		/// </summary>
		public void actOk()
		{
			bool showRestartWarning = false;

			Settings.instance.antiAliasing = selectedAaValue.value;
			Settings.instance.projectorId = selectedProjector.value;

			Settings.instance.miscellaneous.disableProjectorPowerControls = disableProjectorPowerControls;
			Settings.instance.miscellaneous.disableProjectorWindow = disableProjectorWindow;
			Settings.instance.miscellaneous.updateToBetaVersions = updateToBetaVersions;

			Settings.instance.supports.triSize = supportMesh.value;

			if (Settings.instance.miscellaneous.disableMsaa != disableMsaa)
			{
				Settings.instance.miscellaneous.disableMsaa = disableMsaa;
				showRestartWarning = true;
			}

			if (Settings.instance.supports.downViewStyle != supportDownViewStyle.value)
			{
				Settings.instance.supports.downViewStyle = supportDownViewStyle.value;
				showRestartWarning = true;
			}

			Settings.instance.miscellaneous.disableMeshRepair = disableMeshRepair;

			Settings.instance.save();

			TryCloseAsync(true);

			if (showRestartWarning)
				IoC.Get<MainWindowViewModel>().reportWarning("The new settings will be enacted next time you'll start DallaNo.");

			// also re-renders, should it harm
			IoC.Get<MainWindowViewModel>().updateWarning();
		}

		public void actCancel()
		{
			TryCloseAsync(false);
		}
	}

	class PrintCalibrationGridViewModel : Screen
	{
		public PrintCalibrationGridViewModel()
		{
			DisplayName = "Calibration Grid";
		}

		/// <summary>
		/// Opens the PDF from the Data folder next to the running assembly through the shell, then
		/// closes the dialog.
		/// </summary>
		private void pdf(string fileName)
		{
			Process.Start(new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", fileName)) { UseShellExecute = true });
			TryCloseAsync(true);
		}

		public void btnUS()
		{
			pdf("Calibration Grid US Letter.pdf");
		}

		public void btnA4()
		{
			pdf("Calibration Grid A4.pdf");
		}
	}

	public class ProjectorGradientViewModel : Screen
	{
		/// <summary>
		/// Holds one gradient's center, amount and size, starting at the projector center with
		/// amount 0.3 and size 250. Every setter triggers a preview, but only x and y raise change
		/// notifications.
		/// </summary>
		public class GradientValues : PropertyChangedBase
		{
			private double m_x = ProjectorResolution.size.Width / 2;
			private double m_y = ProjectorResolution.size.Height / 2;
			private double m_amount = 0.3;
			private double m_size = 250;

			public double x { get { return m_x; } set { m_x = value; Preview(); NotifyOfPropertyChange(() => x); } }
			public double y { get { return m_y; } set { m_y = value; Preview(); NotifyOfPropertyChange(() => y); } }
			public double amount { get { return m_amount; } set { m_amount = value; Preview(); } }
			public double size { get { return m_size; } set { m_size = value; Preview(); } }

			public event Action actPreview;
			private void Preview()
			{
				actPreview?.Invoke();
			}

			public static implicit operator GradientParams(GradientValues vm)
			{
				return new GradientParams(vm.x, vm.y, vm.amount, vm.size);
			}
			/// <summary>
			/// A null value leaves the defaults in place.
			/// </summary>
			public void reset(GradientParams pg)
			{
				if (pg == null)
					return;

				x = pg.pxCenter.X;
				y = pg.pxCenter.Y;
				amount = pg.Amount;
				size = pg.pxSize;
			}
		}

		public GradientValues dark { get; private set; } = new GradientValues();
		public GradientValues light { get; private set; } = new GradientValues();

		public ProjectorGradientViewModel()
		{
			DisplayName = "Projector Brightness Compensation Adjustment";

			if (Execute.InDesignMode)
				return;

			// Init.
			var m = Settings.instance.miscellaneous;
			// These resets run before the preview handlers are attached, so loading does not
			// trigger one projector preview per field. A single Preview follows.
			dark.reset(m.projectorGradient);
			light.reset(m.projectorLightGradient);

			dark.actPreview += Preview;
			light.actPreview += Preview;

			Preview();
		}

		public void Preview()
		{
			Print.Project.Projector.instance?.previewGradient(dark, light);
		}


		public void OK()
		{
			var m = Settings.instance.miscellaneous;
			m.projectorGradient = new Settings.ProjectorGradient(dark);
			m.projectorLightGradient = new Settings.ProjectorGradient(light);
			Settings.instance.save();

			TryCloseAsync(true);
		}

		/// <summary>
		/// The projector gradient preview is cleared whenever the screen deactivates, whether the
		/// user chose OK or not. OK has already stored the values in Settings.
		/// </summary>
		protected override async Task OnDeactivateAsync(bool close, CancellationToken ct)
		{
			Print.Project.Projector.instance?.resetGradient();
			await base.OnDeactivateAsync(close, ct);
		}
	}

	public class ScaleCompensationViewModel : Screen
	{
		/// <summary>
		/// Reference sizes are fixed at 10, and the real sizes are the stored scale factors times
		/// 10. For example, a scale of 1.02 shows 10.2, and Apply divides back to 1.02.
		/// </summary>
		public ScaleCompensationViewModel()
		{
			DisplayName = "Scale Adjustment";

			// Must determine the most appropriate approximation of wanted dimensions, based on the current scale.
			// It also should depend on the box drawn, but in our UI display the builting box size is not changeable.
			// The ratio-preservation checkbox thing applies to the real box size we can adjust - so start with something that is the same as its default value of 10.
			origY = origZ = 10;
			origX = 10;

			realX = origX * Settings.instance.scaleAdjustments.x;
			realY = origY * Settings.instance.scaleAdjustments.y;
			realZ = origZ * Settings.instance.scaleAdjustments.z;
		}

		public double origX { get; set; }
		public double origY { get; set; }
		public double origZ { get; set; }

		public double realX { get; set; }
		public double realY { get; set; }
		public double realZ { get; set; }


		public void OK()
		{
			Apply();
			TryCloseAsync(true);
		}

		public void Cancel()
		{
			TryCloseAsync(false);
		}

		/// <summary>
		/// After saving the ratios, the work area is recomputed and supports are notified of a
		/// resolution change.
		/// </summary>
		public void Apply()
		{
			Settings.instance.scaleAdjustments.x = realX / origX;
			Settings.instance.scaleAdjustments.y = realY / origY;
			Settings.instance.scaleAdjustments.z = realZ / origZ;
			Settings.instance.save();

			Profile3EditorViewModel.updateWorkAreaSize(Settings.instance.printProfile.xyRes);
			ViewControllers.SupportsRestoreController.resolutionChanged(true);
		}
	}
}
