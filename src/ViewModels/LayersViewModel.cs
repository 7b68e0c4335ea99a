/*
 * Shows the slices of a print job one layer at a time and can mirror the chosen layer on a
 * projector. A SliderVM picks the layer index. Its change event makes the LayersView draw that
 * layer into the D3DImage obtained in OnViewAttached and, while projecting is checked, sends the
 * same index to Projector.instance. Unless the job was loaded or configuration turns it off, the
 * constructor starts layers.kompress on a worker task that reports progress on the UI thread, then
 * hides the progress bar and shows the save button. Deactivating the screen blanks the projector.
 */
using System.Threading;
using System;
using System.Threading.Tasks;
using System.Windows.Interop;
using DallaNo.Interop;
using Caliburn.Micro;
using DallaNo.Views;
using DallaNo.Print;
using DallaNo.Print.Project;
using System.Windows;

namespace DallaNo.ViewModels
{
  public class LayersViewModel : Screen
  {
    /// <summary>
    /// Slider over layer indices 0 to nLayers-1 that raises evtValueChanged only when the value
    /// actually changes; for example, 10 layers gives a range of 0 to 9.
    /// </summary>
    public class SliderVM : SliceControlVM
    {
      public SliderVM( int nLayers )
      {
        sliderMin = 0;
        m_value = 0;
        sliderMax = nLayers - 1;
        m_nTotalLayers = nLayers;
      }
      public override double sliderValue
      {
        get
        {
          return base.sliderValue;
        }

        set
        {
          // Comparing against the stored m_value means that setting the same value again causes no
          // redraw and no projection.
          if (m_value == value)
            return;

          base.sliderValue = value;
          evtValueChanged?.Invoke(value);
        }
      }
      public event Action<double> evtValueChanged;
    }

    private bool m_bProjectChecked;
    /// <summary>
    /// Checking it projects the current layer, lazily creating the projector if needed; unchecking
    /// it only tells any existing projector to show black.
    /// </summary>
    public bool projectChecked
    {
      get { return m_bProjectChecked; }
      set
      {
        m_bProjectChecked = value;
        if (m_bProjectChecked)
        {
          actProject();
          return;
        }
        Projector.instance?.showBlack();
      }
    }
    /// <summary>
    /// async void, so callers never wait on it. If the projector cannot be initialized, projecting
    /// is disabled and the check box is reset, and both changes are notified so the view updates.
    /// </summary>
    private async void actProject()
    {
      iProjector proj = Projector.instance;

      if (proj == null)
      {
        if (!Projector.initialize(new PrintClientImpl(this)))
        {
          MiscUtils.showError(this, "No projector initialized.", "operation failed", MessageBoxImage.Warning);
          projectEnable = false;
          // Going through the property setter rather than the field also calls showBlack on any
          // projector instance that exists.
          projectChecked = false;
          NotifyOfPropertyChange(() => projectEnable);
          NotifyOfPropertyChange(() => projectChecked);
          return;
        }
        proj = Projector.instance;
        if (proj == null) return;
      }

      // The slider value is a double, and rounding gives the same index that the slider handler
      // uses: 4.6 shows layer 5.
      await proj.showSingleSlice(layers, (int)Math.Round(sliceVm.sliderValue), m_bPreviewTips);
    }
    /// <summary>
    /// Returns whether a slice was sent. It is false when projection is unchecked or no projector
    /// exists, and this method never initializes one.
    /// </summary>
    private bool projectIfNeeded(int n)
    {
      if (!m_bProjectChecked) return false;
      iProjector proj = Projector.instance;
      if (proj == null) return false;

      proj.showSingleSlice(layers, n, m_bPreviewTips);
      return true;
    }
    public bool projectEnable { get; private set; } = true;

