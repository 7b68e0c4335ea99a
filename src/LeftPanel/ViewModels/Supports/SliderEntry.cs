/*
 * Wraps a fixed table of float values as a slider whose position is an index into that table, from
 * 0 to the last index, starting at a default index. The slider's double value is rounded to the
 * nearest index to look up the float, and the label shows either that float or the 1-based index.
 * limitLessOrEqual links two sliders through their private change events, so moving one pushes the
 * other to keep its float no lower or no higher. Those pushes set the position directly and so
 * raise no further change event.
 */
using Caliburn.Micro;
using System;

namespace DallaNo.LeftPanel.ViewModels.Supports
{
    public class SliderEntry : EntryBase
    {
        private readonly float[] values;
        private readonly int defaultIndex;
        private double m_value;
        private readonly Func<string> printValue;

        internal SliderEntry(eEntry entry, string label, float[] values, int defaultIndex, eLabelContent labelContent) : base(entry, label)
        {
            this.values = values;
            this.defaultIndex = defaultIndex;
            minimum = 0;
            maximum = values.Length - 1;
            smallChange = 1;
            value = defaultIndex;

            // The label format is chosen once here; index1 shows the rounded position plus one, so
            // position 0 reads "1".
            switch (labelContent)
            {
                case eLabelContent.raw:
                    printValue = () => getValue().ToString();
                    break;
                case eLabelContent.index1:
                    printValue = () => (MiscUtils.roundToInt(m_value) + 1).ToString();
                    break;
                default:
                    throw new ArgumentException("Unsupported eLabelContent value");
            }
        }

        public double minimum { get; private set; }
        public double maximum { get; private set; }
        public double value
        {
            get { return m_value; }
            set
            {
                // Setting the same position returns early, raising neither the label notification
                // nor the change event that drives linked sliders.
                if (value == m_value)
                    return;
                m_value = value;
                NotifyOfPropertyChange(() => numberLabel);
                evtChanged?.Invoke();
            }
        }
        public double smallChange { get; private set; }
        public string numberLabel
        {
            get { return printValue(); }
        }

        private int getIndex() { return MiscUtils.roundToInt(m_value); }
        internal float getValue() { return values[getIndex()]; }

        private event Action evtChanged;

        public static void limitLessOrEqual(EntryBase eLess, EntryBase eMore)
        {
            var sLess = eLess as SliderEntry;
            var sMore = eMore as SliderEntry;

            if (sLess == null || sMore == null)
                throw new ArgumentException();

            // Each handler fires only from its own slider's value setter, and it adjusts the other
            // slider through setAtLeast or setAtMost. Those methods do not invoke evtChanged, so
            // the two handlers cannot trigger each other in a loop.
            sLess.evtChanged += () => { sMore.setAtLeast(sLess.getValue()); };
            sMore.evtChanged += () => { sLess.setAtMost(sMore.getValue()); };
        }

        /// <summary>
        /// Moves to the first table position, scanning upward, whose value is not below val. With
        /// table {1, 2, 4} at value 1 and val 3, the position becomes 2 (value 4).
        /// </summary>
        private void setAtLeast(float val)
        {
            if (getValue() >= val) return;
            for(int x = 0; x < values.Length; ++x)
                if(!(values[x] < val))
                {
                    m_value = x;
                    NotifyOfPropertyChange(() => numberLabel);
                    NotifyOfPropertyChange(() => value);
                    return;
                }
        }

        /// <summary>
        /// Scans down from the top for the first position whose value does not exceed val. With {1,
        /// 2, 4} at value 4 and val 3, the position becomes 1 (value 2).
        /// </summary>
        private void setAtMost(float val)
        {
            if (getValue() <= val) return;
            for(int x = values.Length - 1; x >= 0; --x)
                if(!(values[x] > val))
                {
                    m_value = x;
                    NotifyOfPropertyChange(() => numberLabel);
                    NotifyOfPropertyChange(() => value);
                    return;
                }
        }

        /// <summary>
        /// Snaps to the position with the smallest squared distance to val. With {1, 2, 3} and 2.4
        /// the position becomes 1. On a tie the earlier position is kept, because an equal distance
        /// fails the test. No notification or change event is raised.
        /// </summary>
        internal void setNearest(float val)
        {
            int index = -1;
            float dMin = float.MaxValue;
            for(int x = 0; x < values.Length; ++x)
            {
                float dVal = values[x] - val;
                dVal *= dVal;
                if(!(dVal >= dMin))
                {
                    dMin = dVal;
                    index = x;
                }
            }
            m_value = index;
        }

        public override void reset()
        {
            // The default is restored without raising evtChanged, so a linked slider is not
            // adjusted.
            m_value = defaultIndex;
            NotifyOfPropertyChange(() => numberLabel);
            NotifyOfPropertyChange(() => value);
        }
    }
}
