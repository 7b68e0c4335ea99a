/*
 * Resolves the projector color for an XY resolution from a Profile. A per-resolution extra
 * parameter wins, and otherwise the default entry of the profile's color list is used. Colors are
 * "r,g,b" strings. indexInProfile maps the current color back to a list index, save copies a list
 * entry into the extra parameter, and getProjectionColorString formats the color for the globally
 * selected resolution.
 */
using Caliburn.Micro;
using Microsoft.Win32;
using DallaNo.Print;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;

namespace DallaNo.Print
{
    static class ProjectColor
    {
        static private Color parse(string projectColor)
        {
            // Accepts comma, semicolon, slash or backslash as separators, so "255; 128 /0" parses
            // to (255,128,0). Components outside 0–255 or not numeric make byte.Parse throw.
            char[] sep = ",;/\\".ToCharArray();
            var cs = projectColor.Split(sep);
            if (3 != cs.Length)
                throw new ArgumentException("3 color components are required");

            byte r = byte.Parse(cs[0].Trim());
            byte g = byte.Parse(cs[1].Trim());
            byte b = byte.Parse(cs[2].Trim());
            return Color.FromArgb(0xFF, r, g, b);
        }

        static private Profile.ColorValue[] allColors(this Profile profile, ePrinterResolution xyRes)
        {
            // Returns null both when no entry exists for the resolution and when its list is
            // empty, so callers need only a null check.
            var pcs = profile.misc?.projectColors?.FirstOrDefault(pcs1 => pcs1.xyRes == xyRes);
            if (pcs == null || MiscUtils.isEmpty(pcs.colors))
                return null;
            return pcs.colors;
        }

        public static Color? getProjectionColor(this Profile profile, ePrinterResolution xyRes)
        {
            if (profile == null)
                return null;

            // An extra parameter for this resolution overrides the list even when no color list
            // exists.
            var pep = profile.misc?.extraParams?.FirstOrDefault(pep1 => pep1.xyRes == xyRes);
            if (pep != null)
                return parse(pep.projectColor);

            var c = allColors(profile, xyRes);
            if (c == null)
                return null;

            var def = c.FirstOrDefault(cv => cv.isDefault);
            if (def != null)
                return parse(def.projectColor);

            return null;
        }

        public static int? colorsInProfile(Profile profile, ePrinterResolution xyRes)
        {
            var c = allColors(profile, xyRes);
            if (c == null)
                return null;
            return c.Length;
        }

        static private int defaultColorIndex(this Profile.ColorValue[] colors)
        {
            return MiscUtils.findIndex(colors, cv => cv.isDefault);
        }

        static private int brightness(Color c) => c.R + c.G + c.B;

        public static int indexInProfile(Profile profile, ePrinterResolution xyRes)
        {
            var colors = allColors(profile, xyRes);
            if (colors == null)
                return -1;
            // The selected color may come from an extra parameter, so it is not guaranteed to
            // appear in the list.
            var selectedColor = profile.getProjectionColor(xyRes);
            if (selectedColor == null)
                return defaultColorIndex(colors);
            int oldInd = MiscUtils.findIndex(colors, c => parse(c.projectColor) == selectedColor.Value);
            if (oldInd >= 0) // found!
                return oldInd;
            // Falls back to the entry with the closest R+G+B sum. For a selected 200,200,200
            // (600), entries of 765 and 540 differ by 165 and 60, so the second is chosen. Because
            // of the strict <, ties keep the earlier index.
            int selectedBrightness = brightness(selectedColor.Value);
            int found = -1;
            int min = int.MaxValue;
            for (int i = 0; i < colors.Length; i++)
            {
                var br = Math.Abs(brightness(parse(colors[i].projectColor)) - selectedBrightness);
                if (br < min)
                {
                    min = br;
                    found = i;
                }
            }
            return found;
        }

        public static void save(Profile profile, ePrinterResolution xyRes, int ind)
        {
            var colors = allColors(profile, xyRes);
            if (colors == null)
                throw new ArgumentException("This profile contains no intensity values");
            if (ind >= colors.Length || ind < 0)
                throw new ArgumentOutOfRangeException("The intensity value is out of range");
            var projColor = colors[ind].projectColor;
            // The array is copied into a list so a new entry can be appended. An existing entry is
            // changed in place, so misc.extraParams is replaced only when an entry is added.
            var extraParams = new List<ProjectorExtraParam>(2);
            if (profile.misc.extraParams != null)
                extraParams.AddRange(profile.misc.extraParams);
            var pep = extraParams.FirstOrDefault(pep1 => pep1.xyRes == xyRes);
            if (pep == null)
            {
                pep = new ProjectorExtraParam();
                pep.xyRes = xyRes;
                extraParams.Add(pep);
                profile.misc.extraParams = extraParams.ToArray();
            }
            pep.projectColor = projColor;
        }

        public static string getProjectionColorString(this iProfile profile)
        {
            // Any iProfile that is not a Profile has no colors and yields null.
            var profileC = profile as Profile;
            if (profileC == null)
                return null;

            var xyRes = Settings.instance.printProfile.xyRes;
            var projColor = ProjectColor.getProjectionColor(profileC, xyRes);
            if (!projColor.HasValue)
                return null;

            return $"{projColor.Value.R},{projColor.Value.G},{projColor.Value.B}";
        }
    }
}
