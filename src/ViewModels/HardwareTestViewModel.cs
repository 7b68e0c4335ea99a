/*
 * Diagnostic screen for the printer hardware. Turning isConnected on disposes any existing
 * PrintContext and creates a new one on a worker thread, while turning it off only disposes it.
 * Homing, manual axis moves and connecting all go through runBusy, which sets visualState to Busy,
 * logs the outcome, shows any exception in a message box and then returns false. Projector buttons
 * act on Projector.instance directly, and other buttons open calibration dialogs. The context is
 * disposed on deactivation, and commands other than the projector buttons need a connected
 * context.
 */
using System.Threading;
using Caliburn.Micro;
using DallaNo.Print;
using System;
using System.Threading.Tasks;
using System.Windows;
using Logger = DallaNo.Logger;
using DallaNo.Interop;
using DallaNo.ViewControllers;
using DallaNo.Print.Commands;
using DallaNo.Print.Project;
using static DallaNo.MiscUtils;

namespace DallaNo.ViewModels
{
	public class HardwareTestViewModel : LogViewModel
	{
		/// <summary>
		/// Backing field; connectController writes it directly to revert a failed connect without
		/// re-entering the setter.
		/// </summary>
		private bool m_connected;
		private PrintContext m_context;

		private readonly ManualAxisVM m_manualX;
		private readonly ManualAxisVM m_manualZ;

		public HardwareTestViewModel() : base("Diagnostic Log")
		{
			DisplayName = "Hardware Test";
			m_manualX = new ManualAxisVM(this, eMoveAxis.X);
			m_manualZ = new ManualAxisVM(this, eMoveAxis.Z);

			if (Execute.InDesignMode)
				m_connected = true;
		}

		/// <summary>
		/// TryCloseAsync is not awaited, so blanking the projector starts immediately.
		/// </summary>
		public async void actClose()
		{
			TryCloseAsync();
			if (Projector.instance != null)
				await Projector.instance.showBlack();
		}

		public bool isConnected
		{
			get => m_connected;
			set
			{
				if (m_connected == value)
					return;
				m_connected = value;
				NotifyOfPropertyChange(() => isConnected);
				// In design mode only the flag flips, and no controller is contacted.
				if (!Execute.InDesignMode)
					connectController(value);
			}
		}

		public enum eVisualState : byte
		{
			Normal,
			Busy,
		}
		public eVisualState visualState { get; private set; }

		protected override async Task OnDeactivateAsync(bool close, CancellationToken ct)
		{
			m_context?.Dispose();
			m_context = null;
			await base.OnDeactivateAsync(close, ct);
		}

		/// <summary>
		/// Each call first disposes the previous context, so at most one context is open at a time.
		/// runBusy catches exceptions, so this async void does not throw them.
		/// </summary>
		private async void connectController(bool conn)
		{
			m_context?.Dispose();
			m_context = null;

			if (!conn)
				return;

			var pc = new PrintClientImpl(this);

			var connected = await runBusy(async () =>
			{
				// Switches the shared logger to debug level for the rest of the session.
				Logger.instance.level = eLogLevel.Debug;
				m_context = await PrintContext.create(pc);
				return true;
			});

			// Switched off or closed while connecting: the connection just made is released.
			if (connected && (!m_connected || !IsActive))
			{
				m_context?.Dispose();
				m_context = null;
				return;
			}

			if (connected)
				NotifyOfPropertyChange(() => visProjectorSetup);
			else
			{
				// Reverting through the property would call connectController again, so the field
				// is set and notified by hand.
				m_connected = false;
				NotifyOfPropertyChange(() => isConnected);
			}
		}

		/// <summary>
		/// Errors, including having no context, surface through runBusy's message box.
		/// </summary>
		public void actHome() => MiscUtils.IgnoreExceptions(
			runBusy(() => m_context.controlHome(m_context.client)));

		private static string errorTitle(Exception ex)
		{
			if (ex is WouldOobException)
				return "unable to run the command";
			return "operation failed";
		}

