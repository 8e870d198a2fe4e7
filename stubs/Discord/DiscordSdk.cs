// Stand-in for the Discord Social SDK (Discord.Sdk): the client and the rich-presence calls DiscordService
// makes. The presence is kept in memory on the client and logged; every update succeeds at once.
using System;

namespace Discord.Sdk
{
    public enum ActivityTypes
    {
        Playing
    }

    public class Activity
    {
        public ActivityTypes Type { get; private set; }
        public string Details { get; private set; }
        public string State { get; private set; }

        public void SetType(ActivityTypes type) => Type = type;
        public void SetDetails(string details) => Details = details;
        public void SetState(string state) => State = state;
    }

    public class ClientResult
    {
        public bool Successful() => true;
    }

    public class Client
    {
        public delegate void UpdateRichPresenceCallback(ClientResult result);

        public ulong ApplicationId { get; private set; }
        public Activity RichPresence { get; private set; }

        /// <summary>Test hook: the presence last published by any client.</summary>
        public static Activity LastPresence { get; private set; }

        public void SetApplicationId(ulong applicationId) => ApplicationId = applicationId;

        public void UpdateRichPresence(Activity activity, UpdateRichPresenceCallback callback)
        {
            RichPresence = LastPresence = activity;
            UnityEngine.Debug.Log($"[Discord stand-in] {activity.Details}{(activity.State == null ? "" : " | " + activity.State)}");
            callback(new ClientResult());
        }
    }
}
