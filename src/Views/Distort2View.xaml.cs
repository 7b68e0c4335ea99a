/*
 * A window for editing a distortion on a canvas. When the canvas loads, it builds a PreviewGrid
 * that redraws on the view model's preview event, plus one draggable ellipse per node, bound to
 * the node's x, y and fill. A mouse drag goes down, move, up: pressing the button captures a node
 * and records its start, each move adds half the pointer movement to the node position and reports
 * it to nodeDragged, and releasing the button, leaving the canvas or clicking the background ends
 * the drag. With the keyboard-controls box checked, a click only selects a node, Tab cycles nodes
 * and direction keys move the selection through the view model.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using Microsoft.Xna.Framework;
using DallaNo.Print.Distort;
using DallaNo.ViewModels;

namespace DallaNo.Views;

    /// <summary>
/// Interaction logic for Distort2View.xaml
/// </summary>
public partial class Distort2View : WindowBase, iDistort2View
{
    /// <summary>
    /// Passing false to WindowBase keeps ordinary maximize behaviour, with no borderless mode.
    /// </summary>
    public Distort2View ()
        : base(false)
    {
        InitializeComponent();

        // Binds close, maximize, minimize and restore to this window's command handlers in
        // WindowBase.
        this.setupChromeCommands();
    }

    /// <summary>
    /// The node being dragged, or null when no mouse drag is active; MouseMove does nothing while
    /// it is null.
    /// </summary>
    private Distort2ViewModel.Node captured;
    /// <summary>
    /// x_shape/y_shape hold the node's accumulated position; x_canvas/y_canvas hold the last
    /// pointer position on theCanvas. Both pairs are set when a drag starts.
    /// </summary>
    private double x_shape, x_canvas;
    private double y_shape, y_canvas;
    /// <summary>
    /// Releases mouse capture and ends any drag, so later MouseMove events are ignored.
    /// </summary>
    void uncapture ()
    {
        Mouse.Capture(null);
        captured = null;
    }
    /// <summary>
    /// The ellipse that took the last button press and holds mouse capture during a drag.
    /// </summary>
    private FrameworkElement source;
    private PreviewGrid m_grid;
    PreviewGrid iDistort2View.grid => m_grid;

    private void theCanvas_Loaded (object sender, RoutedEventArgs routedEventArgs)
    {
        var vm = DataContext as Distort2ViewModel;
        // Without a Distort2ViewModel as DataContext, neither the grid nor the markers are
        // created.
        if (vm == null)
            return;

        this.m_grid = new PreviewGrid(theCanvas, false);
        // Subscribing keeps the grid in step with later changes; the direct call draws the current
        // parameters at once.
        vm.evtPreviewDistortion += m_grid.preview;
        m_grid.preview(vm.distParams);

        var r = ProjectorResolution.dragMarkerRadius;
        foreach (var node in vm.getAllNodes())
        {
            var elem = new Ellipse();
            theCanvas.Children.Add(elem);
            elem.DataContext = node;
            elem.Width = r * 2;
            elem.Height = r * 2;
            elem.Fill = Brushes.Gray;
            elem.Stroke = Brushes.White;
            elem.StrokeThickness = 1.5;
            elem.Margin = new Thickness(-1000);
            elem.Cursor = Cursors.Hand;
            // Left, Top and Fill come from the node through bindings, so moving a node in the view
            // model moves its ellipse.
            elem.SetBinding(Canvas.LeftProperty, "x");
            elem.SetBinding(Canvas.TopProperty, "y");
            elem.SetBinding(Ellipse.FillProperty, "fill");
            elem.MouseLeftButtonDown += Ellipse_MouseLeftButtonDown;
            elem.MouseMove += Ellipse_MouseMove;
            elem.MouseLeftButtonUp += Ellipse_MouseLeftButtonUp;
        }

        // The handler goes on the containing window, so keys reach handleKey wherever focus is in
        // that window.
        GetWindow(this).KeyDown += this.handleKey;
    }

    /// <summary>
    /// The cast throws if DataContext is not a Distort2ViewModel.
    /// </summary>
    Distort2ViewModel viewModel => (Distort2ViewModel)this.DataContext;
    /// <summary>
    /// An indeterminate (null) check state counts as unchecked.
    /// </summary>
    bool keyControls => this.cbKeyboardControls.IsChecked == true;

    void Ellipse_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        this.source = (FrameworkElement)sender;
        this.captured = this.source.DataContext as Distort2ViewModel.Node;
        if (captured == null)
            return;
        viewModel.nodeSelected(this.captured);
        // In keyboard mode a click only selects the node; clearing captured stops any drag.
        if (this.keyControls)
        {
            this.captured = null;
            return;
        }
        
        // Capture keeps MouseMove events coming to this ellipse even when the pointer moves faster
        // than the marker and leaves it.
        Mouse.Capture(source);

        x_shape = Canvas.GetLeft(source);
        x_canvas = e.GetPosition(theCanvas).X;

        y_shape = Canvas.GetTop(source);
        y_canvas = e.GetPosition(theCanvas).Y;

        e.Handled = true;
    }
    
    /// <summary>
    /// In mouse mode, releasing the button clears the selection; in keyboard mode the node stays
    /// selected for later key presses.
    /// </summary>
    void Ellipse_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!this.keyControls)
            this.viewModel.nodeSelected(null);
        uncapture();
    }

    void Viewbox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (captured != null)
            uncapture();
        viewModel.nodeSelected(null);
    }
    static readonly Vector2 vLeft = new Vector2(1, 0);
    static readonly Vector2 vRight = new Vector2(-1, 0);
    static readonly Vector2 vUp = new Vector2(0, -1);
    static readonly Vector2 vDown = new Vector2(0, 1);
    /// <summary>
    /// Arrow keys, numpad 4/6/8/2 and A/D/W/S all map onto the same four vectors.
    /// </summary>
    static readonly Dictionary<Key, Vector2> directions = new Dictionary<Key, Vector2>
    {
        { Key.Left, vLeft },
        { Key.Right, vRight },
        { Key.Up, vUp },
        { Key.Down, vDown },
        { Key.NumPad4, vLeft },
        { Key.NumPad6, vRight },
        { Key.NumPad8, vUp },
        { Key.NumPad2, vDown },
        { Key.A, vLeft },
        { Key.D, vRight },
        { Key.W, vUp },
        { Key.S, vDown },
    };
    static bool isShiftDown => Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
    /// <summary>
    /// Tab is handled only in keyboard mode. Mapped direction keys go to keyboardMove whatever the
    /// checkbox says, and Shift is passed along to both calls. Unmapped keys are ignored, and
    /// e.Handled is never set.
    /// </summary>
    private void handleKey (object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Tab && this.keyControls)
        {
            this.viewModel.keyboardNext(isShiftDown);
            return;
        }
        if (!directions.TryGetValue(e.Key, out var dir))
            return;
        
        this.viewModel.keyboardMove(dir, isShiftDown);
    }
    /// <summary>
    /// Switching between mouse and keyboard mode drops any current selection.
    /// </summary>
    private void cbKeyboardControls_Click (object sender, RoutedEventArgs e)
    {
        this.viewModel.nodeSelected(null);
    }

    /// <summary>
    /// The node moves at half the pointer's speed, for finer placement.
    /// </summary>
    private static readonly double mouseMoveScale = 0.5;
    void Ellipse_MouseMove(object sender, MouseEventArgs e)
    {
        if (captured == null)
            return;
        var x = e.GetPosition(theCanvas).X;
        var y = e.GetPosition(theCanvas).Y;

        // Example: with x_canvas at 100 and the pointer now at 110, dx is 10, x_shape grows by 5
        // and x_canvas becomes 110.
        var dx = x - x_canvas;
        x_shape += dx * mouseMoveScale;
        x_canvas = x;

        var dy = y - y_canvas;
        y_shape += dy * mouseMoveScale;
        y_canvas = y;
        
        // The position is narrowed to float for the Vector2.
        this.viewModel.nodeDragged(this.captured, new Vector2((float)x_shape, (float)y_shape));
    }

    private void Canvas_MouseLeave(object sender, MouseEventArgs e)
    {
        this.uncapture();
    }
}