		/// <summary>
		/// Task.Run keeps the hardware work off the UI thread. A false result is logged as a user
		/// cancel, and an exception is logged, shown and turned into false.
		/// </summary>
		private async Task<bool> runBusy(Func<Task<bool>> act)
		{
			visualState = eVisualState.Busy;
			NotifyOfPropertyChange(() => visualState);

			try
			{
				try
				{
					var success = await Task.Run(act);
					if (success)
						Logger.Info("Completed OK");
					else
						Logger.Info("Cancelled by user");
					return success;
				}
				finally
				{
					visualState = eVisualState.Normal;
					NotifyOfPropertyChange(() => visualState);
				}
			}
			catch (Exception ex)
			{
				Logger.logError(ex, "Hardware setup operation failed");
				MessageBox.Show(MiscUtils.findWindow(this), ExceptionHandler.errorMessage(ex), errorTitle(ex),
					MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return false;
			}
		}

		public bool projectorFound => true;

		/// <summary>
		/// Shows an error and returns false when no projector exists, so callers can skip the
		/// command.
		/// </summary>
		private bool ensureProjector()
		{
			if (Projector.instance != null)
				return true;
			showError(this, "The projector is not initialized.\nEnsure it's turned on, and reconnect to the controller.", "operation failed", MessageBoxImage.Exclamation);
			return false;
		}

		public void actProjectBlack()
		{
			if (!ensureProjector())
				return;
			MiscUtils.IgnoreExceptions(Projector.instance.showBlack());
		}

		public void actProjectWhite()
		{
			if (!ensureProjector())
				return;
			MiscUtils.IgnoreExceptions(Projector.instance.showWhite());
		}

		public void actProjectGrid()
		{
			// Opens modally; that dialog switches the projector to the red grid while it is
			// active.
			var vm = new Distort2ViewModel();
			IoC.Get<Caliburn.Micro.IWindowManager>().ShowDialog(vm);
		}

		public ManualAxisVM manualX { get { return m_manualX; } }
		public ManualAxisVM manualZ { get { return m_manualZ; } }

		public void actScaling()
		{
			var vm = new ScaleCompensationViewModel();
			IoC.Get<Caliburn.Micro.IWindowManager>().ShowDialog(vm);
		}

		public void actGradient()
		{
			var vm = new ProjectorGradientViewModel();
			IoC.Get<Caliburn.Micro.IWindowManager>().ShowDialog(vm);
		}

		/// <summary>
		/// Without a context this is false, which hides the setup button.
		/// </summary>
		private bool hasSetup()
		{
			if (Execute.InDesignMode)
				return true;
			return m_context?.hasSetup ?? false;
		}

		public Visibility visProjectorSetup => MiscUtils.visible(hasSetup());

		public async void actProjectorSetup()
		{
			try
			{
				// With no context this throws, and the error is shown below.
				await m_context.setup();
				showMessageBox(this, "Projector setup complete", "printer setup", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				Logger.logError(ex, "Projector setup failed");
				showError(this, ex, "projector setup failed");
			}
		}

		public async void actQueryLampHours()
		{
			try
			{
				double h = await m_context.queryLampHours();
				var msg = MiscUtils.formatWith("Lamp age: {0} hours", h);
				showMessageBox(this, msg, "printer setup", MessageBoxButton.OK, MessageBoxImage.Information);
			}
			catch (Exception ex)
			{
				Logger.logError(ex, "Query projector lamp age");
				showError(this, ex, "unable to query the lamp age");
			}
		}

		#region commands
		/// <summary>
		/// One instance per axis, bound to the ±1 and ±10 buttons; each press runs one relative
		/// move through the owner's runBusy.
		/// </summary>
		public class ManualAxisVM
		{
			private readonly eMoveAxis axis;
			private readonly HardwareTestViewModel owner;

			public ManualAxisVM(HardwareTestViewModel owner, eMoveAxis axis)
			{
				this.owner = owner;
				this.axis = axis;
			}

			private Task<bool> moveImpl(int mm)
			{
				// mm is multiplied by 1000, so -10 becomes -10000; both axes and both directions
				// use the manualUpZ speed key.
				iPrintCommand cmd = new MoveRelCommand(axis, mm * 1000, eSpeedKey.manualUpZ, eCommandConfirmation.AskAndRetry);
				return cmd.exec(owner.m_context);
			}

			private async void move(int mm)
			{
				// Exceptions are handled and shown inside runBusy, so this async void does not
				// throw.
				await owner.runBusy(() => moveImpl(mm));
			}

			public void minus10()
			{
				move(-10);
			}

			public void minus1()
			{
				move(-1);
			}

			public void plus1()
			{
				move(1);
			}

			public void plus10()
			{
				move(10);
			}
		}
		#endregion
	}
}
