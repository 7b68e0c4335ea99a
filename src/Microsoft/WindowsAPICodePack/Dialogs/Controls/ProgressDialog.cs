using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace Microsoft.WindowsAPICodePack.Dialogs.Controls
{
    #region ProgressDialog Class

    /// <summary>
    /// Shows a task progress and status, cancel dialog box. This 
    /// dialog can be used to display any time-consuming task.
    /// </summary>
    public class ProgressDialog : CommonDialog
    {
        #region Private Properties

        /// <summary>
        /// All dialog state is forwarded to this controller, except minimized.
        /// </summary>
        private ProgressDialogController progressDialog;
        private bool minimized;
        /// <summary>
        /// Only ever set to true in this class, including by Reset. Once set, every RunDialog
        /// applies the range.
        /// </summary>
        private bool useCustomMaxMinValues;

        #endregion

        #region Public Properties

        #region Public methods

        /// <summary>
        /// When overridden in a derived class, resets properties and fields to 
        /// their default values.
        /// </summary>
        public override void Reset() { progressDialog.Reset(); }

        #endregion

        #region public properties

        /// <summary>
        /// Sets the minimum range value. The default is 0.
        /// </summary>
        public int Minimum
        {
            get { return progressDialog.Minimum; }
            set
            {
                // Assigning the current value does not set the flag. Setting Minimum = 0 while it
                // is already 0 keeps the default range untouched.
                if (value == progressDialog.Minimum) { return; }

                useCustomMaxMinValues = true;
                progressDialog.Minimum = value;
            }
        }

        /// <summary>
        /// Sets maximum range value. The default is 100.
        /// </summary>
        public int Maximum
        {
            get { return progressDialog.Maximum; }
            set
            {
                if (value == progressDialog.Maximum) { return; }

                useCustomMaxMinValues = true;
                progressDialog.Maximum = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether you want the progress dialog to the minimized.
        /// </summary>
        public bool IsMinimized
        {
            // Returns the locally tracked value, not one read back from the controller.
            get { return minimized; }
            set
            {
                if (value == minimized) { return; }

                minimized = value;
                progressDialog.Minimized = minimized;
            }
        }

        /// <summary>
        /// Gets or sets the text user can see when the dialog is minimized.
        /// </summary>
        public string CancelMessage
        {
            get { return progressDialog.CancelMessage; }
            set { progressDialog.CancelMessage = value; }
        }

        /// <summary>
        /// Gets a value that indicates if the user has clicked the Cancel button.
        /// </summary>
        public bool CancellationPending { get { return progressDialog.HasUserCancelled; } }

        /// <summary>
        /// Gets or sets the dialog box's description text.
        /// </summary>
        public string Description
        {
            get { return progressDialog.Description; }
            set { progressDialog.Description = value; }
        }

        /// <summary>
        /// Gets or sets a control characteristics.
        /// </summary>
        public ProgressBarStyle Style
        {
            get { return progressDialog.Style; }
            set { progressDialog.Style = value; }
        }

        /// <summary>
        /// Gets or sets the line of text displayed just below 
        /// the moving marquee. 
        /// </summary>
        public string Line1
        {
            get { return progressDialog.Line1; }
            set { progressDialog.Line1 = value; }
        }

        /// <summary>
        /// Gets or sets the line of text below Line1.
        /// </summary>
        public string Line2
        {
            get { return progressDialog.Line2; }
            set { progressDialog.Line2 = value; }
        }

        /// <summary>
        /// Gets or sets the line of text below Line2.
        /// </summary>
        public string Line3
        {
            get { return progressDialog.Line3; }
            set { progressDialog.Line3 = value; }
        }

        /// <summary>
        /// Gets or sets the current position of progress.
        /// </summary>
        public int Value
        {
            get { return progressDialog.Value; }
            set
            {
                if (value == progressDialog.Value) { return; }
                progressDialog.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the custom Footer icon
        /// </summary>
        public BitmapSource FooterIcon
        {
            get
            {
                // Each get builds a new bitmap from the controller's icon handle.
                IntPtr hIcon = progressDialog.FooterIcon;

                // A zero handle means no icon, so null is returned.
                if (IntPtr.Zero == hIcon)
                    return null;

                BitmapSource img;

                try
                {
                    img = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                finally { NativeMethods.DestroyIcon(hIcon); }

                // Frozen so the bitmap can be used from other threads.
                img.Freeze();
                return img;
            }

            set { progressDialog.FooterIcon = value; }
        }

        #endregion

        #endregion

        #region CommonDialog Members

        /// <summary>
        /// Brings forth the progress dialog if it is a windowless progress window.
        /// </summary>
        /// <param name="parent">CommonDialog class's parent.</param>
        /// <returns>Dialog's result.</returns>
        protected override bool RunDialog(IntPtr parent)
        {
            // Reapplies the controller's current range. The method always reports success.
            if (useCustomMaxMinValues) { progressDialog.SetRange(progressDialog.Minimum, progressDialog.Maximum); }
            return true;
        }

        #endregion
    }

    #endregion
}
