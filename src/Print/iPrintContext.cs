/*
 * Defines what a running print works with: a disposable context that bundles the client, profile,
 * port, motors controller and projector window. Enums key the profile's integer positions, moves
 * and speeds. Printing code reads settings by key through iProfile and reports back through
 * iPrintClient, whose ipc object receives pauses along with the context.
 */
using DallaNo.Interop;
using DallaNo.Print.Control;
using DallaNo.Print.Project;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;

namespace DallaNo.Print
{
    /// <summary>
    /// Keys passed to iProfile.abs, which returns an int.
    /// </summary>
    public enum eAbsKey : byte
    {
        [Description("Z lift immediately after homing cycle")]
        homeLift,

        [Description("X move at the start of the printing")]
        headerX,

        [Description("Z move at the start of the printing")]
        headerZ,

        [Description("Z raise while paused")]
        manualUpZ,

        [Description("Z move at the end of the printing")]
        footerZ,
    }

    /// <summary>
    /// The XmlEnum names make XmlSerializer write r25 as "25" and r42 as "42"; custom keeps its
    /// member name.
    /// </summary>
    public enum ePrinterResolution : byte
    {
        [XmlEnum(Name = "25")]
        r25,

        [XmlEnum(Name = "42")]
        r42,

        custom,
    }

    /// <summary>
    /// Keys passed to iProfile.rel, which returns an int.
    /// </summary>
    public enum eRelKey : byte
    {
        [Description("X movement while printing")]
        printX,

        [Description("Z movement while printing")]
        printZ,
    }

    /// <summary>
    /// Keys passed to iProfile.speed. This enum reuses eAbsKey names but adds print, bottom-layer
    /// and resume entries, so the numbers differ: headerZ is 2 in both enums, but manualUpZ is 3 in
    /// eAbsKey and 9 here, and footerZ is 4 there and 12 here. Casting between the two enums
    /// therefore picks the wrong key.
    /// </summary>
    public enum eSpeedKey : byte
    {
        [Description("Z lift immediately after homing cycle")]
        homeLift,

        [Description("X move at the start of the printing")]
        headerX,

        [Description("Z move at the start of the printing")]
        headerZ,

        [Description("X raise while printing")]
        printUpX,

        [Description("Z raise while printing")]
        printUpZ,

        [Description("Z raise while printing a few initial layers")]
        printUpZBottom,

        [Description("X drop while printing")]
        printDownX,

        [Description("X drop while printing a few initial layers")]
        printDownXBottom,

        [Description("Z drop while printing")]
        printDownZ,

        [Description("Z raise while paused, also calibration")]
        manualUpZ,

        [Description("X restore while resuming after pause")]
        manualRestoreX,

        [Description("Z restore while resuming after pause")]
        manualRestoreZ,

        [Description("Z move at the end of the printing")]
        footerZ,
    }

    public enum eTimeMeasure : byte
    {
        MoveCommands,
        MoveDelay,
        MoveMisc,
        PreExposure,
        Project,
        ProjectSupports,
        PostExposure,
    }

    interface iIpcForServer
    {
        Task<bool> processPause(iPrintContext context);
    }

    /// <summary>
    /// The reporting side of a print: log messages, a confirm question answered asynchronously with
    /// a MessageBoxResult, a progress value, and the ipc object.
    /// </summary>
    interface iPrintClient
    {
        void logMessage(eLogLevel level, string message);

        Task<MessageBoxResult> confirm(string question, MessageBoxButton buttons);

        void progress(double complete);

        iIpcForServer ipc { get; }
    }

    /// <summary>
    /// A command reaches every collaborator through this one object, which is passed to
    /// iPrintCommand.exec.
    /// </summary>
    interface iPrintContext : IDisposable
    {
        iPrintClient client { get; }

        iProfile profile { get; }

        iBeldelinPort port { get; }

        MotorsController controller { get; }

        iProjectWindow projector { get; }
    }

    interface iProfile
    {
        int speed(eSpeedKey key);

        int abs(eAbsKey key);

        int rel(eRelKey key);

        [Description("Exposure time")]
        TimeSpan exposure { get; }

        [Description("Exposure time for a bottom layer")]
        TimeSpan exposureBottom { get; }

        double extraSupportsExposureMul { get; }

        TimeSpan extraSupportsExposure { get; }

        [Description("Count of bottom layers")]
        int bottomLayers { get; }

        /// <summary>
        /// Takes both the layer thickness and the layer index, so the returned delay can vary from
        /// layer to layer.
        /// </summary>
        TimeSpan beforeExposureDelay(int layerThickness, int layer);

        [Description("Layer thickness, microns")]
        int layerMicrons { get; }
    }
}
