/*
 * Previews the sliced layers before printing. On construction the layers are compressed on a
 * thread-pool thread, with progress reported to the page, and a slider is set up to span all layer
 * indices. Moving the slider presents the chosen layer into the D3DImage handed over by
 * viewLoaded, which also presents layer 0 immediately.
 */
using System;
using Caliburn.Micro;
using DallaNo.Interop;
using System.Windows;
using System.Threading.Tasks;

namespace DallaNo.ViewModels
{
    class WizardPreviewViewModel : SimpleWizardPage
    {
        public double progress { get; private set; }
        readonly Layers layers;
        readonly LayersView layersView;

        private void setProgress(double val)
        {
            // val is a fraction, so 0.42 becomes 42. The notification is posted to the UI thread
            // because this callback comes from the compression task.
            this.progress = val * 100.0;
            Execute.BeginOnUIThread( () =>
            {
                NotifyOfPropertyChange(() => progress);
            });
        }

        public WizardPreviewViewModel(Layers layers)
        {
            this.layers = layers;
            this.layersView = layers.createView(false);

            Task.Run(() =>
            {
                layers.kompress(new ProgressDelegate(setProgress));
            });

            this.sliceVm = new SliderVM(layers.getLayersCount());
            sliceVm.evtValueChanged += sliceVm_valueChanged;

            btnContinue = "START PRINT";
        }

        public class SliderVM : SliceControlVM
        {
            public SliderVM(int nLayers)
                : base()
            {
                sliderMin = 0;
                m_value = 0;
                // For 200 layers the slider runs from 0 to 199. m_value is set directly, so no
                // change event fires during construction.
                sliderMax = nLayers - 1;
                m_nTotalLayers = nLayers;
            }

            public override double sliderValue
            {
                get { return base.sliderValue; }
                set
                {
                    // Setting the same value again skips both the base setter and evtValueChanged.
                    if (m_value == value)
                        return;

                    base.sliderValue = value;

                    if (evtValueChanged != null)
                        evtValueChanged(value);
                }
            }
            public event Action<double> evtValueChanged;
        };
        public SliderVM sliceVm { get; private set; }
        void sliceVm_valueChanged(double obj)
        {
            // The slider value is rounded to the nearest layer index, for example 12.6 to layer
            // 13.
            layersView.presentLayer((int)Math.Round(obj), m_image, false, false);
        }
        System.Windows.Interop.D3DImage m_image;
        public void viewLoaded(System.Windows.Interop.D3DImage interopImage)
        {
            m_image = interopImage;
            m_image.IsFrontBufferAvailableChanged += interopImage_IsFrontBufferAvailableChanged;
            layersView.presentLayer(0, m_image, false, true);
        }
        void interopImage_IsFrontBufferAvailableChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Passes on the image's current availability rather than reading the value from the
            // event arguments.
            layersView.SetFrontBufferAvailable(m_image.IsFrontBufferAvailable);
        }
        public Thickness margins { get; private set; }
    }
}
