using System;
using Elbevo.Core.Networking.Types.Lobby;
using Elbevo.Game;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UIElements;
using Elbevo.Networking.Sessions;


namespace Elbevo.UI.Screens
{
    /// <summary>
    /// Anzeige des Runden-Endes.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class EndScreen : MonoBehaviour
    {
        private VisualElement _root;
        private VisualElement _endScreen;
        private VisualElement _scoreList;
        private Label _headlineLabel;
        private Label _reasonText;
        private Button _quitButton;

        /// <summary>Feuert bei Klick auf "Verlassen" (Kopplung geht ueber den Inspektor).</summary>
        [SerializeField] public UnityEvent onQuit;

        /// <summary>
        /// Zeigt das Ergebnis einer Partie: Ueberschrift (Sieg/Niederlage/Gleichstand)
        /// plus Scoreboard. <paramref name="localPlayerId"/> markiert die eigene Zeile
        /// und waehlt die Ueberschrift.
        /// </summary>
        public void ShowResult(MatchResult result, int localPlayerId)
        {
            // Relies on Awake having found every element. There are no null checks here.
            _headlineLabel.text = GetHeadline(result, localPlayerId);
            _reasonText.text = GetReason(result);
            BuildScoreList(result, localPlayerId);
            _endScreen.style.display = DisplayStyle.Flex;
            FocusQuitButton();
        }

        /// <summary>Irgend einen custom Text zeigen</summary>
        public void ShowScreen(string text)
        {
            _headlineLabel.text = text;
            _reasonText.text = string.Empty;
            _scoreList.Clear();
            _endScreen.style.display = DisplayStyle.Flex;
            FocusQuitButton();
        }

        /// <summary>End Screen wird ausgeblendet.</summary>
        public void HideScreen()
        {
            _endScreen.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Fokussiert den Verlassen-Button erst im naechsten Frame, sofern der
        /// Screen dann noch sichtbar ist.
        /// </summary>
        private void FocusQuitButton()
        {
            // Focus is deferred to a later scheduler tick. The display check skips it if
            // HideScreen ran in between.
            _quitButton.schedule.Execute(() =>
            {
                if (_endScreen.resolvedStyle.display != DisplayStyle.None)
                {
                    _quitButton.Focus();
                }
            });
        }

        private static string GetHeadline(MatchResult result, int localPlayerId)
        {
            // A draw is checked first, so WinnerId is ignored then.
            if (result.IsDraw)
            {
                return "UNENTSCHIEDEN";
            }
            return result.WinnerId == localPlayerId ? "SIEG!" : "NIEDERLAGE";
        }

        private static string GetReason(MatchResult result)
        {
            switch (result.Reason)
            {
                case EndGameReason.LastTeamStanding: return "Letztes Team im Spiel";
                // The wording depends on IsDraw: a tie in kills versus the most kills.
                case EndGameReason.Timeout: return result.IsDraw
                        ? "Zeit abgelaufen - Gleichstand bei den Abschuessen"
                        : "Zeit abgelaufen - die meisten Abschuesse";
                case EndGameReason.MutualElimination: return "Alle gleichzeitig ausgeschieden";
                case EndGameReason.HostDisconnected: return "Partie abgebrochen";
                // Unknown reasons leave the reason line empty.
                default: return string.Empty;
            }
        }

        private void BuildScoreList(MatchResult result, int localPlayerId)
        {
            _scoreList.Clear();
            // With no scores the list stays empty after clearing.
            if (result.Scores.Length == 0) return;

            // Nach Abschuessen absteigend, bei Gleichstand nach Toden aufsteigend.
            PlayerScore[] sorted = (PlayerScore[])result.Scores.Clone();
            // Sorting a clone leaves result.Scores in its order. Array.Sort is unstable, so
            // players equal in both kills and deaths have no fixed order.
            Array.Sort(sorted, (a, b) =>
            {
                int byKills = b._kills.CompareTo(a._kills);
                return byKills != 0 ? byKills : a._deaths.CompareTo(b._deaths);
            });
            for (int i = 0; i < sorted.Length; i++)
            {
                _scoreList.Add(BuildScoreRow(sorted[i], result, localPlayerId));
            }
        }

        private static VisualElement BuildScoreRow(PlayerScore score, MatchResult result, int localPlayerId)
        {
            VisualElement row = new VisualElement();
            row.AddToClassList("score-row");
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;

            bool isLocal = score._baseId == localPlayerId;
            Label name = new Label(isLocal ? $"Spieler {score._baseId} (du)" : $"Spieler {score._baseId}");
            name.AddToClassList("score-row__name");

            // Der Farbindex kommt aus der BaseId (= PlayerIndex+1), nicht aus
            // der Listenposition.
            Color[] colors = MatchData.Instance != null ? MatchData.Instance.colors : null;
            // Example: BaseId 3 uses colors[2]. BaseId 0 or an id past the array keeps the
            // stylesheet colour.
            int colorIndex = score._baseId - 1;
            if (colors != null && colorIndex >= 0 && colorIndex < colors.Length)
            {
                name.style.color = colors[colorIndex];
            }
            if (isLocal)
            {
                name.style.unityFontStyleAndWeight = FontStyle.Bold;
            }

            Label stats = new Label($"{score._kills} / {score._deaths}");
            stats.AddToClassList("score-row__stats");

            // On a draw no row is marked as winner, even if WinnerId matches.
            if (!result.IsDraw && score._baseId == result.WinnerId)
            {
                row.AddToClassList("score-row--winner");
            }

            row.Add(name);
            row.Add(stats);
            return row;
        }

        private void Awake()
        {
            _root = GetComponent<UIDocument>().rootVisualElement;
            _endScreen = _root.Q<VisualElement>("endScreen");
            _scoreList = _root.Q<VisualElement>("scoreList");
            _headlineLabel = _root.Q<Label>("labelText");
            _reasonText = _root.Q<Label>("reasonText");
            _quitButton = _root.Q<Button>("quitButton");
            // Paired with the removal in OnDestroy.
            _quitButton.clicked += Quit;

            // Startzustand: ausgeblendet.
            _endScreen.style.display = DisplayStyle.None;
        }

        private void OnDestroy()
        {
            // Null when Awake never ran or the button was not found.
            if (_quitButton != null) _quitButton.clicked -= Quit;
        }

        private void Quit() => onQuit?.Invoke();
    }
}
