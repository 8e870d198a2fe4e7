/*
 * Per-match shared state as a singleton: the player list, the local base id, per-slot palettes and
 * the team glow strength. Ally checks and skin lookups both read PlayerData. Team lookups index
 * that list by position, while skin lookups search it by Id. LateUpdate pushes the music-driven
 * glow to TeamMaterials every frame.
 */
using System.Collections.Generic;
using Elbevo.Core.Networking.Types.Types;
using UnityEngine;
using Elbevo.Services;

namespace Elbevo.Game
{
    public class MatchData : MonoBehaviour
    {
        public static MatchData Instance { get; set; }
        public Color[] colors = { Color.red, Color.blue, Color.green, Color.yellow };

        public void Awake()
        {
            // A second instance destroys its own GameObject, so the first one registered stays
            // Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
        }
        
        public List<PlayerData> PlayerData { get; set; }
        public byte LocalBaseId { get; set; } = 0;
        
        // Palette je Slot; null, wenn fuer den Slot keine gesetzt ist.
        public Texture2D[] palettes;

        public Texture2D GetPalette(int slot)
        {
            // A missing array or an out-of-range slot yields null instead of throwing.
            return palettes == null || slot < 0 || slot >= palettes.Length ? null : palettes[slot];
        }

        [Header("Teamleuchten")]
        [Tooltip("Leuchtstaerke zwischen den Schlaegen, als Vielfaches der Teamfarbe. 0 = aus.")]
        [SerializeField] private float teamGlowBase = 0.5f;

        [Tooltip("Was genau auf dem Schlag dazukommt (klingt bis zum naechsten ab). Wird mit der "
               + "Bass-Energie der Musik gewichtet, ruhige Passagen pulsieren also schwaecher.")]
        [SerializeField] private float teamGlowPulse = 1f;

        private void LateUpdate()
        {
            // Example: base 0.5, pulse 1, Pulse 0.4, LightBoost 1 gives (0.5 + 0.4) * 1 = 0.9.
            TeamMaterials.ApplyGlow(
                (teamGlowBase + teamGlowPulse * MusicReactiveVisuals.Pulse) * MusicReactiveVisuals.LightBoost);
        }

        public bool IsAlly(byte baseIdA, byte baseIdB)
        {
            // The same base id is always an ally, even when no team data exists.
            if (baseIdA == baseIdB) return true;
            
            if (!TryGetTeam(baseIdA, out byte teamA)) return false;
            if (!TryGetTeam(baseIdB, out byte teamB)) return false;
            
            return teamA == teamB;
        }

        // Skinname fuer einen Spieler und Slot; null, falls unbekannt.
        public string GetPartSkin(byte baseId, LoadoutSlot slot)
        {
            if (PlayerData == null) return null;
            // Returns at the first entry whose Id matches; an unknown slot gives null.
            foreach (var e in PlayerData)
            {
                if (e.Id != baseId) continue;
                return slot switch
                {
                    LoadoutSlot.Platform => e.PlatformName,
                    LoadoutSlot.House => e.HouseName,
                    _ => null
                };
            }
            return null;
        }

        private bool TryGetTeam(byte baseId, out byte team)
        {
            team = 0;
            // PlayerData is indexed by baseId - 1, so base id 1 is entry 0; 0 or above Count
            // fails. Team 0 counts as no team, so IsAlly is false for any other base.
            if (PlayerData == null || baseId < 1 || baseId > PlayerData.Count) return false;
            
            team = PlayerData[baseId - 1].Team;
            return team != 0;
        }
    }
}
