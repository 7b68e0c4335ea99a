/*
 * Declares two enums for the supports panel: eLabelContent with the members raw and index1, and
 * eEntry, which has one value per support-generation setting. Each eEntry value carries a
 * Description attribute giving its meaning and unit, millimeters or degrees.
 */
using Microsoft.Xna.Framework;
using DallaNo.Interop;
using DallaNo.LeftPanel.ViewModels.Supports;
using DallaNo.Print;
using DallaNo.Print.Commands;
using DallaNo.Print.Control;
using DallaNo.Print.Project;
using System;
using System.ComponentModel;
using System.Linq;
using static System.FormattableString;

namespace DallaNo.LeftPanel.ViewModels.Supports
{
    internal enum eLabelContent : byte
    {
        raw, index1
    }

    /// <summary>
    /// Values are numbered from zero in declaration order, so supportFrequency is 0 and minMergeZ
    /// is 6; reordering members changes the numbers seen by any code that stores or casts them.
    /// </summary>
    public enum eEntry
    {
        [Description("How dense should the supports be placed")]
        supportFrequency,

        [Description("Diameter of touch points, in millimeters")]
        touchPointSize,

        [Description("Diameter of support’s body, in millimeters")]
        supportThickness,

        [Description("Model’s lift height, in millimeters from the build plate")]
        liftHeight,

        [Description("Maximum allowed angle between support tip and vertical axis, in degrees")]
        stemAngle,

        [Description("Horizontal diameter of the support’s base (the flat round thing on the build plate), in millimeters")]
        baseDiameter,

        [Description("The supports aren’t allowed to merge below this height, in millimeters from the build plate")]
        minMergeZ,
    }
}
