/*
 * Declares the projector contracts. iProjectWindow takes a Layers set and shows black or a slice
 * chosen by index. iProjector is a disposable, task-based wrapper for test patterns, distortion
 * and gradient setup, and a run method that takes an async callback returning bool.
 */
using DallaNo.Interop;
using DallaNo.Print.Distort;
using System;
using System.Threading.Tasks;

namespace DallaNo.Print.Project
{
    enum ePowerCommand : byte
    {
        /// <summary>
        /// As byte values, Off is 0 and On is 1.
        /// </summary>
        Off, On
    }

    interface iProjectWindow
    {
        void setLayers(Layers layers);

        int totalSlices { get; }

        void showBlack();

        bool showSlice(int i, bool onlyTips);
    }

    interface iProjector : IDisposable
    {
        Task showBlack();

        Task showWhite();

        Task showRedGrid();

        Task distortionSetParams(DistortionParams dist);

        iProjectWindow window { get; }

        Task<bool> run(Func<Task<bool>> fn);

        Task showSingleSlice(Layers layers, int n, bool onlyTips);

        Task previewGradient(GradientParams dark, GradientParams light);

        Task resetGradient();
    }
}
