/*
 * Caches one copy of each source material per palette texture, with the palette set as its base
 * map. Get returns the cached copy, recreating it if it was destroyed, and sets its emission to
 * the given glow colour times the shared intensity. ApplyGlow stores a new intensity and reapplies
 * it to every cached copy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elbevo.Game
{
	/// Ein Material je Kombination aus Quell-Material und Teampalette. Die Kopien
	/// werden zwischengespeichert; ihre Emission folgt der Teamfarbe und einer
	/// gemeinsamen Leuchtstaerke.
	public static class TeamMaterials
	{
		private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
		private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

		/// <summary>
		/// Keyed by the pair of source and palette, so each source gets one copy per palette.
		/// </summary>
		private static readonly Dictionary<(Material, Texture), Entry> Entries = new();
		/// <summary>
		/// Starts at 0, so emission stays black until ApplyGlow is called.
		/// </summary>
		private static float _glowIntensity;

		private class Entry
		{
			public Material Material;
			public Color GlowColor;
		}

		public static Material Get(Material source, Texture palette, Color glowColor)
		{
			// Without a source or a palette, the source is returned as it is, without a copy.
			if (!source || !palette)
			{
				return source;
			}

			var key = (source, palette);
			if (!Entries.TryGetValue(key, out Entry entry) || !entry.Material)
			{
				var copy = new Material(source) { name = $"{source.name} ({palette.name})" };
				copy.SetTexture(BaseMapId, palette);
				entry = new Entry { Material = copy };
				Entries[key] = entry;
			}

			entry.GlowColor = glowColor;
			entry.Material.SetColor(EmissionColorId, glowColor * _glowIntensity);
			return entry.Material;
		}

		public static void ApplyGlow(float intensity)
		{
			_glowIntensity = intensity;
			foreach (Entry entry in Entries.Values)
			{
				if (entry.Material)
				{
					entry.Material.SetColor(EmissionColorId, entry.GlowColor * intensity);
				}
			}
		}
	}
}