    public LayersViewModel() { }
    internal LayersViewModel(Layers layers, bool loaded)
    {
      this.layers = layers;
      layersView = layers.createView(software: false);
      sliceVm = new SliderVM(layers.getLayersCount());
      sliceVm.evtValueChanged += sliceVm_valueChanged;
      visSave = Visibility.Hidden;
      // On this path the save button also stays hidden, because only doKompress makes visSave
      // visible.
      if (loaded || XmlConfig.instance.layersView.dontKompress)
      {
        visKompressProgress = Visibility.Hidden;
        return;
      }
      visKompressProgress = Visibility.Visible;
      // Compression runs off the UI thread, and both its progress and completion updates are
      // queued back with Execute.BeginOnUIThread.
      Task.Run( () => { doKompress(); } );
    }

    /// <summary>
    /// Called from the worker thread, so the property update and its notification are queued onto
    /// the UI thread.
    /// </summary>
    private void kompressProgressFunc(double f)
    {
      Execute.BeginOnUIThread(() =>
      {
        kompressProgress = f;
        NotifyOfPropertyChange(() => kompressProgress);
      });
    }

    public double kompressProgress { get; private set; }
    public Visibility visKompressProgress { get; private set; }
    public Visibility visSave { get; private set; }
    private void doKompress()
    {
      layers.kompress(kompressProgressFunc);
      // Autosave happens only in developer mode, but AutosavedMessage is published either way.
      if (CommandLine.developer) layers.autosave();
      IoC.Get<IEventAggregator>().PublishOnUIThreadAsync( new AutosavedMessage() );
      Execute.BeginOnUIThread(() =>
      {
        visKompressProgress = Visibility.Hidden;
        visSave = Visibility.Visible;
        NotifyOfPropertyChange(() => visKompressProgress);
        NotifyOfPropertyChange(() => visSave);
      });
    }

    private void sliceVm_valueChanged(double d)
    {
      // Rounding rather than truncating maps 2.7 to layer 3 instead of 2, matching actProject.
      int nSlice = (int) (Math.Round(d)/*not Floor*/);
      layersView.presentLayer(nSlice, m_image, false, false);
      projectIfNeeded(nSlice);
    }

    protected override void OnViewAttached(object view, object context)
    {
      base.OnViewAttached(view, context);
      // The cast requires the view to implement iRenderWindow, and its interop image becomes the
      // target for every later presentLayer call.
      iRenderWindow rw = (iRenderWindow)view;
      m_image = rw.interopImage;
      m_image.IsFrontBufferAvailableChanged += interopImage_IsFrontBufferAvailableChanged;
      // Draws layer 0 as soon as the target exists, matching the slider's initial value.
      layersView.presentLayer(0, m_image, false, true);
    }

    /// <summary>
    /// Passes changes in front-buffer availability of the D3DImage on to the layer view.
    /// </summary>
    private void interopImage_IsFrontBufferAvailableChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
      layersView.SetFrontBufferAvailable(m_image.IsFrontBufferAvailable);
    }

    protected override async Task OnDeactivateAsync(bool close, CancellationToken ct)
    {
      // Leaving the screen blanks the projector so that no layer stays lit.
      Projector.instance?.showBlack();
      await base.OnDeactivateAsync(close, ct);
    }

    public SliderVM sliceVm { get; private set; }

    #region actions...
    private readonly bool m_bPreviewTips;
    private readonly Layers layers;
    private readonly LayersView layersView;
    private D3DImage m_image;

    public void actClose()
    {
      TryCloseAsync();
    }
    public void actSave()
    {
      Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
      dialog.Filter = "Solus 3D Printer Jobs (*.solus)|*.solus";
      dialog.OverwritePrompt = true;
      // Nothing is saved if the dialog is cancelled or closed.
      if (dialog.ShowDialog(Application.Current.MainWindow) != true) return;

      layers.save(dialog.FileName);
    }
    public void actPrint()
    {
      // Hands the job and this screen to whatever handles PrintMessage on the event aggregator.
      IoC.Get<IEventAggregator>().PublishOnCurrentThreadAsync(new PrintMessage(layers, this));
    }
    #endregion
  }
}
