using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Kristall im Schlag der Musik: die Farbe der Renderer pulst mit
    /// <see cref="MusicReactiveVisuals.Pulse"/>. Dazu ein schwaches, langsames Atmen,
    /// damit die Reliefs auch zwischen den Schlaegen lebendig wirken.
    ///
    /// Am Material aendern waere verboten (geteilte Instanz); MaterialPropertyBlock dagegen
    /// stellt eine eigene Rangfolge dar – liegt auf Renderer und Material dieselbe Property,
    /// gewinnt der Block, das Material bleibt unangetastet.
    /// </summary>
    public class MusicGlowColor : MonoBehaviour
    {
        [SerializeField] private Renderer[] targets = new Renderer[0];

        [Tooltip("Farb-Eigenschaft des Materials (URP Particles/Unlit: _BaseColor, Lit: _EmissionColor).")]
        [SerializeField] private string colorProperty = "_BaseColor";

        [Tooltip("Grundfarbe (HDR). Leer gelassen (schwarz) = vom Material uebernehmen.")]
        [ColorUsage(true, true)]
        [SerializeField] private Color baseColor = Color.black;

        [Tooltip("Zusaetzliche Helligkeit auf dem Schlag (Anteil der Grundfarbe).")]
        [SerializeField] private float pulseBoost = 1.2f;

        [Tooltip("Langsames Atmen zwischen den Schlaegen (Anteil, +-).")]
        [SerializeField] private float breathe = 0.12f;

        [SerializeField] private float breathePeriod = 6f;

        // Property-ID vorab, kein String-Hashing jedes Frame.
        private MaterialPropertyBlock _block;
        private int _propertyId;
        private Color _color;
        private float _phase;

        private void Awake()
        {
            _block = new MaterialPropertyBlock();
            _propertyId = Shader.PropertyToID(colorProperty);
            _color = baseColor;
            // Atem nicht im Gleichtakt aller Kristalle.
            _phase = Random.value * 10f;
            // Farbe vom Material uebernehmen, wenn keine gesetzt ist.
            if (_color.maxColorComponent <= 0f && targets.Length > 0
                && targets[0] && targets[0].sharedMaterial && targets[0].sharedMaterial.HasProperty(_propertyId))
                _color = targets[0].sharedMaterial.GetColor(_propertyId);
        }

        private void Update()
        {
            // With pulseBoost 1.2 and Pulse 1, the factor is about 2.2. Between beats (Pulse 0) it
            // swings only between 0.88 and 1.12. The period is at least 0.1 s.
            float factor = 1f + pulseBoost * MusicReactiveVisuals.Pulse
                + breathe * Mathf.Sin((Time.time + _phase) * Mathf.PI * 2f / Mathf.Max(breathePeriod, 0.1f));
            var final = _color * factor;
            // The alpha is kept so the pulse doesn't change transparency.
            final.a = _color.a;
            foreach (var t in targets)
            {
                if (!t) continue;
                // The existing block is read first, so other properties already set on the
                // renderer are kept.
                t.GetPropertyBlock(_block);
                _block.SetColor(_propertyId, final);
                t.SetPropertyBlock(_block);
            }
        }
    }
}
