/*
 * Exception that carries the HTTP status code and any parsed JSON envelope alongside the message
 * and an optional inner exception.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu.Services
{
    public sealed class TrendruumApiException : Exception
    {
        /// <summary>HTTP status kodu, 0 = ulasilamadi / yanit yok.</summary>
        public int HttpKodu { get; private set; }

        /// <summary>API'nin basariyla parse edebildigi zarf (var ise).</summary>
        public JObject Zarf { get; private set; }

        public TrendruumApiException(string mesaj, int httpKodu, JObject zarf, Exception ic)
            : base(mesaj, ic)
        {
            HttpKodu = httpKodu;
            Zarf = zarf;
        }

        /// <summary>
        /// Chains to the full constructor with no inner exception; leaving out httpKodu keeps it at
        /// 0, the no-response value.
        /// </summary>
        public TrendruumApiException(string mesaj, int httpKodu = 0, JObject zarf = null)
            : this(mesaj, httpKodu, zarf, null)
        {
        }
    }
}
