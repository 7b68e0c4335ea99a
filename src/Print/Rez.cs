/*
 * Describes each printer resolution by its build area in mm and its approximate pixel pitch in
 * microns. r25 and r42 use fixed values. custom derives its values from the settings' custom build
 * size and the projector's pixel count. The static constructor builds the list of available
 * resolutions once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DallaNo.Print
{
    class Rez
    {
        public readonly ePrinterResolution res;
        public readonly double mmWidth;
        public readonly double mmHeight;
        public readonly double approxMicrons;
        public static readonly Rez[] all;

        public Rez(ePrinterResolution r)
        {
            this.res = r;
            switch (r)
            {
                case ePrinterResolution.r25:
                    approxMicrons = 25;
                    mmWidth = 48.0;
                    mmHeight = 27.0;
                    break;
                case ePrinterResolution.r42:
                    approxMicrons = 42;
                    mmWidth = 80.0;
                    mmHeight = 45.0;
                    break;
                case ePrinterResolution.custom:
                    var custSize = Settings.instance.customBuildAreaSize;
                    mmWidth = custSize.x;
                    mmHeight = custSize.y;
                    // Microns per pixel along each axis: with a 96×54 mm area on a 1920×1080
                    // projector, both give 50.
                    var fromX = (mmWidth * 1000/ ProjectorResolution.size.Width);
                    var fromY = (mmHeight * 1000 / ProjectorResolution.size.Height);
                    approxMicrons = (fromX + fromY) / 2;
                    // The averaged pitch is rounded to three significant digits, so 41.666 becomes
                    // 41.7.
                    approxMicrons = MiscUtils.RoundToSignificantDigits(approxMicrons, 3);
                    break;
                default:
                    throw new ArgumentException();
            }
        }

        public override string ToString()
        {
            // Formats the build area in mm, for example "48×27".
            return string.Format("{0}×{1}", mmWidth, mmHeight);
        }

        static Rez()
        {
            List<Rez> l = new List<Rez>(3);
            l.Add(new Rez(ePrinterResolution.r25));
            l.Add(new Rez(ePrinterResolution.r42));
            // custom is listed only when a custom size is set and developer mode is on. The list
            // is built once, so later settings changes do not alter it.
            if (Settings.instance.customBuildAreaSize != null && CommandLine.developer )
                l.Add(new Rez(ePrinterResolution.custom));
            all = l.ToArray();
        }
    }
}
