/*
 * Exposes a distortion view's PreviewGrid through an interface.
 */
using System.Windows;
using DallaNo.Print.Distort;

namespace DallaNo.Views
{
    internal interface iDistort2View 
    {
        PreviewGrid grid { get; }
    }
}
