/*
 * A round icon that shows text. Its enum states map by name onto visual states of visualRoot, and
 * Size makes the icon and the control one square size.
 */
using System.Windows;
using System.Windows.Controls;

namespace DallaNo.Views
{
	/// <summary>
	/// Interaction logic for RoundTextIcon.xaml
	/// </summary>
	public partial class RoundTextIcon : RoundIconBase
	{
		public RoundTextIcon()
		{
			this.InitializeComponent();
		}

		protected override void gotoState(eVisualState s)
		{
            // The enum name, for example stateHover, must match a visual state name defined for
            // visualRoot.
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

        public string Text
        {
            set
            {
                text.Text = value;
            }
            get
            {
                return text.Text;
            }
        }
    }
}
