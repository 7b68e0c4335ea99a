/*
 * Builds the slider entries for automatic and manual support generation from configured slider
 * ranges, and maps slider values back into support parameters. ControlValues overlays the active
 * print profile's support controls onto the global ones, field by field. SupportInterop turns the
 * merged controls into cached EntryTypeInfo arrays in its static constructor and again whenever
 * rebuildEntries is called, so a profile change shows only after that call. Callers get new
 * EntryBase lists from the cached arrays through autoEntries or manualEntries, and write edited
 * values back through autoApply, which looks each entry up by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using DallaNo.Interop;

namespace DallaNo.LeftPanel.ViewModels.Supports
{
	internal static class ControlValues
	{
		/// <summary>
		/// Returns the global controls object itself when no profile is active or the profile has
		/// no support controls; otherwise returns a newly built merged object.
		/// </summary>
		public static XmlConfig.Supports.Controls current()
		{
			var global = XmlConfig.instance.supports.controls;
			XmlConfig.Supports.Controls materialSpecific = null;

			var profile = Settings.instance.printProfile.profile;
			if(profile != null)
				materialSpecific = profile.supportControls;

			return merge(global, materialSpecific);
		}

		/// <summary>
		/// Reflection copies only public fields of type SliderRange, so any other field of the
		/// result keeps whatever the constructor gave it. For each such field the profile value,
		/// when present, overrides member by member in the SliderRange overload.
		/// </summary>
		private static XmlConfig.Supports.Controls merge(XmlConfig.Supports.Controls a, XmlConfig.Supports.Controls b)
		{
			if(b == null)
				return a;
			var merged = new XmlConfig.Supports.Controls();
			foreach(var field in typeof(XmlConfig.Supports.Controls).GetFields().Where(i => i.FieldType == typeof(XmlConfig.SliderRange)))
			{
				XmlConfig.SliderRange av = (XmlConfig.SliderRange)field.GetValue(a);
				XmlConfig.SliderRange bv = (XmlConfig.SliderRange)field.GetValue(b);
				var combined = merge(av, bv);
				field.SetValue(merged, combined);
			}

			return merged;
		}

		/// <summary>
		/// A profile range overrides only the parts it sets: values when non-empty, defaultIndex
		/// when above zero. Example: global values "1, 2, 3" with index 1 and profile values empty
		/// with index 2 give "1, 2, 3" with index 2. A profile index of 0 can therefore never
		/// replace the global index.
		/// </summary>
		private static XmlConfig.SliderRange merge(XmlConfig.SliderRange a, XmlConfig.SliderRange b)
		{
			if(b == null)
				return a;
			var combined = new XmlConfig.SliderRange();
			combined.values = a.values;
			combined.defaultIndex = a.defaultIndex;
			if(b.values.notEmpty())
				combined.values = b.values;
			if(b.defaultIndex > 0)
				combined.defaultIndex = b.defaultIndex;
			return combined;
		}
	}

	internal static class SupportInterop
	{
		/// <summary>
		/// Fills the caches on first use of the class, so autoEntries, manualEntries and autoApply
		/// always find built arrays.
		/// </summary>
		static SupportInterop()
		{
			rebuildEntries();
		}

		private static EntryTypeInfo[] autoAll;
		private static EntryTypeInfo[] manualAll;
		/// <summary>
		/// Keyed by entry id for autoApply and covering the automatic set only.
		/// </summary>
		private static Dictionary<eEntry, EntryTypeInfo> autoDict;

		private static IEnumerable<EntryTypeInfo> autoEntriesImpl(XmlConfig.Supports.Controls ctl)
		{
			// Designer previews get fixed placeholder ranges instead of reading configuration.
			if(Caliburn.Micro.Execute.InDesignMode)
			{
				var dummyRange = new XmlConfig.SliderRange {values = "1, 2, 3, 4, 5", defaultIndex = 3};
				
				yield return EntryTypeInfo.slider(eEntry.supportFrequency, "Support Frequency", dummyRange, eLabelContent.raw);
				yield return EntryTypeInfo.slider(eEntry.liftHeight, "Models Lift Height", dummyRange, eLabelContent.raw);
				yield return EntryTypeInfo.slider(eEntry.touchPointSize, "Touch Point Size", dummyRange, eLabelContent.raw);
				yield return EntryTypeInfo.slider(eEntry.supportThickness, "Support Thickness", dummyRange, eLabelContent.raw);
				yield return EntryTypeInfo.slider(eEntry.stemAngle, "Max. Stem Angle", dummyRange, eLabelContent.raw);
				yield return EntryTypeInfo.slider(eEntry.baseDiameter, "Base Diameter", dummyRange, eLabelContent.raw);
				yield break;
			}

			// Support Frequency alone labels its values with index1; every other slider shows the
			// raw value.
			yield return EntryTypeInfo.slider(eEntry.supportFrequency, "Support Frequency", ctl.supportFrequency, eLabelContent.index1);
			yield return EntryTypeInfo.slider(eEntry.liftHeight, "Models Lift Height", ctl.liftHeight, eLabelContent.raw);
			yield return EntryTypeInfo.slider(eEntry.touchPointSize, "Touch Point Size", ctl.touchPointSize, eLabelContent.raw);
			yield return EntryTypeInfo.slider(eEntry.supportThickness, "Support Thickness", ctl.supportThickness, eLabelContent.raw);
			yield return EntryTypeInfo.slider(eEntry.stemAngle, "Max. Stem Angle", ctl.stemAngle, eLabelContent.raw);
			yield return EntryTypeInfo.slider(eEntry.minMergeZ, "Support Merging", ctl.minMergeZ, eLabelContent.raw);
			yield return EntryTypeInfo.slider(eEntry.baseDiameter, "Base Diameter", ctl.baseDiameter, eLabelContent.raw);
		}

		/// <summary>
		/// Unlike the automatic set, this one has no frequency, lift height or thickness slider.
		/// </summary>
		private static IEnumerable<EntryTypeInfo> manualEntriesImpl(XmlConfig.Supports.Controls ctl)
		{
			if(Caliburn.Micro.Execute.InDesignMode)
			{
				var dummyRange = new XmlConfig.SliderRange {values = "1, 2, 3, 4, 5", defaultIndex = 3};
				
				yield return EntryTypeInfo.slider(eEntry.touchPointSize, "Touch Point Size", dummyRange, eLabelContent.raw);
				yield return EntryTypeInfo.slider(eEntry.stemAngle, "Max. Stem Angle", dummyRange, eLabelContent.raw);
				yield return EntryTypeInfo.slider(eEntry.baseDiameter, "Base Diameter", dummyRange, eLabelContent.raw);
				yield break;
			}

			yield return EntryTypeInfo.slider(eEntry.touchPointSize, "Touch Point Size", ctl.touchPointSize, eLabelContent.raw);
			yield return EntryTypeInfo.slider(eEntry.stemAngle, "Max. Stem Angle", ctl.stemAngle, eLabelContent.raw);
			yield return EntryTypeInfo.slider(eEntry.minMergeZ, "Support Merging", ctl.minMergeZ, eLabelContent.raw);
			yield return EntryTypeInfo.slider(eEntry.baseDiameter, "Base Diameter", ctl.baseDiameter, eLabelContent.raw);
		}

		
		/// <summary>
		/// The supported radius and the minimum distance between supports both take the same slider
		/// value.
		/// </summary>
		private static void supportFrequency(ref sSupportParams p, float sliderValue)
		{
			p.mmSupportedRadius    = sliderValue;
			p.mmSupportMinDistance = sliderValue;
		}

		/// <summary>
		/// The slider gives a diameter, halved to the head radius. The cone length scales with that
		/// radius, is capped just below the lower bound of the merged stem length range when that
		/// bound exceeds 0.5, and is capped at half the stem length. Example: slider 0.8 gives
		/// radius 0.4; a factor of 2 makes the cone 0.8, a range starting at 0.6 caps it to 0.5,
		/// and a stem length of 1.2 allows 0.6, so 0.5 is stored.
		/// </summary>
		private static void touchPointSize(ref sSupportParams p, float sliderValue)
		{
			p.mmHeadRadius = sliderValue / 2;
			var builder = XmlConfig.instance.supports.builder;
			float coneLength = builder.rStemBallConeLength * p.mmHeadRadius;
			var range = XmlConfig.parseFloatRange(builder.mmMergedStemLength);
			if(range.from > 0.5)
				coneLength = Math.Min(coneLength, range.from - .1f);
			coneLength = Math.Min(coneLength, builder.mmStemLength / 2);
			p.mmStemBallConeLength = coneLength;
		}

		/// <summary>
		/// Half the slider value sets the body radius and, scaled by the configured multiplier, the
		/// stem base radius; the base Z radius takes the larger of that half and the configured
		/// minimum Z.
		/// </summary>
		private static void supportThickness(ref sSupportParams p, float sliderValue)
		{
			float r = sliderValue / 2;
			p.mmBodyRadius = r;
			p.mmStemBaseRadius = r * XmlConfig.instance.supports.builder.stemBaseRadiusMul;
			float minZ = (float)XmlConfig.instance.supports.builder.mmBaseRadius.z;
			if(minZ > r)
				r = minZ;
			var v = p.mmBaseRadius;
			v.Z = r;
			p.mmBaseRadius = v;
		}

		private static void stemAngle(ref sSupportParams p, float sliderValue)
		{
			p.degMaxStemAngle = sliderValue;
		}
		/// <summary>
		/// Only X and Y of the base radius follow this slider; Z keeps what supportThickness
		/// stored.
		/// </summary>
		private static void baseDiameter(ref sSupportParams p, float sliderValue)
		{
			float r = sliderValue / 2;
			var v = p.mmBaseRadius;
			v.X = r;
			v.Y = r;
			p.mmBaseRadius = v;
		}
		
		/// <summary>
		/// Writes the global preprocess configuration rather than p, so the value reaches every
		/// later reader of that setting.
		/// </summary>
		private static void liftHeight(ref sSupportParams p, float sliderValue)
		{
			XmlConfig.instance.supports.preprocess.mmBaseClearance = sliderValue; 
		}

		private static void minMergeZ(ref sSupportParams p, float sliderValue)
		{
			p.mmMinBranchZ = sliderValue;
		}
		
		/// <summary>
		/// Each EntryTypeInfo creates its entry from the current values in p; the list keeps the
		/// order of the source array.
		/// </summary>
		public static IList<EntryBase> getEntries(EntryTypeInfo[] all, ref sSupportParams p)
		{
			var list = new List<EntryBase>(all.Length);
			foreach(var itemInfo in all)
				list.Add(itemInfo.init(ref p));
			return list;
		}

		public static IList<EntryBase> autoEntries(ref sSupportParams p)
		{
			return getEntries(autoAll, ref p);
		}

		public static IList<EntryBase> manualEntries(ref sSupportParams p)
		{
			return getEntries(manualAll, ref p);
		}

		/// <summary>
		/// The dictionary indexer throws KeyNotFoundException for an entry whose id is not in the
		/// automatic set.
		/// </summary>
		public static void autoApply(IEnumerable<EntryBase> entries, ref sSupportParams p)
		{
			foreach(var e in entries)
				autoDict[e.id].store(ref p, e);
		}

		/// <summary>
		/// Reads the controls once so both sets use the same merged ranges; ToDictionary throws if
		/// two automatic entries share an id.
		/// </summary>
		public static void rebuildEntries()
		{
			var ctl = ControlValues.current();
			autoAll = autoEntriesImpl(ctl).ToArray();
			autoDict = autoAll.ToDictionary(i => i.id);
			manualAll = manualEntriesImpl(ctl).ToArray();
		}
	}

	public abstract class EntryBase : Caliburn.Micro.PropertyChangedBase
	{
		internal readonly eEntry id;

		private static readonly Dictionary<eEntry, string> s_descriptions = new Dictionary<eEntry, string>();
		private static readonly System.Windows.Media.SolidColorBrush brushNormal = new System.Windows.Media.SolidColorBrush(MiscUtils.parseColor("#B8B8B8"));
		private static readonly System.Windows.Media.SolidColorBrush brushFrequency = new System.Windows.Media.SolidColorBrush(MiscUtils.parseColor("#c7bb96"));

		/// <summary>
		/// Builds the id-to-description table from the DescriptionAttribute on each eEntry member;
		/// the FieldType test skips the enum's instance value field, and a member without the
		/// attribute makes this type initializer throw.
		/// </summary>
		static EntryBase()
		{
			foreach(var f in typeof(eEntry).GetFields())
			{
				if(f.FieldType != typeof(eEntry))
					continue;
				eEntry id = (eEntry)f.GetRawConstantValue();
				var descr = f.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>().Description;
				s_descriptions.Add(id, descr);
			}
		}

		public abstract void reset();

		public string description
		{
			get { return s_descriptions[id]; }
		}

		public string label { get; private set; }

		internal EntryBase(eEntry entry, string label)
		{
			this.id = entry;
			this.label = label;
		}

		/// <summary>
		/// Support Frequency gets its own brush; every other entry shares the normal one.
		/// </summary>
		public System.Windows.Media.Brush brushForeground
		{
			get
			{
				switch(id)
				{
					case eEntry.supportFrequency :
						return brushFrequency;
 
					default: return brushNormal;
				}
			}
		}

	}
}
