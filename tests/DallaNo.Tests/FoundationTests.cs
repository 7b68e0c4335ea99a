/*
 * Checks the program's base code against the data config file and fixed inputs: XmlConfig's
 * reading and its text rules, the step function behind print time estimates, and the logger. The
 * logging test reads the config first, because the log path joins the config's logging file path
 * to the profile directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DallaNo.Interop;
using Xunit;

namespace DallaNo.Tests
{
	public class FoundationTests
	{
		[Fact]
		public void configIsReadFromDataConfigXml()
		{
			XmlConfig.read();
			var cfg = XmlConfig.instance;
			Assert.Equal(eLogLevel.Info, cfg.logging.eLevel);
			Assert.Equal(new[] { "optoma", "infocus", "vivitek" }, cfg.projectors.projectors.Select(p => p.id));
			Assert.Equal(new float[] { 0, 2, 4, 6, 8, 10 }, cfg.supports.controls.liftHeight.valuesArray());
			Assert.Equal(75.0f, cfg.supports.builder.degMaxStemAngle);	// absent from the file: the default
		}

		[Fact]
		public void configTextRules()
		{
			Assert.Equal(eLogLevel.Warning, new XmlConfig.Logging { level = "Loud" }.eLevel);
			// Commas, semicolons and spaces all separate values, and a part that is not a number
			// is dropped.
			Assert.Equal(new float[] { 1, 3 }, new XmlConfig.SliderRange { values = "1, x;3" }.valuesArray());
			// Written with dots, read the same under a comma-decimal culture.
			var culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try { Assert.Equal(new float[] { 0.5f, 1.5f }, new XmlConfig.SliderRange { values = "0.5 1.5" }.valuesArray()); }
			finally { CultureInfo.CurrentCulture = culture; }
			// Bounds come back in order, an unparsable lower bound reads as negative infinity, and
			// an empty text reads as 0 to 0.
			var r = XmlConfig.parseFloatRange("8-2");
			Assert.Equal((2f, 8f), (r.from, r.to));
			r = XmlConfig.parseFloatRange("x-8");
			Assert.Equal((float.NegativeInfinity, 8f), (r.from, r.to));
			r = XmlConfig.parseFloatRange("");
			Assert.Equal((0f, 0f), (r.from, r.to));
		}

		[Fact]
		public void printTimeStepFunctionGivesLayerTimes()
		{
			// As PrintTimeEstimate builds it: 3 bottom layers of 10 s, then 5 s, plus 2 s on the
			// support tip layers 4 and 5.
			var sf = new StepFunction();
			sf.addStep(3, 10, 5);
			sf.addSquare(new sLayersRange { first = 4, count = 2 }, 2);
			var ranges = sf.ranges(8).ToArray();
			// Layers 0–2 take 10 s, layer 3 takes 5 s, layers 4–5 take 5 + 2 = 7 s and layers 6–7
			// take 5 s. From layer 0 that sums to 30 + 5 + 14 + 10 = 59, and from layer 6 to 2 × 5
			// = 10.
			Assert.Equal(new[] { Tuple.Create(3, 10.0), Tuple.Create(1, 5.0), Tuple.Create(2, 7.0), Tuple.Create(2, 5.0) }, ranges);
			Assert.Equal(7.0, sf.valueAt(5));
			var left = new StepFunctionIntegral(ranges);
			Assert.Equal(59.0, left.integralToInf(0));
			Assert.Equal(10.0, left.integralToInf(6));
			Assert.Throws<ArgumentOutOfRangeException>(() => sf.addStep(0, 1, -1));
		}

		[Fact]
		public void loggerWritesToItsFileAtItsLevel()
		{
			XmlConfig.read();
			// A fresh mark keeps lines from earlier runs in the same log file from matching.
			string mark = Guid.NewGuid().ToString();
			Logger.Info("info {0}", mark);
			Logger.Debug("debug {0}", mark);
			string path = Path.Combine(CommandLine.profileDirectory, XmlConfig.instance.logging.filePath);
			using (var sr = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				var text = sr.ReadToEnd();
				Assert.Contains("\tInfo\tManaged\tinfo " + mark, text);
				// The config's level is Info, so the Debug line is left out.
				Assert.DoesNotContain("debug " + mark, text);
			}
		}
	}
}
