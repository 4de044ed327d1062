/*
 * Lists the stages of a Cloudflare connection attempt.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;

namespace CFBatchImporter.Cloudflare
{
    internal enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        ConnectionFailed
    }
}
