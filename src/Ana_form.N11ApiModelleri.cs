/*
 * Defines the JSON shapes for calls to the N11 API and two plain holders used around those calls.
 * Two request types, one for price and stock updates and one for creating products, each wrap a
 * payload made of an integrator string and a list of SKU items. N11TaskProcessResult collects the
 * parsed state of a processed task, and N11Counters tallies products by kind and by skip reason.
 * The JsonProperty attributes fix the camelCase wire names, so renaming a C# property leaves the
 * JSON unchanged.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using Newtonsoft.Json;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form
    {
        #region N11 DTO'LAR
        /// <summary>
        /// Newtonsoft writes this as an object with a single "payload" key that holds the
        /// integrator and SKU list.
        /// </summary>
        private sealed class N11PriceStockUpdateRequest
        {
            [JsonProperty("payload")]
            public N11PriceStockUpdatePayload Payload { get; set; }
        }

        private sealed class N11PriceStockUpdatePayload
        {
            [JsonProperty("integrator")]
            public string Integrator { get; set; }

            /// <summary>
            /// Starts as an empty list so callers can Add items without a null check, and a payload
            /// with no items serializes as an empty array rather than null.
            /// </summary>
            [JsonProperty("skus")]
            public List<N11PriceStockSkuItem> Skus { get; set; } = new List<N11PriceStockSkuItem>();
        }

        private sealed class N11PriceStockSkuItem
        {
            [JsonProperty("stockCode")]
            public string StockCode { get; set; }

            /// <summary>
            /// Quantity and both prices are nullable, so an unset value stays distinct from a real
            /// zero.
            /// </summary>
            [JsonProperty("quantity")]
            public int? Quantity { get; set; }

            [JsonProperty("salePrice")]
            public decimal? SalePrice { get; set; }

            [JsonProperty("listPrice")]
            public decimal? ListPrice { get; set; }

            [JsonProperty("currencyType")]
            public string CurrencyType { get; set; }
        }

        /// <summary>
        /// Carries no JSON attributes, so it is filled by code rather than deserialized by name.
        /// The three flags are independent, and RawBody keeps the unparsed body next to the parsed
        /// status strings.
        /// </summary>
        private sealed class N11TaskProcessResult
        {
            public bool IsCompleted { get; set; }
            public bool IsSuccessful { get; set; }
            public bool IsRateLimitExceeded { get; set; }
            public string TaskStatus { get; set; }
            public string ItemStatus { get; set; }
            public string ErrorText { get; set; }
            public string RawBody { get; set; }
        }

        /// <summary>
        /// Public fields rather than properties, so each one can be incremented in place or passed
        /// by ref.
        /// </summary>
        private sealed class N11Counters
        {
            public int TotalProducts;
            public int VariantProducts;
            public int SimpleProducts;
            public int TotalVariants;

            /// <summary>
            /// Each Skip field counts products left out for one reason, and the SkipLen group
            /// counts values rejected on length.
            /// </summary>
            public int SkipNoCategoryMatch;
            public int SkipNoBrand;
            public int SkipNoImages;
            public int SkipImageNotHttps;
            public int SkipStockZero;
            public int SkipPriceZero;
            public int SkipNoMargin;
            public int SkipCriticalStock;
            public int SkipBlackList;

            public int SkipLenProductMainId;
            public int SkipLenStockCode;
            public int SkipLenTitle;
            public int SkipLenDescription;

            public int SkipVariantNotMatched;
        }

        /// <summary>
        /// Same envelope as N11PriceStockUpdateRequest, but each SKU carries a full product
        /// definition.
        /// </summary>
        private sealed class N11CreateProductRequest
{
    [JsonProperty("payload")]
    public N11CreateProductPayload Payload { get; set; }
}

private sealed class N11CreateProductPayload
{
    [JsonProperty("integrator")]
    public string Integrator { get; set; }

    [JsonProperty("skus")]
    public List<N11SkuItem> Skus { get; set; } = new List<N11SkuItem>();
}

private sealed partial class N11SkuItem
{
    [JsonProperty("title")]
    public string Title { get; set; }

    [JsonProperty("description")]
    public string Description { get; set; }

    /// <summary>
    /// CategoryId is a non-nullable long, so it is always written, as 0 if never set, while
    /// CatalogId below is nullable.
    /// </summary>
    [JsonProperty("categoryId")]
    public long CategoryId { get; set; }

    [JsonProperty("currencyType")]
    public string CurrencyType { get; set; }

    [JsonProperty("productMainId")]
    public string ProductMainId { get; set; }

    /// <summary>
    /// Also non-nullable, so an unset value goes out as 0.
    /// </summary>
    [JsonProperty("preparingDay")]
    public int PreparingDay { get; set; }

    [JsonProperty("shipmentTemplate")]
    public string ShipmentTemplate { get; set; }

    [JsonProperty("maxPurchaseQuantity")]
    public int? MaxPurchaseQuantity { get; set; }

    [JsonProperty("stockCode")]
    public string StockCode { get; set; }

    [JsonProperty("catalogId")]
    public long? CatalogId { get; set; }

    [JsonProperty("barcode")]
    public string Barcode { get; set; }
}


        #endregion
    }
}
