/*
 * A numeric text box with spinner buttons that keeps its displayed number in step with a
 * NumericInputVM DataContext. Typing and pasting are limited to digits, minus signs, the culture's
 * decimal separator and whitespace. Edits are then filtered, parsed and offered to the view model,
 * which may refuse them. Limits and the step size come from the view model's reset. Degree values
 * wrap into -180..180, while other values are clamped to Minimum..Maximum. m_bResetting suppresses
 * TextChanged while the code writes the text itself, and spinner steps that change the value are
 * recorded as redo actions.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using DallaNo.ViewModels;
using Caliburn.Micro;
using System.Text;
using System.Windows.Threading;

namespace DallaNo.Views
{
    public partial class NumericInput : UserControl
    {
        public static DependencyProperty LabelTextProperty =
            DependencyProperty.Register("LabelText", typeof(string), typeof(NumericInput), new PropertyMetadata("MM"));
        public static DependencyProperty LabelFontSizeProperty =
            DependencyProperty.Register("LabelFontSize", typeof(double), typeof(NumericInput), new PropertyMetadata(7.0));

        /// <summary>
        /// True while the code itself writes textBox.Text, so TextChanged ignores that write
        /// instead of sending it back to the view model.
        /// </summary>
        private bool m_bResetting;

        public NumericInput()
        {
            this.InitializeComponent();
            // The elements inside layoutRoot see this control as their DataContext, while the
            // control's own DataContext stays the view model.
            this.layoutRoot.DataContext = this;

            if(DesignerProperties.GetIsInDesignMode(this))
            {
                Value = 0.77778;
                this.textBox.Text = print(Value);
            }
        }

        private static string print(double val)
        {
            return MiscUtils.print(val, 4);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Limits and value are read here for a view model assigned before load; later resets
            // arrive through evtReset.
            if (this.DataContext is NumericInputVM vm)
            {
                vm_Reset(vm);
            }
            this.textBox.Text = print(Value);
        }

        /// <summary>
        /// The cast throws if the DataContext is not a NumericInputVM, so every edit path needs
        /// one.
        /// </summary>
        private NumericInputVM viewModel => (NumericInputVM)DataContext;

        /// <summary>
        /// Read once from the culture that TryParse uses: the first non-blank character of the
        /// decimal separator.
        /// </summary>
        private static readonly char decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.Trim()[0];

        private static bool IsTextAllowed(string text)
        {
            // Only permit valid number text characters
            foreach (char cc in text)
            {
                if (cc>='0' && cc <='9') continue;
                // Whitespace is let through while typing, but filterText later strips it.
                if (cc == '-' || cc == decimalSeparator || char.IsWhiteSpace(cc)) continue;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps only digits, minus signs and the separator, dropping whitespace and everything
        /// else. For example, with a '.' separator, ' 1.5 ' becomes '1.5'. Repeated minus signs or
        /// separators survive, so the result may still fail to parse.
        /// </summary>
        private static string filterText(string text)
        {
            var sb = new StringBuilder(16);
            foreach (char cc in text)
            {
                if (cc >= '0' && cc <= '9') { sb.Append(cc); continue; }
                if (cc == '-' || cc == decimalSeparator) { sb.Append(cc); continue; }
            }
            return sb.ToString();
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !IsTextAllowed(e.Text);
        }

        private void TextBox_TextBoxPasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = (string)e.DataObject.GetData(typeof(string));
                // Text containing any other character is refused, and non-string data is always
                // refused.
                if (!IsTextAllowed(text)) e.CancelCommand();
            }
            else e.CancelCommand();
        }

        /// <summary>
        ///  User has edited the text or clicked on the spinner.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (m_bResetting) return;
            if (Execute.InDesignMode) return;

            // Inspect the text
            var t = (TextBox)sender;
            string txt = t.Text;

            // Rewrite a version of the text that's acceptable
            string strict = filterText(txt);
            
            // Write a filtered version back to the text box.  This can
            // trigger a recursive call back here and that's OK because
            // in the next call, there's nothing to change so we can complete the algorithm.
            if (strict != txt)
            {
                t.Text = strict;
            }

            // Text that does not parse, such as '-' or an empty string, leaves Value unchanged.
            // Parsed values go to the view model as typed, without limit(); clamping happens when
            // focus is lost.
            if (double.TryParse(strict, out double dVal))
            {
                // If the view model refuses, Value keeps its old number while the text still shows
                // the refused one.
                if (!viewModel.setValue(dVal)) return;
                Value = dVal;
            }
        }

        private void textBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var t = (TextBox)sender;
            if (double.TryParse(filterText(t.Text), out double val))
            {
                // For example, in degrees 270 becomes -90; otherwise 150 with a Maximum of 100
                // becomes 100.
                val = limit(val);
                // When the view model refuses the value, the text is reset to the last accepted
                // Value.
                if (!setValue(val))
                {
                    m_bResetting = true;
                    try
                    {
                        textBox.Text = print(Value);
                    }
                    finally
                    {
                        m_bResetting = false;
                    }
                }
            }
        }

        private void setValueWithRedo(System.Action act)
        {
            // Redo is registered only when the action actually moved the value, so a step at a
            // limit records nothing.
            var start = Value;
            act();
            if (Value == start) return;
            UndoStack.setRedoAction(act);
        }

        private void spinnerUp(object sender, RoutedEventArgs e)
        {
            double delta = SmallChange;
            // Holding Shift gives a tenth of the step, e.g. a SmallChange of 0.5 becomes 0.05.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) delta /= 10;
            setValueWithRedo(() => setValue(Value + delta, true));
        }

        private void spinnerDown(object sender, RoutedEventArgs e)
        {
            double delta = SmallChange;
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) delta /= 10;
            setValueWithRedo(() => setValue(Value - delta, true));
        }

        private double limit(double val)
        {
            // Degrees wrap by whole turns, e.g. 370 becomes 10 and -190 becomes 170; Minimum and
            // Maximum are ignored in this mode.
            if (viewModel.isDegrees)
            {
                while (val > 180) val -= 360;
                while (val < -180) val += 360;
            }
            else
            {
                val = Math.Min(val, Maximum);
                val = Math.Max(val, Minimum);
            }
            return val;
        }

        /// <summary>
        /// These stay zero until the first reset from the view model. With both limits at zero,
        /// every non-degree value clamps to 0.
        /// </summary>
        private double Value;
        private double Minimum;
        private double Maximum;
        private double SmallChange;
        private bool setValue(double val, bool updateBinding = true)
        {
            val = limit(val);
            // An unchanged value reports success without calling the view model.
            if (val == Value) return true;
            // updateBinding is false when the value came from the view model itself, so it is not
            // sent back.
            if (updateBinding && !viewModel.setValue(val)) return false;
            this.Value = val;
            m_bResetting = true;
            try
            {
                textBox.Text = print(val);
            }
            finally
            {
                m_bResetting = false;
            }
            return true;
        }

        public double LabelFontSize
        {
            get { return (double)GetValue(LabelFontSizeProperty); }
            set { SetValue(LabelFontSizeProperty, value); }
        }

        public string LabelText
        {
            get { return (string)GetValue(LabelTextProperty); }
            set { SetValue(LabelTextProperty, value); }
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Moves the reset subscription to the new view model, so the old one no longer drives
            // this control.
            if (e.OldValue is NumericInputVM old)
                old.evtReset -= vm_Reset;
            if (e.NewValue is NumericInputVM vm)
                vm.evtReset += vm_Reset;
        }

        private void vm_Reset(NumericInputVM vm)
        {
            this.Maximum = vm.maximum;
            this.Minimum = vm.minimum;
            this.SmallChange = vm.smallChange;
            m_bResetting = true;
            try
            {
                // The view model's value is clamped and shown but not pushed back, even if
                // clamping changed it.
                setValue(vm.value, false);
            }
            finally
            {
                m_bResetting = false;
            }
        }
    }
}
