using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using DallaNo.Interop;
using DallaNo.Views;
using DallaNo.Print.Project;
using ColorEffect = DallaNo.Print.Project.ColorEffect;
using DallaNo.Print.Distort;

namespace DallaNo.Print.Project {
	//a window used to display projector patterns
	public partial class ProjectWindow : Window, iProjectWindow {
		private readonly Rectangle m_screenBounds;
		private PreviewGrid grid;
		private bool m_shouldClose = false;
		private const int gridWidth = 16;
		private const int gridHeight = 9;
		private Layers m_layers;
		private LayersView layersView;
		private int? m_currentSlice;
		private bool m_bNewTexture = false;

		/// <summary>
		/// Rereads the current print profile on every call, so resetGradient picks up profile
		/// changes.
		/// </summary>
		private void setupEffect() {
			var e = (ColorEffect)Resources["colorEffect"];
			Settings.instance.printProfile.profile.getGradientSettings( out var fill, out var colorTopOnly, out var dark, out var light );
			e.FillColor = fill;
			e.setupGradient( dark, light );
		}

		public ProjectWindow() {
			InitializeComponent();
			FocusCalibrationPolygon.Points = Project.FocusPolygon.points();
		}

		/// <summary>
		/// m_screenBounds must be set before Show(), because showing creates the window handle and
		/// OnSourceInitialized moves the window to these bounds.
		/// </summary>
		public ProjectWindow( Rectangle screenBounds ) : this() {
			m_screenBounds = screenBounds; // relative to Main screen;

			Show();

			// must become visible before moving because somewhere in PresentationFramework System.Windows.Window.MoveWindow() is called based on Top and Left
			Visibility = Visibility.Visible;

			setupEffect();

			FocusCalibrationPolygon.Points = Project.FocusPolygon.points();
		}

		protected override void OnSourceInitialized( EventArgs e ) {
			base.OnSourceInitialized( e );

			MoveWnd.moveWithWinApi( this, m_screenBounds );
		}

		//a window needs to be loaded first in order to grab window handle if needed later
		private void Window_Loaded( object sender, RoutedEventArgs e ) {
			// Maximises only after the move, so the window fills the screen it was moved to.
			WindowState = WindowState.Maximized;
			calibrationCanvas.Visibility = Visibility.Hidden; //Do not let grid intercept clicks

			// The grid exists only after Loaded and shows the default distortion until
			// distortionSetParams is called.
			grid = new PreviewGrid( calibrationCanvas, true );
			grid.preview( DistortionParams.defaultParams );

			interopImage.IsFrontBufferAvailableChanged += interopImage_IsFrontBufferAvailableChanged;
		}

		private void interopImage_IsFrontBufferAvailableChanged( object sender, DependencyPropertyChangedEventArgs e ) {
			bool newVal = (bool)e.NewValue;
			// Device changes before any layers are set are ignored.
			if ( layersView != null ) {
				if ( !newVal ) Logger.Warning( "Projector window lost D3D device while printing. This is bad." );
				layersView.SetFrontBufferAvailable( newVal );

				//re-render last printed slice
				if ( newVal ) {
					if ( m_currentSlice != null ) {
						layersView.recoverAfterReset( interopImage );
					} else {
						//in practice this code path should never trigger
						m_bNewTexture = true;
					}
					Logger.Info( "Projector window recovered D3D device after device reset." );
				}
			}
		}

		// the printing window should be closed ONLY after the printing process is either completed or aborted
		public void ReallyClose() {
			m_shouldClose = true;
			Close();
		}

		// the printing window can't be closed by any means like Alt+F4
		private void Window_Closing( object sender, CancelEventArgs e ) {
			// InvokeShutdown stops this window's dispatcher. Any other close is cancelled and
			// closes the main window on its thread instead.
			if ( m_shouldClose ) {
				Dispatcher.InvokeShutdown();
			} else {
				e.Cancel = true;
				MiscUtils.onMainThread( () => {
					Application.Current.MainWindow.Close();
				} );
			}
		}

		public void showBlack() {
			calibrationCanvas.Visibility = Visibility.Hidden;
			image.Visibility = Visibility.Hidden;
			whiteRect.Visibility = Visibility.Hidden;
			// Clearing the slice keeps a device reset during black from re-rendering the old
			// slice.
			m_currentSlice = null;
		}

		public void showWhite() {
			calibrationCanvas.Visibility = Visibility.Hidden;
			image.Visibility = Visibility.Hidden;
			whiteRect.Visibility = Visibility.Visible;
		}

		public void previewGradient( GradientParams dark, GradientParams light ) {
			// The white rectangle sits under the effect, so the gradient shows over a full-white
			// frame.
			showWhite();
			((ColorEffect)Resources["colorEffect"]).setupGradient( dark, light );
		}

		public void resetGradient() {
			showBlack();
			setupEffect();
		}

		public void showRedGrid() {
			calibrationCanvas.Visibility = Visibility.Visible;
			image.Visibility = Visibility.Hidden;
			whiteRect.Visibility = Visibility.Hidden;
		}

		void iProjectWindow.setLayers( Layers layers ) {
			// Reference comparison: passing the same object again skips both the upload and the
			// gradient setup.
			if ( layers == m_layers ) return; // no need to upload same layers
			m_layers = layers;
			layersView = layers.createView( true );
			var p = Settings.instance.printProfile.profile;
			sProjectorConfig config = p.getGradientSettings();
			layers.setupGradient( config );

			// Shows layer 0 at once and forces a new texture for the new set.
			layersView.presentLayer( 0, interopImage, false, true );
		}

		public int totalSlices => m_layers == null ? 0 : m_layers.getLayersCount();

		public bool showSlice( int i, bool onlyTips ) {
			//what is m_bNewTexture is for: after switching to another slice set with same size and moving to the slice we were on
			if ( !layersView.presentLayer( i, interopImage, onlyTips, m_bNewTexture ) ) return false;
			m_bNewTexture = false;
			calibrationCanvas.Visibility = Visibility.Hidden;
			image.Visibility = Visibility.Visible;
			
			// Recorded so a device reset can re-render this slice.
			m_currentSlice = i;
			return true;
		}

		public void distortionSetParams( DistortionParams dist ) {
			grid.preview( dist );
		}
	}
}
