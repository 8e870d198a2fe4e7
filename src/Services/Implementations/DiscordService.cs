/*
 * Publishes Discord Rich Presence for the menu, lobby and match through a single SDK client,
 * skipping any update whose text equals the last one sent.
 */
using Discord.Sdk;
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Services.Implementations
{
    public class DiscordService : IDiscordService
    {
        private Client _client;

        public DiscordService(ulong id)
        {
            _client = new Client();
            _client.SetApplicationId(id);
        }

        public void PublishLobbyStatus(string mapName, int membersCount, int maxPlayers)
        {
            // With map "Arena", 3 members and 8 slots, the state line becomes "Arena • 3/8
            // Players".
            Publish("In Lobby", $"{mapName} • {membersCount}/{maxPlayers} Players");
        }

        public void PublishIngameStatus(string mapName, int membersCount)
        {
            Publish("On the battlefield", $"{mapName} • {membersCount} Players");
        }

        public void PublishMenuStatus()
        {
            Publish("In Menu", null);
        }

        private string _lastDetails;
        private string _lastState;

        private void Publish(string details, string state)
        {
            // Identical details and state are sent only once; the cache is set before the SDK
            // answers, so a repeat during a pending update is skipped as well.
            if (details == _lastDetails && state == _lastState)
                return;

            _lastDetails = details;
            _lastState = state;

            Activity activity = new Activity();
            activity.SetType(ActivityTypes.Playing);
            activity.SetDetails(details);

            // The menu passes a null state, which leaves the second presence line unset.
            if (state != null)
                activity.SetState(state);

            _client.UpdateRichPresence(activity, (ClientResult result) =>
            {
                if (result.Successful())
                {
                    Debug.Log("Discord Rich Presence aktiviert!");
                    return;
                }

                Debug.LogError("Rich Presence konnte nicht gesetzt werden.");
                // Clearing the cache after a failure lets the next call with the same text try
                // again.
                _lastDetails = null;
                _lastState = null;

            });


        }
    }
}
