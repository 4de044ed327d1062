/*
 * Builds the Italian user-facing message for a CloudflareApiException. GetRemoteCheckMessage
 * serves a failed remote zone check: it picks the text from the HTTP status and failure kind, then
 * appends the status, the Cloudflare code and a fixed closing sentence. GetMessage serves general
 * failures and chooses its text from the failure kind only.
 */
namespace CFBatchImporter.Cloudflare
{
    internal static class CloudflareErrorMessages
    {
        /// <summary>
        /// Tests are ordered: status 403 or Authentication first, then 429, then status ≥ 500 or
        /// Network/Timeout, then InvalidResponse, and otherwise a generic rejection. For example,
        /// kind Api with status 429 gives the rate-limit text followed by " HTTP 429.". With no
        /// status, the ≥ 500 comparison is simply false.
        /// </summary>
        public static string GetRemoteCheckMessage(CloudflareApiException exception)
        {
            int? status = exception.HttpStatusCode.HasValue ? (int?)exception.HttpStatusCode.Value : null;
            string message = status == 403 || exception.FailureKind == CloudflareFailureKind.Authentication
                ? "Autenticazione o permessi Cloudflare insufficienti per verificare le zone nell'account selezionato. Verificare il token e i suoi permessi."
                : status == 429
                    ? "Limite di richieste Cloudflare raggiunto. Nessuna attesa o ripresa automatica."
                    : status >= 500 || exception.FailureKind == CloudflareFailureKind.Network || exception.FailureKind == CloudflareFailureKind.Timeout
                        ? "Problema di rete, timeout o indisponibilità del servizio Cloudflare: impossibile completare la verifica."
                        : exception.FailureKind == CloudflareFailureKind.InvalidResponse
                            ? "Risposta Cloudflare non valida, incompleta o contraddittoria."
                            : "Cloudflare ha rifiutato la verifica del batch.";
            if (status.HasValue) message += string.Format(System.Globalization.CultureInfo.InvariantCulture, " HTTP {0}.", status.Value);
            if (exception.ApiErrorCode.HasValue) message += string.Format(System.Globalization.CultureInfo.InvariantCulture, " Codice Cloudflare: {0}.", exception.ApiErrorCode.Value);
            return message + " Verifica interrotta; risultati scartati e JSON invariato. Riconnettersi prima di avviare una nuova verifica completa.";
        }
        /// <summary>
        /// Ignores the HTTP status. InvalidResponse and any other unlisted kind fall to the default
        /// text, and a Cloudflare error code is appended when present.
        /// </summary>
        public static string GetMessage(CloudflareApiException exception)
        {
            string message;
            switch (exception.FailureKind)
            {
                case CloudflareFailureKind.Authentication:
                    message = "Autenticazione Cloudflare non riuscita. Verificare che il token sia valido, attivo e disponga dei permessi necessari.";
                    break;
                case CloudflareFailureKind.Api:
                    message = "Cloudflare ha rifiutato la richiesta. Verificare i permessi del token e riprovare.";
                    break;
                case CloudflareFailureKind.Network:
                    message = "Impossibile raggiungere Cloudflare. Verificare la connessione di rete e riprovare.";
                    break;
                case CloudflareFailureKind.Timeout:
                    message = "La richiesta a Cloudflare è scaduta. Riprovare tra qualche istante.";
                    break;
                default:
                    message = "Cloudflare ha restituito una risposta non valida o inattesa. Riprovare.";
                    break;
            }
            if (exception.ApiErrorCode.HasValue)
            {
                message += string.Format(System.Globalization.CultureInfo.InvariantCulture, " Codice errore Cloudflare: {0}.", exception.ApiErrorCode.Value);
            }
            return message;
        }
    }
}
