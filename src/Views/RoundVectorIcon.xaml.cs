/*
 * A round icon that draws a DataTemplate given as IconTemplate and is sized by Size like the text
 * icon. The constructor makes the control the DataContext of visualRoot, so the markup can bind to
 * IconTemplate and other members. On Loaded, each Shape and TextBlock found under cc gets its fill
 * or foreground bound to cc's Foreground. Setting iconForeground then recolors the drawn template.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DallaNo.Views
{
    /// <summary>
    /// Interaction logic for RoundVectorIcon.xaml
    /// </summary>
    public partial class RoundVectorIcon : RoundIconBase
    {
        public static DependencyProperty IconTemplateProperty = DependencyProperty.Register("IconTemplate", typeof(DataTemplate), typeof(RoundVectorIcon), null);

        public RoundVectorIcon()
        {
            this.InitializeComponent();

            this.visualRoot.DataContext = this;

            // Reassigns the current width to itself, so the control's own Width and Height match
            // theIcon's from the start.
            this.Size = Size;
        }

        protected override void gotoState(eVisualState s)
        {
            VisualStateManager.GoToElementState(this.visualRoot, s.ToString(), true);
        }

        public double Size
        {
            set
            {
                theIcon.Width = value;
                theIcon.Height = value;

                base.Width = value;
                base.Height = value;
            }
            get
            {
                return theIcon.Width;
            }
        }

        public DataTemplate IconTemplate
        {
            set
            {
                this.SetValue(IconTemplateProperty, value);
            }
            get
            {
                return (DataTemplate)this.GetValue(IconTemplateProperty);
            }
        }

        public System.Windows.Media.Color iconForeground
        {
            set
            {
                // A new brush replaces the old one, and the shapes pick it up through their
                // bindings to cc's Foreground.
                cc.Foreground = new SolidColorBrush(value);
            }
            get
            {
                // Reading requires cc's Foreground to be a SolidColorBrush.
                return ((SolidColorBrush)cc.Foreground).Color;
            }
        }
        private void RoundIconBase_Loaded(object sender, RoutedEventArgs e)
        {
            //bind the icon foreground to the control's Foreground
            foreach (FrameworkElement fe in MiscUtils.visualChildren<FrameworkElement>(cc))
            {
                Shape v_shape = fe as Shape;
                if (v_shape != null)
                {
                    MiscUtils.bindPropertyTo(v_shape, Shape.FillProperty, cc, Control.ForegroundProperty);
                }
                else
                {
                    TextBlock v_text = fe as TextBlock;
                    if (v_text != null)
                    {
                        MiscUtils.bindPropertyTo(v_text, TextBlock.ForegroundProperty, cc, Control.ForegroundProperty);
                    }
                }
            }
        }
    }
}
