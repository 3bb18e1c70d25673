/*
 * Defines the shapes used for N11 shipment packages. The classes ending in Api carry JsonProperty
 * names so Json.NET can bind the service's package, address, order line, name/value and history
 * objects. N11SiparisItem, N11Adres and N11SiparisSatiri are plain models with no JSON attributes.
 * A package holds two addresses, a list of lines and a list of status history entries, and each
 * line may hold variant name/value pairs and raw custom text tokens. Nearly every value in the Api
 * classes is nullable, so a field that is absent or null in the response stays null instead of
 * failing deserialization. Apart from the computed tracking key on N11SiparisItem, the classes
 * hold no logic.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Top-level package as returned in JSON. Each property binds to the key in its attribute, so
    /// renaming a C# property keeps binding intact, but changing an attribute string breaks it.
    /// </summary>
    public class N11ShipmentPackageApi
    {
        [JsonProperty("billingAddress")]
        public N11AddressApi BillingAddress { get; set; }

        [JsonProperty("shippingAddress")]
        public N11AddressApi ShippingAddress { get; set; }

        [JsonProperty("orderNumber")]
        public string OrderNumber { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("customerEmail")]
        public string CustomerEmail { get; set; }

        [JsonProperty("customerfullName")]
        public string CustomerFullName { get; set; }

        [JsonProperty("customerId")]
        public long? CustomerId { get; set; }

        [JsonProperty("taxId")]
        public string TaxId { get; set; }

        [JsonProperty("taxOffice")]
        public string TaxOffice { get; set; }

        [JsonProperty("tcIdentityNumber")]
        public string TcIdentityNumber { get; set; }

        [JsonProperty("cargoSenderNumber")]
        public string CargoSenderNumber { get; set; }

        [JsonProperty("cargoTrackingNumber")]
        public string CargoTrackingNumber { get; set; }

        [JsonProperty("cargoTrackingLink")]
        public string CargoTrackingLink { get; set; }

        [JsonProperty("shipmentCompanyId")]
        public long? ShipmentCompanyId { get; set; }

        [JsonProperty("cargoProviderName")]
        public string CargoProviderName { get; set; }

        [JsonProperty("shipmentMethod")]
        public int? ShipmentMethod { get; set; }

        [JsonProperty("lines")]
        public List<N11OrderLineApi> Lines { get; set; }

        /// <summary>
        /// Dates here are kept as the raw numbers from the response; no conversion to DateTime
        /// happens in these classes.
        /// </summary>
        [JsonProperty("lastModifiedDate")]
        public long? LastModifiedDate { get; set; }

        [JsonProperty("agreedDeliveryDate")]
        public long? AgreedDeliveryDate { get; set; }

        [JsonProperty("totalAmount")]
        public decimal? TotalAmount { get; set; }

        [JsonProperty("totalDiscountAmount")]
        public decimal? TotalDiscountAmount { get; set; }

        /// <summary>
        /// Pairs of created date and status; null when the key is absent from the response.
        /// </summary>
        [JsonProperty("packageHistories")]
        public List<N11PackageHistoryApi> PackageHistories { get; set; }

        [JsonProperty("shipmentPackageStatus")]
        public string ShipmentPackageStatus { get; set; }

        [JsonProperty("sellerId")]
        public long? SellerId { get; set; }

        [JsonProperty("micro")]
        public bool? Micro { get; set; }

        [JsonProperty("deliveryAddressType")]
        public string DeliveryAddressType { get; set; }
    }

    /// <summary>
    /// Address as sent by the service; the same shape serves both the billing and the shipping
    /// address of a package.
    /// </summary>
    public class N11AddressApi
    {
        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("district")]
        public string District { get; set; }

        [JsonProperty("neighborhood")]
        public string Neighborhood { get; set; }

        [JsonProperty("fullName")]
        public string FullName { get; set; }

        [JsonProperty("gsm")]
        public string Gsm { get; set; }

        [JsonProperty("tcId")]
        public string TcId { get; set; }

        [JsonProperty("postalCode")]
        public string PostalCode { get; set; }

        [JsonProperty("taxId")]
        public string TaxId { get; set; }

        [JsonProperty("taxHouse")]
        public string TaxHouse { get; set; }

        /// <summary>
        /// Nullable, so an address without an invoice type keeps null rather than reading as 0.
        /// </summary>
        [JsonProperty("invoiceType")]
        public int? InvoiceType { get; set; }

        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }
    }

    public class N11OrderLineApi
    {
        /// <summary>
        /// Unlike most fields this is a plain int: a missing key leaves 0, and an explicit JSON
        /// null makes Json.NET raise a conversion error for the whole package.
        /// </summary>
        [JsonProperty("quantity")]
        public int Quantity { get; set; }

        [JsonProperty("productId")]
        public long? ProductId { get; set; }

        [JsonProperty("productName")]
        public string ProductName { get; set; }

        [JsonProperty("stockCode")]
        public string StockCode { get; set; }

        [JsonProperty("variantAttributes")]
        public List<N11NameValueApi> VariantAttributes { get; set; }

        /// <summary>
        /// Kept as JToken so that elements of any JSON shape (string, object or array) are accepted
        /// without a dedicated class.
        /// </summary>
        [JsonProperty("customTextOptionValues")]
        public List<JToken> CustomTextOptionValues { get; set; }

        [JsonProperty("price")]
        public decimal? Price { get; set; }

        [JsonProperty("sellerCouponDiscount")]
        public decimal? SellerCouponDiscount { get; set; }

        [JsonProperty("sellerDiscount")]
        public decimal? SellerDiscount { get; set; }

        [JsonProperty("sellerInvoiceAmount")]
        public decimal? SellerInvoiceAmount { get; set; }

        [JsonProperty("totalSellerDiscountPrice")]
        public decimal? TotalSellerDiscountPrice { get; set; }

        [JsonProperty("orderLineId")]
        public long? OrderLineId { get; set; }

        [JsonProperty("orderItemLineItemStatusName")]
        public string OrderItemLineItemStatusName { get; set; }

        [JsonProperty("vatRate")]
        public decimal? VatRate { get; set; }

        [JsonProperty("barcode")]
        public string Barcode { get; set; }

        [JsonProperty("sender")]
        public string Sender { get; set; }

        [JsonProperty("productOrigin")]
        public string ProductOrigin { get; set; }
    }

    /// <summary>
    /// Variant attribute pair on an order line, bound from the name and value keys.
    /// </summary>
    public class N11NameValueApi
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    public class N11PackageHistoryApi
    {
        [JsonProperty("createdDate")]
        public long? CreatedDate { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }

    /// <summary>
    /// Order package model whose flags, dates and totals are non-nullable, unlike the Api classes,
    /// so unset values read as false, DateTime.MinValue or 0 rather than null.
    /// </summary>
    public class N11SiparisItem
    {
        public string PackageId { get; set; }
        public string OrderNumber { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime? DueDate { get; set; }

        public string Status { get; set; }

        public string CustomerEmail { get; set; }
        public long? CustomerId { get; set; }

        public string CargoTrackingNumber { get; set; }
        public string CargoBarcode { get; set; }
        public string CargoTrackingLink { get; set; }
        public string CargoCompany { get; set; }
        public long? ShipmentCompanyId { get; set; }
        public int? ShipmentMethod { get; set; }

        public N11Adres DeliveryAddress { get; set; }
        public N11Adres InvoiceAddress { get; set; }

        public string DeliveryAddressType { get; set; }
        public string TaxId { get; set; }
        public string TaxOffice { get; set; }
        public string TcIdentityNumber { get; set; }
        public bool Micro { get; set; }
        public bool Customized { get; set; }

        public decimal TotalPrice { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TotalDiscountAmount { get; set; }

        /// <summary>
        /// Null until assigned, so code that iterates it has to check for null or initialise it
        /// first.
        /// </summary>
        public List<N11SiparisSatiri> Items { get; set; }
        /// <summary>
        /// Key that tells packages of the same order apart. With OrderNumber A1 and PackageId 55 it
        /// returns A1|55; with an empty or whitespace PackageId it returns just A1. JsonIgnore
        /// keeps it out of serialized output, and it has no setter.
        /// </summary>
        [JsonIgnore]
        public string TakipAnahtari
        {
            get
            {
                // Whitespace-only ids count as missing, so a package without an id shares the
                // plain order number as its key.
                if (string.IsNullOrWhiteSpace(PackageId))
                    return OrderNumber;

                return OrderNumber + "|" + PackageId;
            }
        }
    }

    /// <summary>
    /// Address model without JSON attributes; it holds a phone number and an email alongside the
    /// tax fields.
    /// </summary>
    public class N11Adres
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string District { get; set; }
        public string Neighborhood { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
        public string TcId { get; set; }
        public string TaxId { get; set; }
        public string TaxOffice { get; set; }
        public int? InvoiceType { get; set; }
    }

    /// <summary>
    /// One order line in this model. Prices and VAT are non-nullable decimals, and variants and
    /// custom text are each held as a single string.
    /// </summary>
    public class N11SiparisSatiri
    {
        public long? OrderLineId { get; set; }
        public long? ProductId { get; set; }
        public string ProductName { get; set; }
        public string StockCode { get; set; }
        public string Barcode { get; set; }
        public int Quantity { get; set; }

        public decimal Price { get; set; }
        public decimal Discount { get; set; }
        public decimal InvoiceAmount { get; set; }

        public string Status { get; set; }
        public decimal VatRate { get; set; }
        public string Sender { get; set; }
        public string ProductOrigin { get; set; }

        public string VariantText { get; set; }
        public string CustomText { get; set; }
    }
}
