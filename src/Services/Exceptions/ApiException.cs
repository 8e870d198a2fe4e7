using System;

namespace Elbevo.Services.Exceptions
{
    /// <summary>
    /// Fehlerantwort des Backends (Statuscode und Pfad der Anfrage).
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(string message, long statusCode, string path) : base(message)
        {
            StatusCode = statusCode;
            Path = path;
        }

        public long StatusCode { get; }
        public string Path { get; }
    }
}
