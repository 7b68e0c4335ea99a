/*
 * Keeps the projector models loaded from configuration in a case-insensitive lookup by id, with
 * the first entry as the default. It resolves the model and distortion for the projector id in
 * settings, and falls back to the default when that id is empty or unknown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DallaNo.Utils;
using DallaNo.Interop;
using DallaNo.ViewModels;

namespace DallaNo.Print.Project {
	internal static class ProjectorModels {
		public static ComboItemVM<string>[] projectorNames { get; private set; }
		
		private static XmlConfig.Projector defaultProjector;
		private static Dictionary<string, XmlConfig.Projector> projectors;

		public static bool hasProjector( string m ) {
			if ( MiscUtils.isEmpty( m ) ) return false;
			return projectors.ContainsKey( m );
		}

		public static string defaultProjectorId { get { return defaultProjector.id; } }

		public static void init( XmlConfig.Projector[] arr ) {
			// The array needs at least one entry. The default model gets one default distortion if
			// it has none, so defaultDistortion can index its first entry.
			defaultProjector = arr[0];
			projectorNames = arr.Select( p => Combo.item( p.name, p.id ) ).ToArray();
			// Two ids that differ only in case make ToDictionary throw.
			projectors = arr.ToDictionary( p => p.id, StringComparer.OrdinalIgnoreCase );
			if ( MiscUtils.isEmpty( defaultProjector.distortions ) ) {
				defaultProjector.distortions = new Distortion[1];
				defaultProjector.distortions[0] = new Distortion( DistortionParams.defaultParams,
					ePrinterResolution.r25, null );
			}
		}

		public static XmlConfig.Projector selected() {
			string id = Settings.instance.projectorId;
			if ( MiscUtils.isEmpty( id ) ) return defaultProjector;
			XmlConfig.Projector projector;
			if ( projectors.TryGetValue( id, out projector ) ) return projector;
			return defaultProjector;
		}

		public static Distortion defaultDistortion() {
			string id = Settings.instance.projectorId;
			XmlConfig.Projector pr;
			if ( !MiscUtils.isEmpty(id) && projectors.TryGetValue( id, out pr )
				&& !MiscUtils.isEmpty( pr.distortions ) ) {
				ePrinterResolution res = Settings.instance.printProfile.xyRes;
				// Prefers the distortion matching the print profile's resolution, and otherwise
				// takes the model's first distortion.
				Distortion dist = pr.distortions.FirstOrDefault( dd => dd.xyRes == res );
				if ( dist != null ) return dist;
				return pr.distortions.First();
			}
			return defaultProjector.distortions[0];
		}

		public static string name( string id ) {
			XmlConfig.Projector p;
			// Unlike selected, an unknown id throws here instead of falling back to the default.
			if ( projectors.TryGetValue( id, out p ) ) return p.name;
			throw new KeyNotFoundException( $"Projector with id={id} not found" );
		}
	}
}
