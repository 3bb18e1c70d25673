/*
 * Holds the data shapes for the main form's two marketplace integrations. They are tallies of
 * items buffered, sent and skipped during upload runs, a holder for a batch response, and plain
 * records for listing, shipping, category, attribute and delete-batch data. Only the
 * code-transform settings class has logic. It turns a raw product code into the code to send. When
 * a random barcode type is set, it looks the code up in a local SQLite table. Otherwise it wraps
 * the code in the configured prefix and suffix.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.SQLite;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
        #region TRENDYOL DTO'LAR
        /// <summary>
        /// Public counters for a Trendyol upload run. Each Skip field counts one reason a product
        /// was left out, and the numbers in the trailing comments are character limits.
        /// </summary>
        private sealed class TyCounters
        {
            public int Batches, ItemsBuffered;
            public int ChunksSent, ItemsSent;

            public int SkipPriceZero;
            public int SkipStockZero;
            public int SkipNoImages;
            public int SkipImageNotHttps;
            public int SkipNoBrand;
            public int SkipNoCategory;
            public int SkipLenProductMainId40;      // (40 char)
            public int SkipLenBarcode40;            // (40 char)
            public int SkipLenStockCode100;         // (100 char)
            public int SkipLenTitle100;             // (100 char)
            public int SkipLenTitleTooShort;
            public int SkipLenDesc30000;            // (30000 char)
            public int SkipVariantNoMargin;
        }


        /// <summary>
        /// IsSuccess and StatusCode are independent properties, so the one does not follow from the
        /// other.
        /// </summary>
        private sealed class ResponseResult
        {
            public bool IsSuccess { get; set; }
            public int StatusCode { get; set; }

            // Genel yanıt gövdesi (batch body / batchStatus body)
            public string Body { get; set; }       // batch body

            public string BatchRequestId { get; set; }
            public string RayId { get; set; }
        }

        public class FastListingProduct
        {
            public string merchant { get; set; }
            public string merchantSku { get; set; }
            public string productName { get; set; }
            public string barcode { get; set; }
            public decimal price { get; set; }
        }

        public class ShippingInfoProduct
        {
            public string merchant { get; set; }
            public string merchantSku { get; set; }
            public string dispatchTime { get; set; }
        }


        public class CategoryResponse
        {
            public bool success { get; set; }
            public int totalPages { get; set; }
            public List<Category> data { get; set; }
        }

        public class Category
        {
            public int categoryId { get; set; }
            public string name { get; set; }
            /// <summary>
            /// This is nullable so that a missing or null parent id deserializes without error.
            /// </summary>
            public int? parentCategoryId { get; set; }
            public bool leaf { get; set; }              // true ise bu kategori son yaprak
            public bool available { get; set; }
        }

        // Kategori attribut'ları
        public class AttributeResponse
        {
            public bool success { get; set; }
            public AttributeData data { get; set; }
        }

        public class AttributeData
        {
            public List<CategoryAttribute> attributes { get; set; }
        }

        public class AttributeValue
        {
            public string id { get; set; }
            public string value { get; set; }
        }

        public class CategoryAttribute
        {
            public string id { get; set; }            // Attribute ID
            public string name { get; set; }          // Attribute Name
            public string type { get; set; }          // Attribute Type
            public bool mandatory { get; set; }       // Mandatory (true/false)
            public bool multiValue { get; set; }      // Multi Value (true/false)
            public bool variant { get; set; }         // Variant (true/false)
        }
        #endregion

        #region HEPSİBURADA DTO'LAR
        /// <summary>
        /// Hepsiburada upload tallies. Variant items and the skips caused by a missing margin have
        /// their own counters, separate from the product-level ones.
        /// </summary>
        private sealed class HbCounters
        {
            public int TotalRead;
            public int AddedToBuffer;
            public int VariantItemsAdded;
            public int ChunksSent;
            public int ItemsSent;

            public int SkippedNoCategory;
            public int SkippedNoMargin;
            public int VariantSkippedNoMargin;
            public int EmptyProductCode;
            public int PriceParseFail;
            public int ItemsBuffered;
            public int AlreadyOnHb;   // zaten Hepsiburada'da olan ürün sayısı
        }

        private sealed class HbDeleteBatchResult
        {
            public bool Success;
            public string TrackingId;
            public string Message;
        }

        /// <summary>
        /// These are copies of the per-store settings. The last three fields are needed only when a
        /// random barcode type is set, because only then does ApplyCode query the database.
        /// </summary>
        private sealed class HbCodeTransformSettings
        {
            public string OnKod;
            public string ArkaKod;
            public string RastgeleBarkodTipi;
            public bool VaryantBarkodDegistir;

            // DB erişimi için:
            public string HepsiburadaConnStr;
            public string Magaza;
            public string Tedarikci;

            /// <summary>
            /// Ham koddan gönderilecek son kodu üretir.
            /// </summary>
            public string ApplyCode(string baseCode)
            {
                // A null code becomes empty, and a code of only spaces comes back as "" without
                // any lookup or prefix.
                baseCode = (baseCode ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(baseCode))
                    return baseCode;

                // 1) Random barkod seçiliyken: DB'deki yeni kodu kullan (önek/sonek ekleme!)
                if (!string.IsNullOrWhiteSpace(RastgeleBarkodTipi))
                {
                    // Any non-blank barcode type turns on the lookup, and its value is not
                    // otherwise read. A mapped code is returned as is, with no prefix or suffix,
                    // and the trimmed code is the fallback.
                    var mapped = LookupYeniKod(baseCode);
                    if (!string.IsNullOrWhiteSpace(mapped))
                        return mapped;

                    // eşleşme yoksa: ham kod
                    return baseCode;
                }

                // 2) Random yoksa: Ön/Arka kod uygulanır
                if (!string.IsNullOrWhiteSpace(OnKod) || !string.IsNullOrWhiteSpace(ArkaKod))
                    return (OnKod ?? string.Empty) + baseCode + (ArkaKod ?? string.Empty);

                // For example, with OnKod "AB" and ArkaKod blank, " 123 " is trimmed and sent as
                // "AB123". The trimmed code goes out unchanged only when both are blank.
                return baseCode;
            }

            /// <summary>
            /// Returns null when no row matches or the stored value is null or blank, and ApplyCode
            /// then falls back to the raw code. Errors from opening the database or running the
            /// query are not caught here.
            /// </summary>
            private string LookupYeniKod(string oldCode)
            {
                // Each lookup opens and disposes its own connection, so converting many codes
                // costs one connection and one query per code.
                using (var conn = new SQLiteConnection(HepsiburadaConnStr))
                {
                    conn.Open();
                    var sql =
                        "SELECT yeni_urun_kodu " +
                        "FROM yeni_urun_kodlari " +
                        "WHERE platform='Hepsiburada' " +
                        "  AND magaza=@magaza " +
                        "  AND tedarikci=@tedarikci " +
                        "  AND urun_kodu=@old " +
                        "LIMIT 1";

                    using (var cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@magaza", Magaza);
                        cmd.Parameters.AddWithValue("@tedarikci", Tedarikci);
                        cmd.Parameters.AddWithValue("@old", oldCode);

                        // ExecuteScalar gives null when no row matches. If several rows match,
                        // LIMIT 1 keeps whichever one SQLite returns first.
                        var v = cmd.ExecuteScalar();
                        // A NULL column arrives as DBNull.Value, not null, so both are checked
                        // before ToString.
                        var s = (v == null || v == DBNull.Value) ? null : v.ToString().Trim();
                        return string.IsNullOrWhiteSpace(s) ? null : s;
                    }
                }
            }
        }
        #endregion
    }
}
