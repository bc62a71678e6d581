/*
 * An HttpRequestException for TLS handshake failures that carries a finding code from its
 * constructor and an init-only correlation id, which defaults to empty.
 */
using System;
using System.Net.Http;

namespace TeldeVia.DataCollection.Storage.PowerScale
{
    internal sealed class PowerScaleTlsHandshakeException : HttpRequestException
    {
        public PowerScaleTlsHandshakeException(string findingCode, string message, Exception inner)
            : base(message, inner)
        {
            FindingCode = findingCode;
            CorrelationId = string.Empty;
        }

        public string FindingCode { get; }

        public string CorrelationId { get; init; }
    }
}
