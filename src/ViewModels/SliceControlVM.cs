/*
 * Base slider state for slicing controls: a continuous value between sliderMin and sliderMax,
 * mapped onto whole layer numbers starting at 1. It also holds a clip-direction flag whose changes
 * subclasses handle in clipNegativeChanged. The spinner actions step the layer number and convert
 * it back into a clamped slider value.
 */
using System.Windows;
using Caliburn.Micro;

namespace DallaNo.ViewModels {
    public abstract class SliceControlVM : PropertyChangedBase {
        protected double m_value;
        protected double m_nTotalLayers;

        public double sliderSmallChange { get; protected set; } = 1;
        public double sliderLargeChange { get; protected set; } = 10;
        public Visibility visClipDirection { get; protected set; } = Visibility.Collapsed;

        public SliceControlVM() {
            sliderMin = -1;
            sliderMax = 1;
            m_value = 1;
            m_nTotalLayers = 1;
            visibility = Visibility.Visible;
        }

        public Visibility visibility { get; protected set; }
        public double sliderMin { get; protected set; }
        public double sliderMax { get; protected set; }

        public virtual double sliderValue {
            get { return m_value; }
            set {
                if (m_value == value)
                    return;
                m_value = value;
                NotifyOfPropertyChange(() => intValue);
            }
        }

        public void actSpinnerUp() {
            setIntValue(intValue + 1);
        }

        public void actSpinnerDown() {
            setIntValue(intValue - 1);
        }

        public int intValue {
            get {
                // With range -1..1 and 100 layers, value 0 gives round(50)+1 = 51. sliderMin gives
                // 1, and sliderMax gives m_nTotalLayers+1.
                return (int)System.Math.Round(m_nTotalLayers * (m_value - sliderMin) / (sliderMax - sliderMin)) + 1;
            }
        }

        private void setIntValue(int iNew) {
            // Inverse of intValue: removes the 1 offset before mapping, and clamps the result so
            // spinning past either end stops at the limit.
            --iNew;
            double newValue = sliderMin + (sliderMax - sliderMin) * iNew / m_nTotalLayers;
            newValue = MiscUtils.clamp(newValue, sliderMin, sliderMax);
            // When the value is unchanged, as when spinning at an end, nothing is raised.
            if (newValue == m_value)
                return;
            // The setter notifies intValue, while sliderValue is notified here.
            sliderValue = newValue;
            NotifyOfPropertyChange(() => sliderValue);
        }

        protected bool m_clipNegative { get; private set; }
        public bool clipNegative {
            get { return m_clipNegative; }
            set {
                if (value == m_clipNegative)
                    return;
                m_clipNegative = value;
                clipNegativeChanged(value);
            }
        }

        protected virtual void clipNegativeChanged(bool negative) {
        }

        /// <summary>
        /// Unlike the clipNegative setter, this always flips the flag and also notifies
        /// clipNegative.
        /// </summary>
        public void toggleClipNegative() {
            bool newValue = !m_clipNegative;
            this.m_clipNegative = newValue;
            clipNegativeChanged(newValue);
            NotifyOfPropertyChange(() => clipNegative);
        }
    }
}
