/*
 * An Image that switches to nearest-neighbour scaling before each render, so enlarged pixels stay
 * sharp square blocks instead of blurred.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DallaNo.Views;

public class PixelatedImage : Image
{
    protected override void OnRender(DrawingContext dc)
    {
        VisualBitmapScalingMode = BitmapScalingMode.NearestNeighbor;
        base.OnRender(dc);
    }
}
