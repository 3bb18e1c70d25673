/*
 * Nested data types for the Urun_bazli_kategori_eslestirme form, shared by its other partial
 * files. AiTurnLease holds per-product state: a one-slot semaphore and a turn id that it copies
 * into an attached vector box. The other classes carry values between steps: settings, store
 * credentials, product rows, category candidates and decisions, and attribute selections. The
 * JSON-attributed classes form the request body Newtonsoft builds,
 * {"payload":{"integrator":...,"skus":[...]}}, and the response wrappers it reads back. The
 * Pb-prefixed and unprefixed families declare matching shapes and JSON names, so each can be
 * serialized the same way.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OpenAI.Chat;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Urun_bazli_kategori_eslestirme : Form
    {
        private sealed partial class AiTurnLease
        {
            /// <summary>
            /// Set once in the constructor and readonly afterwards, so a lease stays tied to one
            /// product code.
            /// </summary>
            public readonly string ProductCode;

            /// <summary>
            /// Initial and maximum count of 1 let only one holder in at a time. The first Wait or
            /// WaitAsync returns at once, and later callers block until Release is called.
            /// </summary>
            public readonly System.Threading.SemaphoreSlim Gate =
                new System.Threading.SemaphoreSlim(1, 1);

            /// <summary>
            /// Never null: the setter below turns null into the empty string, and the empty string
            /// means no active turn.
            /// </summary>
            private string _activeTurnId = string.Empty;

            /// <summary>
            /// The setter keeps two stores in step. It saves the normalized id here and pushes it
            /// into VektorKutusu.TurnId, mapping empty to null. Example: setting null stores "" and
            /// gives the box TurnId = null. Setting "t1" stores "t1" in both. If VektorKutusu is
            /// assigned after the id was set, the box gets nothing until the setter runs again.
            /// </summary>
            public string ActiveTurnId
            {
                get { return _activeTurnId; }
                set
                {
                    _activeTurnId = value ?? string.Empty;
                    if (VektorKutusu != null)
                        VektorKutusu.TurnId = _activeTurnId.Length == 0 ? null : _activeTurnId;
                }
            }

            /// <summary>
            /// Public mutable field and may be null; ActiveTurnId checks for null before writing to
            /// it.
            /// </summary>
            public Services.QwenVektorServisi.UrunBiletKutusu VektorKutusu;

            /// <summary>
            /// Blank codes fall back to the fixed key "GENEL". For example, null, "" and "   " all
            /// give ProductCode "GENEL", so leases built from any blank code share the same product
            /// code.
            /// </summary>
            public AiTurnLease(string productCode)
            {
                ProductCode = string.IsNullOrWhiteSpace(productCode) ? "GENEL" : productCode;
            }
        }


       

        /// <summary>
        /// Plain settings bag. Nothing here limits ImageCount or ParallelProductCount, so any
        /// bounds must be enforced where they are read.
        /// </summary>
        private sealed class AnalysisSettings
        {
            public int ImageCount { get; set; }
            public string BrandMode { get; set; }
            public string CustomBrand { get; set; }
            public int ParallelProductCount { get; set; }
        }

        /// <summary>
        /// Pairs a store with the attribute list fetched for it. Attributes has no initializer and
        /// may be null.
        /// </summary>
        private sealed class StoreAttributeFetchResult
        {
            public N11StoreInfo Store { get; set; }
            public List<N11CategoryAttribute> Attributes { get; set; }
        }

        /// <summary>
        /// Defaults give an empty list and empty error text, so a result that was never filled can
        /// be read without null checks. IsInvalidCredential is a separate flag, apart from
        /// ErrorText.
        /// </summary>
        private sealed class N11CategoryAttributeFetchResult
        {
            public List<N11CategoryAttribute> Attributes { get; set; } = new List<N11CategoryAttribute>();
            public string ErrorText { get; set; } = string.Empty;
            public bool IsInvalidCredential { get; set; }
        }

        /// <summary>
        /// Confidence is an int and Reason is free text. Neither is range-checked here.
        /// </summary>
        private sealed class CategoryDecision
        {
            public long CategoryId { get; set; }
            public string CategoryPath { get; set; }
            public int Confidence { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// Holds store identity and credentials. MagazaDisplay is separate from MagazaAdi and
        /// MagazaId and is the text shown in lists.
        /// </summary>
        private sealed class N11StoreInfo
        {
            public string MagazaAdi { get; set; }
            public string MagazaId { get; set; }
            public string AppKey { get; set; }
            public string AppSecret { get; set; }

            public string MagazaDisplay { get; set; }

            // BDK50 — Mağaza API aktiflik durumunu listelerde göstermek için
            // null = henüz test edilmedi
            // true  = aktif ve çalışıyor
            // false = pasif veya hatalı kimlik
            public bool? IsApiActive { get; set; }

            /// <summary>
            /// Read-only label built from the three-state IsApiActive. Example: IsApiActive false
            /// with MagazaDisplay "A" gives "❌ [PASİF] A". A null MagazaDisplay just drops out of
            /// the concatenation.
            /// </summary>
            public string ArayuzGosterimi
            {
                get
                {
                    if (IsApiActive == null) return "⏳ [KONTROL...] " + MagazaDisplay;
                    if (IsApiActive == true) return "✔️ [AKTİF] " + MagazaDisplay;
                    return "❌ [PASİF] " + MagazaDisplay;
                }
            }
        }

        /// <summary>
        /// Price, stock, tax rate and sizes are stored as strings. Any numeric parsing happens when
        /// they are used. Resim1 to Resim4 are four fixed image slots rather than a list.
        /// </summary>
        private sealed class ProductRecord
        {
            public int UrunId { get; set; }
            public string KaynakAdi { get; set; }
            public string UrunKodu { get; set; }
            public string KdvOrani { get; set; }
            public string UrunAdi { get; set; }
            public string Aciklama { get; set; }
            public string KategoriYolu { get; set; }
            public string Fiyat { get; set; }
            public string Stok { get; set; }
            public string Resim1 { get; set; }
            public string Resim2 { get; set; }
            public string Resim3 { get; set; }
            public string Resim4 { get; set; }
            public string Marka { get; set; }
            public string Renk { get; set; }
            public string Beden { get; set; }
            public string En { get; set; }
            public string Boy { get; set; }
            public string Yukseklik { get; set; }
        }

        /// <summary>
        /// None of the list properties has an initializer, so DetectedColors, CategoryKeywords and
        /// NegativeKeywords may be null.
        /// </summary>
        private sealed class VisionHint
        {
            public string RootFamily { get; set; }
            public string ProductType { get; set; }
            public string CandidateFamily { get; set; }
            public string UsageType { get; set; }
            public string MountedType { get; set; }
            public string Material { get; set; }
            public string DominantColor { get; set; }
            public List<string> DetectedColors { get; set; }
            public List<string> CategoryKeywords { get; set; }
            public List<string> NegativeKeywords { get; set; }
        }

        /// <summary>
        /// Score is a double with no range set here. Higher or lower meaning better is decided by
        /// the code that fills and sorts it.
        /// </summary>
        private sealed class CategoryCandidate
        {
            public long CategoryId { get; set; }
            public string FullPath { get; set; }
            public double Score { get; set; }
        }

        /// <summary>
        /// Flags are typed as bool and ids as long, unlike ProductAttributeSelection, which holds
        /// the same facts as strings. Values has no initializer and may be null.
        /// </summary>
        private sealed class N11CategoryAttribute
        {
            public long CategoryId { get; set; }
            public long AttributeId { get; set; }
            public string AttributeName { get; set; }
            public bool IsMandatory { get; set; }
            public bool IsVariant { get; set; }
            public bool IsSlicer { get; set; }
            public bool IsCustomValue { get; set; }
            public int AttributeOrder { get; set; }
            public List<N11AttributeValue> Values { get; set; }
        }

        private sealed class N11AttributeValue
        {
            public long Id { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// Every member, including ids, order and yes/no flags, is a string. Callers must convert
        /// them to compare against N11CategoryAttribute.
        /// </summary>
        private sealed class ProductAttributeSelection
        {
            public string AttributeName { get; set; }
            public string Required { get; set; }
            public string AllowCustom { get; set; }
            public string CustomValue { get; set; }
            public string AttributeValuesName { get; set; }
            public string AttributeId { get; set; }
            public string AttrValueId { get; set; }
            public string IsVariant { get; set; }
            public string IsSlicer { get; set; }
            public string AttributeOrder { get; set; }
        }

        /// <summary>
        /// The constructor starts both lists empty and the count at zero. ProductCount is its own
        /// counter and is not computed from Skus or ProductCodes, so whoever adds items must keep
        /// it in step.
        /// </summary>
        private sealed class PbN11PendingBatch
        {
            public N11StoreInfo Store { get; set; }
            public List<PbN11SkuItem> Skus { get; set; }
            public List<string> ProductCodes { get; set; }
            public int ProductCount { get; set; }

            public PbN11PendingBatch()
            {
                Skus = new List<PbN11SkuItem>();
                ProductCodes = new List<string>();
                ProductCount = 0;
            }
        }

        /// <summary>
        /// Same fields as ProductBasedMatchHeader plus Versiyon.
        /// </summary>
        private sealed class PbMatchHeader
        {
            public long Id { get; set; }
            public string Tedarikci { get; set; }
            public string UrunKodu { get; set; }
            public string UrunAdi { get; set; }
            public long CategoryId { get; set; }
            public string CategoryName { get; set; }
            public string CategoryFullPath { get; set; }
            public int Versiyon { get; set; }
        }

        private sealed class PbProductDbRow
        {
            public string KaynakAdi { get; set; }
            public string UrunKodu { get; set; }
            public string UrunAdi { get; set; }
            public string Aciklama { get; set; }
            public string KategoriYolu { get; set; }
            public string Marka { get; set; }
            public string Barkod { get; set; }
            public string KdvOrani { get; set; }
            public string Fiyat { get; set; }
            public string PiyasaFiyati { get; set; }
            public string Stok { get; set; }
        }

        /// <summary>
        /// The constructor starts Images as an empty list. VariantRow gets the same result through
        /// a property initializer.
        /// </summary>
        private sealed class PbVariantRow
        {

            public string Barcode { get; set; }
            public int Stock { get; set; }
            public decimal Price { get; set; }
            public List<string> Images { get; set; }

            public PbVariantRow() { Images = new List<string>(); }
        }

        /// <summary>
        /// All settings are strings, including the barcode type and the variant-barcode switch, so
        /// their allowed values are not enforced here.
        /// </summary>
        private sealed class PbKodDegistirAyar
        {
            public string OnKod { get; set; }
            public string ArkaKod { get; set; }
            public string RastgeleBarkodTipi { get; set; }
            public string VaryantBarkodDegistir { get; set; }
        }

        /// <summary>
        /// The three codes sent per SKU (productMainId, stockCode, barcode), grouped so they can be
        /// built together.
        /// </summary>
        private sealed class PbN11CodeTriplet
        {
            public string ProductMainId { get; set; }
            public string StockCode { get; set; }
            public string Barcode { get; set; }
        }

        /// <summary>
        /// Outer wrapper. It serializes as {"payload": {...}}, and a null Payload is written as
        /// "payload": null under default Newtonsoft settings.
        /// </summary>
        private sealed class PbN11CreateProductRequest
        {
            [JsonProperty("payload")]
            public PbN11CreateProductPayload Payload { get; set; }
        }

        /// <summary>
        /// The constructor starts Skus empty, so a payload with no items serializes as "skus": [].
        /// </summary>
        private sealed class PbN11CreateProductPayload
        {
            [JsonProperty("integrator")]
            public string Integrator { get; set; }

            [JsonProperty("skus")]
            public List<PbN11SkuItem> Skus { get; set; }

            public PbN11CreateProductPayload()
            {
                Skus = new List<PbN11SkuItem>();
            }
        }

        /// <summary>
        /// The constructor starts Images and Attributes empty, so they serialize as [] rather than
        /// null when nothing is added.
        /// </summary>
        private sealed class PbN11SkuItem
        {
            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("categoryId")]
            public long CategoryId { get; set; }

            [JsonProperty("currencyType")]
            public string CurrencyType { get; set; }

            [JsonProperty("productMainId")]
            public string ProductMainId { get; set; }

            [JsonProperty("preparingDay")]
            public int PreparingDay { get; set; }

            [JsonProperty("shipmentTemplate")]
            public string ShipmentTemplate { get; set; }

            /// <summary>
            /// Nullable so the value can be left unset. Under default Newtonsoft settings an unset
            /// value is written as null.
            /// </summary>
            [JsonProperty("maxPurchaseQuantity")]
            public int? MaxPurchaseQuantity { get; set; }

            [JsonProperty("stockCode")]
            public string StockCode { get; set; }

            /// <summary>
            /// Nullable for the same reason as MaxPurchaseQuantity. Null is written as JSON null
            /// unless the serializer ignores nulls.
            /// </summary>
            [JsonProperty("catalogId")]
            public long? CatalogId { get; set; }

            [JsonProperty("barcode")]
            public string Barcode { get; set; }

            [JsonProperty("quantity")]
            public int Quantity { get; set; }

            [JsonProperty("images")]
            public List<PbN11ImageItem> Images { get; set; }

            [JsonProperty("attributes")]
            public List<PbN11AttributeItem> Attributes { get; set; }

            /// <summary>
            /// decimal keeps prices exact in base 10. Newtonsoft writes them as JSON numbers.
            /// </summary>
            [JsonProperty("salePrice")]
            public decimal SalePrice { get; set; }

            [JsonProperty("listPrice")]
            public decimal ListPrice { get; set; }

            [JsonProperty("vatRate")]
            public int VatRate { get; set; }   // eksikse yine 0 kalıyor


            public PbN11SkuItem()
            {
                Images = new List<PbN11ImageItem>();
                Attributes = new List<PbN11AttributeItem>();
            }
        }

        /// <summary>
        /// Order is an int set by the caller. Nothing here checks uniqueness or starting value.
        /// </summary>
        private sealed class PbN11ImageItem
        {
            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("order")]
            public int Order { get; set; }
        }

        /// <summary>
        /// An attribute can carry a value id, custom text, or both. ValueId is nullable so a
        /// custom-only entry can leave it unset.
        /// </summary>
        private sealed class PbN11AttributeItem
        {
            [JsonProperty("id")]
            public long Id { get; set; }

            [JsonProperty("valueId")]
            public long? ValueId { get; set; }

            [JsonProperty("customValue")]
            public string CustomValue { get; set; }
        }

        /// <summary>
        /// TaskId sits alongside the HTTP status code and raw response text, so a caller can keep
        /// the id when IsSuccess is true.
        /// </summary>
        private sealed class PbN11SendResult
        {
            public bool IsSuccess { get; set; }
            public int StatusCode { get; set; }
            public string ResponseContent { get; set; }
            public string TaskId { get; set; }
        }


        /// <summary>
        /// Same fields as PbMatchHeader without Versiyon.
        /// </summary>
        private sealed class ProductBasedMatchHeader
        {
            public long Id { get; set; }
            public string Tedarikci { get; set; }
            public string UrunKodu { get; set; }
            public string UrunAdi { get; set; }
            public long CategoryId { get; set; }
            public string CategoryName { get; set; }
            public string CategoryFullPath { get; set; }
        }

        /// <summary>
        /// Property initializer gives a non-null empty Images list, the same as PbVariantRow's
        /// constructor.
        /// </summary>
        private sealed class VariantRow
        {
            public string Barcode { get; set; }
            public int Stock { get; set; }
            public decimal Price { get; set; }
            public List<string> Images { get; set; } = new List<string>();
        }

        private sealed class N11CodeTriplet
        {
            public string ProductMainId { get; set; }
            public string StockCode { get; set; }
            public string Barcode { get; set; }
        }

        private sealed class N11CreateProductRequest
        {
            [JsonProperty("payload")]
            public N11CreateProductPayload Payload { get; set; }
        }

        /// <summary>
        /// Skus starts empty through an initializer and serializes as "skus": [] when unused.
        /// </summary>
        private sealed class N11CreateProductPayload
        {
            [JsonProperty("integrator")]
            public string Integrator { get; set; }

            [JsonProperty("skus")]
            public List<N11SkuItem> Skus { get; set; } = new List<N11SkuItem>();
        }
        /// <summary>
        /// Uses the same JSON property names as PbN11SkuItem, so both produce bodies with the same
        /// keys. Images and Attributes are declared last here, and both start as empty lists.
        /// </summary>
        private sealed class N11SkuItem
        {
            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("description")]
            public string Description { get; set; }

            [JsonProperty("categoryId")]
            public long CategoryId { get; set; }

            [JsonProperty("currencyType")]
            public string CurrencyType { get; set; }

            [JsonProperty("productMainId")]
            public string ProductMainId { get; set; }

            [JsonProperty("preparingDay")]
            public int PreparingDay { get; set; }

            [JsonProperty("shipmentTemplate")]
            public string ShipmentTemplate { get; set; }

            /// <summary>
            /// Nullable so the limit can be omitted; written as null under default serializer
            /// settings.
            /// </summary>
            [JsonProperty("maxPurchaseQuantity")]
            public int? MaxPurchaseQuantity { get; set; }

            [JsonProperty("stockCode")]
            public string StockCode { get; set; }

            /// <summary>
            /// Nullable catalog reference; null means no catalog id is sent as a value.
            /// </summary>
            [JsonProperty("catalogId")]
            public long? CatalogId { get; set; }

            [JsonProperty("barcode")]
            public string Barcode { get; set; }

            [JsonProperty("quantity")]
            public int Quantity { get; set; }

            [JsonProperty("salePrice")]
            public decimal SalePrice { get; set; }

            [JsonProperty("listPrice")]
            public decimal ListPrice { get; set; }

            /// <summary>
            /// An int with no initializer, so it is 0 unless assigned.
            /// </summary>
            [JsonProperty("vatRate")]
            public int VatRate { get; set; }

            [JsonProperty("images")]
            public List<N11ImageItem> Images { get; set; } = new List<N11ImageItem>();

            [JsonProperty("attributes")]
            public List<N11AttributeItem> Attributes { get; set; } = new List<N11AttributeItem>();
        }
        /// <summary>
        /// Same shape and JSON names as PbN11ImageItem.
        /// </summary>
        private sealed class N11ImageItem
        {
            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("order")]
            public int Order { get; set; }
        }

        /// <summary>
        /// Same shape and JSON names as PbN11AttributeItem; ValueId may be null when only
        /// CustomValue is used.
        /// </summary>
        private sealed class N11AttributeItem
        {
            [JsonProperty("id")]
            public long Id { get; set; }

            [JsonProperty("valueId")]
            public long? ValueId { get; set; }

            [JsonProperty("customValue")]
            public string CustomValue { get; set; }
        }

        /// <summary>
        /// Same members as PbN11SendResult.
        /// </summary>
        private sealed class N11SendResult
        {
            public bool IsSuccess { get; set; }
            public int StatusCode { get; set; }
            public string ResponseContent { get; set; }
            public string TaskId { get; set; }
        }

        /// <summary>
        /// Same string settings as PbKodDegistirAyar.
        /// </summary>
        private sealed class KodDegistirAyar
        {
            public string OnKod { get; set; }
            public string ArkaKod { get; set; }
            public string RastgeleBarkodTipi { get; set; }
            public string VaryantBarkodDegistir { get; set; }
        }

        /// <summary>
        /// Pairs text with a System.Drawing.Color so a log line and its display color can be queued
        /// together and written later.
        /// </summary>
        private sealed class PendingUiLogEntry
        {
            public string Text { get; set; }
            public Color Color { get; set; }
        }

        /// <summary>
        /// Two variant slots, each holding the source value, the matched value and id, and the
        /// platform attribute name and id. All are strings.
        /// </summary>
        private sealed class ProductBasedVariantMatchRow
        {
            public string VaryantBarkod { get; set; }
            public string SizinVaryant1 { get; set; }
            public string SizinVaryant2 { get; set; }
            public string EslestirilenVaryant1 { get; set; }
            public string EslestirilenVaryant1Id { get; set; }
            public string EslestirilenVaryant2 { get; set; }
            public string EslestirilenVaryant2Id { get; set; }
            public string PlatformVaryant1Name { get; set; }
            public string PlatformVaryant1NameId { get; set; }
            public string PlatformVaryant2Name { get; set; }
            public string PlatformVaryant2NameId { get; set; }
        }

        /// <summary>
        /// Source side of a variant match: one barcode with up to two variant values.
        /// </summary>
        private sealed class ProductVariantSourceRow
        {
            public string VaryantBarkod { get; set; }
            public string VaryantDegeri1 { get; set; }
            public string VaryantDegeri2 { get; set; }
        }

        /// <summary>
        /// Ad and Adet are public fields rather than properties.
        /// </summary>
        private sealed class TedarikciSatiri
        {
            public string Ad;
            public int Adet;
            /// <summary>
            /// The "N0" format adds culture-specific group separators and no decimals. Example: Ad
            /// "X", Adet 1234 under en-US gives "X   (1,234 stoklu ürün)". WinForms list controls
            /// show this text when no DisplayMember is set.
            /// </summary>
            public override string ToString()
            {
                return Ad + "   (" + Adet.ToString("N0") + " stoklu ürün)";
            }
        }

        /// <summary>
        /// Pairs a category path with its embedding vector. Vector may be null and its length is
        /// not fixed here.
        /// </summary>
        private sealed class VectorCacheItem
        {
            public string FullPath { get; set; }
            public float[] Vector { get; set; }
        }

        /// <summary>
        /// Candidates starts empty. SelectedCategory may be null. The two top scores, Confidence
        /// and NeedsLightAiSelection are stored as given and not checked against each other.
        /// </summary>
        private sealed class TextOnlyCategoryResolution
        {
            public List<CategoryCandidate> Candidates { get; set; } = new List<CategoryCandidate>();
            public CategoryCandidate SelectedCategory { get; set; }
            public double Top1Score { get; set; }
            public double Top2Score { get; set; }
            public double Confidence { get; set; }
            public bool NeedsLightAiSelection { get; set; }
            public string Reason { get; set; }
        }

        /// <summary>
        /// Selections starts empty; VisionHint may be null.
        /// </summary>
        private sealed class HybridAttributeFillResult
        {
            public VisionHint VisionHint { get; set; }
            public List<ProductAttributeSelection> Selections { get; set; } = new List<ProductAttributeSelection>();
        }

        /// <summary>
        /// Private setters make the result fixed after construction; only the constructor assigns
        /// it.
        /// </summary>
        private sealed class ApiCheckResult
        {
            public bool IsActive { get; private set; }
            public string ErrorMessage { get; private set; }

            public ApiCheckResult(bool isActive, string errorMessage)
            {
                IsActive = isActive;
                ErrorMessage = errorMessage;
            }
        }

        /// <summary>
        /// Seller id and nickname kept together as one identity.
        /// </summary>
        private sealed class N11SellerIdentity
        {
            public long SellerId { get; set; }
            public string SellerNickname { get; set; }
        }

        /// <summary>
        /// Maps only the "content" array. With Newtonsoft's defaults, other JSON members are
        /// ignored when reading.
        /// </summary>
        private sealed class N11ProductQueryResponse
        {
            [JsonProperty("content")]
            public List<N11ProductItem> Content { get; set; }
        }

        /// <summary>
        /// Only sellerId and sellerNickname are read from each item; other fields are dropped.
        /// </summary>
        private sealed class N11ProductItem
        {
            [JsonProperty("sellerId")]
            public long SellerId { get; set; }

            [JsonProperty("sellerNickname")]
            public string SellerNickname { get; set; }
        }

        /// <summary>
        /// Reads only the "content" array of the package response.
        /// </summary>
        private sealed class N11ShipmentPackagesResponse
        {
            [JsonProperty("content")]
            public List<N11ShipmentPackageItem> Content { get; set; }
        }

        /// <summary>
        /// Only sellerId is mapped, so every other package field is discarded when reading.
        /// </summary>
        private sealed class N11ShipmentPackageItem
        {
            [JsonProperty("sellerId")]
            public long SellerId { get; set; }
        }


        // ============================================================
        // N11 Task Sorgulama Sonucu
        // ============================================================
        private sealed class PbN11TaskProcessResult
        {
            /// <summary>
            /// Completion and success are separate flags: a task can be completed but not
            /// successful.
            /// </summary>
            public bool IsCompleted { get; set; }

            public bool IsSuccessful { get; set; }

            /// <summary>
            /// Reported apart from IsSuccessful, so a caller can tell a rate-limit response from a
            /// plain failure.
            /// </summary>
            public bool IsRateLimitExceeded { get; set; }

            public string ItemStatus { get; set; }

            public string ErrorText { get; set; }
        }

        /// <summary>
        /// One parsed error per stock code. The raw message is kept next to boolean flags for each
        /// recognized kind. YakalananKelime holds the matched word when IsYasakliKelime is set.
        /// </summary>
        private sealed class N11ItemError
        {
            public string StockCode { get; set; }
            public string RawErrorMessage { get; set; }

            public bool IsYasakliKelime { get; set; }
            public string YakalananKelime { get; set; }

            public bool IsYogunluk { get; set; }
            public bool IsCatalogRejected { get; set; }
            public bool IsKategoriUyusmazligi { get; set; }
        }
        /// <summary>
        /// Keeps a stored task with its store and the JSON text it was built from. JsonPayload is a
        /// string, not a typed object.
        /// </summary>
        private sealed class PendingTaskRow
        {
            public long Id { get; set; }
            public N11StoreInfo Store { get; set; }
            public string TaskId { get; set; }
            public string JsonPayload { get; set; }
        }
        /// <summary>
        /// Public, unlike the other nested types, and uses public fields. UrunBulundu, TaskId and
        /// HazirlanamamaNedeni are set independently; nothing here ties them together.
        /// </summary>
        public sealed class N11TekUrunGonderimSonucu
        {
            public bool UrunBulundu;
            public string TaskId;
            public string HazirlanamamaNedeni;
        }


    }
}
