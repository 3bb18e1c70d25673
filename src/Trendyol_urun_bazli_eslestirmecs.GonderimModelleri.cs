/*
 * Declares plain data holders nested in the form, which carry products, send results, variant
 * columns, range candidates, cached attributes and preparation outcomes between its methods; only
 * the freshness test holds any logic.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;
using FuzzySharp;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Trendyol_urun_bazli_eslestirmecs : Form
    {
        private sealed partial class TrendyolPendingProductBatch
        {
            /// <summary>
            /// Get-only and set here, so the list is never null and can't be replaced, though
            /// callers can still add and remove items.
            /// </summary>
            public List<ProductRecord> Products { get; } = new List<ProductRecord>();
        }

        private sealed class ApiSendResult
        {
            /// <summary>
            /// Unset results read as false, 0 and null, so a result the sender never fills looks
            /// like a failure with no body.
            /// </summary>
            public bool Success { get; set; }
            public int StatusCode { get; set; }
            public string Body { get; set; }
            public string BatchRequestId { get; set; }
        }

        private sealed class BekleyenBatch
        {
            public long BatchDbId;
            public string BatchRequestId;
            /// <summary>
            /// Chunk has no initializer and stays null until it is assigned.
            /// </summary>
            public List<PendingSendItem> Chunk;
        }

        private sealed class VariantSourceColumn
        {
            public int Index { get; set; }
            public string SourceHeader { get; set; }
            /// <summary>
            /// Starts empty, but the public setter allows replacing it, even with null.
            /// </summary>
            public List<string> Values { get; set; } = new List<string>();
            public TyCategoryAttribute TargetAttribute { get; set; }
        }

        private sealed class RangeCandidate
        {
            public TyAttributeValue Value;
            public bool Contains;
            public double Excess;
            public double EndpointDistance;
            public double CenterDistance;
            public double OverlapRatio;
        }

        private sealed class CachedAttributeSnapshot
        {
            public List<TyCategoryAttribute> Attributes;
            public double AgeHours;
            /// <summary>
            /// Fresh up to and including 168 hours (seven days): an age of 168.0 counts as fresh,
            /// and 168.5 is stale.
            /// </summary>
            public bool IsFresh { get { return AgeHours <= 168d; } }
        }

        public sealed class TekUrunGonderimSonucu
        {
            public bool UrunBulundu;
            public int HazirlananSatir;
            public string HazirlanamamaNedeni;
        }

        public sealed class CokluUrunHazirlikSonucu
        {
            public string UrunKodu;
            public int HazirlananSatir;
            public string HazirlanamamaNedeni;
        }
    }
}
