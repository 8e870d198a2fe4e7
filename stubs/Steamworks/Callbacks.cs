// Stand-in for Steamworks.NET (namespace Steamworks): SteamAPI, Callback<T> and CallResult<T>. Callbacks and
// call results are queued and handed out only by SteamAPI.RunCallbacks, as Steam does (SteamManager calls it
// every frame).
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        private static readonly object s_lock = new object();
        private static readonly List<Action> s_queue = new List<Action>();
        private static ulong s_nextCall;

        /// <summary>Signs in the user named by ELBEVO_STEAM_USER (default "Player").</summary>
        public static bool Init()
        {
            SteamStandIn.SignIn();
            // Always succeeds here; Steamworks.NET returns false when Steam is not running or the
            // app cannot be initialised.
            return true;
        }

        /// <summary>Hands out the queued callbacks and call results, then lobby changes made by any process.</summary>
        public static void RunCallbacks()
        {
            SteamStandIn.PollLobbies();
            SteamStandIn.PollMicroTxns();
            List<Action> due;
            lock (s_lock)
            {
                due = new List<Action>(s_queue);
                s_queue.Clear();
            }
            foreach (var action in due) action();
        }

        public static void Shutdown() => SteamStandIn.LeaveAll();

        internal static void Post<T>(T data) where T : struct => Enqueue(() => Callback<T>.Dispatch(data));

        internal static SteamAPICall_t PostResult<T>(T data) where T : struct
        {
            SteamAPICall_t call;
            lock (s_lock) call = new SteamAPICall_t(++s_nextCall);
            Enqueue(() => CallResult<T>.Dispatch(call, data));
            return call;
        }

        private static void Enqueue(Action action)
        {
            lock (s_lock) s_queue.Add(action);
        }
    }

    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private static readonly List<Callback<T>> s_registered = new List<Callback<T>>();
        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func)
        {
            _func = func;
        }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var callback = new Callback<T>(func);
            lock (s_registered) s_registered.Add(callback);
            return callback;
        }

        public void Dispose()
        {
            lock (s_registered) s_registered.Remove(this);
        }

        internal static void Dispatch(T data)
        {
            Callback<T>[] targets;
            lock (s_registered) targets = s_registered.ToArray();
            foreach (var callback in targets) callback._func(data);
        }
    }

    public sealed class CallResult<T> : IDisposable where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private static readonly List<CallResult<T>> s_registered = new List<CallResult<T>>();
        private readonly APIDispatchDelegate _func;
        private SteamAPICall_t _call;

        private CallResult(APIDispatchDelegate func)
        {
            _func = func;
        }

        public static CallResult<T> Create(APIDispatchDelegate func)
        {
            var result = new CallResult<T>(func);
            lock (s_registered) s_registered.Add(result);
            return result;
        }

        /// <summary>Waits for the given call; an earlier call that has not arrived yet is dropped.</summary>
        public void Set(SteamAPICall_t call)
        {
            _call = call;
        }

        public void Dispose()
        {
            lock (s_registered) s_registered.Remove(this);
        }

        internal static void Dispatch(SteamAPICall_t call, T data)
        {
            CallResult<T>[] targets;
            lock (s_registered) targets = s_registered.ToArray();
            foreach (var result in targets)
            {
                if (result._call.m_SteamAPICall != call.m_SteamAPICall) continue;
                result._call = default;
                // bIOFailure is always false here; Steam passes true when a call fails on I/O.
                result._func(data, false);
            }
        }
    }
}
