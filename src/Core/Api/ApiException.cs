/*
 * Carries a server or connection failure with a kind that callers can branch on, and a German
 * sentence for the user built from that kind and the message.
 */
using System;

namespace EvlaRio.Core.Api
{
    public enum ApiErrorKind
    {
        Unauthorized,
        Forbidden,
        NotFound,
        Validation,
        Failed
    }

    /// <summary>Fehler des Servers bzw. der Verbindung; <see cref="Exception.Message"/> ist der Text des Servers.</summary>
    public sealed class ApiException : Exception
    {
        public ApiException(ApiErrorKind kind, string message) : base(message)
        {
            Kind = kind;
        }

        public ApiErrorKind Kind { get; }

        /// <summary>Ein Satz für den Benutzer.</summary>
        public string UserMessage
        {
            get
            {
                // Unauthorized has no case of its own and shares the default sentence with Failed;
                // every sentence ends with the raw message.
                switch (Kind)
                {
                    case ApiErrorKind.Forbidden: return "Dafür fehlt die Berechtigung: " + Message;
                    case ApiErrorKind.NotFound: return "Das Postfach oder der Ordner wurde auf dem Server nicht gefunden: " + Message;
                    case ApiErrorKind.Validation: return "Der Server hat die Daten nicht angenommen: " + Message;
                    default: return "Der Server ist nicht erreichbar oder hat einen Fehler gemeldet: " + Message;
                }
            }
        }
    }
}
