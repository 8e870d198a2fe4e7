/*
 * Groups the tuning values for building a terrain splatmap, one group per colour channel. Channel
 * G holds debris near height edges and B holds paving around the bases. Channel A marks a zone
 * around the map centre, and noise breaks up all channels. The class holds only data, with
 * inspector ranges, and its distances are measured in height-map cells.
 */
using UnityEngine;

namespace Elbevo.Game
{
	[System.Serializable]
	public class SplatmapSettings
	{
		[Header("Kanal G -- Geroell an Hoehenkanten")]
		[Tooltip("Wie stark Kanten und Klippenfuesse aufgeraut werden.")]
		[Range(0, 2)]
		public float debrisAtEdges = 1.2f;

		[Tooltip("Reichweite des Geroells um eine Kante herum, in Zellen.")]
		[Range(0, 6)]
		public float debrisSpread = 2;

		[Tooltip("Geroell-Sprenkel auf freier Flaeche, fern jeder Kante. 1 = volles Rauschen " +
		"ueberall, 0 = Geroell nur an Kanten. Auf Karten mit vielen Stufen wirkt der Boden " +
		"sonst schnell unruhig.")]
		[Range(0, 1)]
		public float debrisSprinkle = 1;

		[Header("Kanal B -- Pflaster um die Basen")]
		[Tooltip("Radius in Zellen, in dem die Basen als gebauter Boden erscheinen.")]
		[Range(0, 20)]
		public float baseRadius = 5;

		[Tooltip("Breite des Ausblendens am Rand des Basis-Bereichs, in Zellen.")]
		[Range(0.1f, 10)]
		public float baseFalloff = 3;

		[Header("Kanal A -- umkaempfte Mitte")]
		[Tooltip("Radius der Zone um die Kartenmitte, in Zellen. 0 schaltet sie ab.")]
		[Range(0, 40)]
		public float centerRadius = 8;

		/// <summary>
		/// Width of the fade at the edge of the centre zone, in cells; like baseFalloff, its range
		/// starts at 0.1 rather than 0.
		/// </summary>
		[Range(0.1f, 20)]
		public float centerFalloff = 6;

		[Header("Aufbrechen")]
		[Tooltip("Groesse der Rauschflecken in Zellen -- kleine Werte geben feine Sprenkel, " +
		"grosse weiche Zonen.")]
		[Range(1, 40)]
		public float noiseScale = 9;

		[Tooltip("Wie stark das Rauschen die Kanaele verschiebt. 0 gibt klinisch saubere Zonen, " +
		"hohe Werte matschen sie ineinander.")]
		[Range(0, 1.5f)]
		public float noiseStrength = 0.55f;
	}
}
