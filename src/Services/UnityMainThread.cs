using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Elbevo.Services
{
    /// <summary>
    /// <see cref="Run(Func{Task})"/> und <see cref="Post(Action)"/> reichen Arbeit,
    /// die aus anderen Fäden stammt, an den Spielfaden weiter: Unitys API darf nur dort
    /// angefasst werden.
    /// </summary>
    public static class UnityMainThread
    {
        private static SynchronizationContext _context;

        /// <summary>
        /// BeforeSceneLoad runs on the main thread, so the captured context is Unity's.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Capture()
        {
            _context = SynchronizationContext.Current;
            if (_context == null)
            {
                Debug.LogError("[UnityMainThread] Kein SynchronizationContext -- Aufrufe aus fremden Threads koennen nicht zurueckgereicht werden.");
            }
        }

        /// <summary>
        /// Also true when no context was captured. Work then runs inline on whichever thread calls.
        /// </summary>
        public static bool IsCurrent => _context == null || SynchronizationContext.Current == _context;

        /// <summary>
        /// Reicht Arbeit an den Spielfaden weiter und liefert nach Abschluss deren Ergebnis;
        /// eine dabei geworfene Ausnahme landet in der zurückgegebenen Task.
        /// </summary>
        /// <typeparam name="T">Das Ergebnis der Arbeit.</typeparam>
        /// <param name="work">Die auf dem Spielfaden auszuführende Arbeit.</param>
        public static Task<T> Run<T>(Func<Task<T>> work)
        {
            if (IsCurrent)
            {
                // Runs inline. If work throws before returning its task, the exception leaves Run
                // directly instead of ending up in the task.
                return work();
            }

            var completion = new TaskCompletionSource<T>();
            // Continuations on the returned task may run inline inside SetResult, on the main
            // thread.
            _context.Post(async _ =>
            {
                try
                {
                    completion.SetResult(await work());
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            }, null);

            return completion.Task;
        }

        // Für Arbeit ohne Ergebnis – dieselbe Rückreichung, einmal ohne TResult.
        public static async Task Run(Func<Task> work)
        {
            await Run(async () =>
            {
                await work();
                // Placeholder result that is discarded.
                return true;
            });
        }

        // Einmal-Rückruf aus fremden Threads in den MonoBehaviour-Pfad führen.
        public static void Post(Action work)
        {
            if (IsCurrent)
            {
                // Exceptions from the inline call reach the caller. Posted ones are only logged.
                work();
                return;
            }

            _context.Post(_ =>
            {
                try { work(); }
                catch (Exception exception) { Debug.LogException(exception); }
            }, null);
        }
    }
}
