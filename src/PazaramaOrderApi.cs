/*
 * Holds two sets of Pazarama order shapes: the API-facing classes that JSON is read into, and the
 * app's own package, address and line classes that the orders window lists and formats.
 * PazaramaMagazaItem carries one store's name, id and credentials, and its ToString supplies the
 * text shown for the store in a combo box. The API classes keep nullable dates and status where
 * the app classes use plain values or strings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    /// <summary>
    /// Shape of one order as order/getOrdersForApi returns it. Amounts stay raw tokens because
    /// they come as a number or as an object (value/currency); PazaramaSiparisCek reads them.
    /// </summary>
    public class PazaramaOrderApi
    {
        public string OrderId { get; set; }
        /// <summary>
        /// Kept as a long here, while the app's PazaramaSiparisItem holds the order number as a
        /// string.
        /// </summary>
        public long OrderNumber { get; set; }
        /// <summary>
        /// Nullable because the reply may lack it. The app form's OrderDate is non-nullable and is
        /// printed in the order list summary.
        /// </summary>
        public DateTime? OrderDate { get; set; }
        /// <summary>
        /// Nullable numeric status. The orders window offers Pazarama statuses as numeric codes in
        /// text form.
        /// </summary>
        public int? OrderStatus { get; set; }
        public JToken OrderAmount { get; set; }
        public JToken DiscountAmount { get; set; }
        public string CustomerId { get; set; }
        public string CustomerName { get; set; }
        public string CustomerEmail { get; set; }
        public PazaramaAddressApi ShipmentAddress { get; set; }
        public PazaramaAddressApi BillingAddress { get; set; }
        public List<PazaramaOrderItemApi> Items { get; set; }
    }

    public class PazaramaOrderItemApi
    {
        public string OrderItemId { get; set; }
        /// <summary>
        /// Non-nullable, so an item without this property keeps 0 after deserialization.
        /// </summary>
        public int OrderItemStatus { get; set; }
        public int Quantity { get; set; }
        public JToken SalePrice { get; set; }
        public JToken TotalPrice { get; set; }
        public JToken DiscountAmount { get; set; }
        public int DeliveryType { get; set; }
        public string ShipmentCode { get; set; }
        public string PackageNumber { get; set; }
        public DateTime? EstimatedShippingDate { get; set; }
        public PazaramaCargoApi Cargo { get; set; }
        public PazaramaProductApi Product { get; set; }
    }

    public class PazaramaProductApi
    {
        public string ProductId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string StockCode { get; set; }
        /// <summary>
        /// Non-nullable decimal; an absent rate reads as 0.
        /// </summary>
        public decimal VatRate { get; set; }
        public string VariantOptionDisplay { get; set; }
    }

    public class PazaramaCargoApi
    {
        public string CompanyName { get; set; }
        public string TrackingNumber { get; set; }
        public string TrackingUrl { get; set; }
    }

    public class PazaramaAddressApi
    {
        public string NameSurname { get; set; }
        public string CompanyName { get; set; }
        public string DisplayAddressText { get; set; }
        public string AddressDetail { get; set; }
        public string CityName { get; set; }
        public string DistrictName { get; set; }
        public string NeighborhoodName { get; set; }
        public string PhoneNumber { get; set; }
        public string PostalCode { get; set; }
        public string IdentityNumber { get; set; }
        public string TaxNumber { get; set; }
        public string TaxOffice { get; set; }
        /// <summary>
        /// Non-nullable; an absent invoice type reads as 0.
        /// </summary>
        public int InvoiceType { get; set; }
        public string CustomerEmail { get; set; }
        public bool IsEInvoiceObliged { get; set; }
    }

    public class PazaramaMagazaItem
    {
        public string MagazaAdi { get; set; }
        public string MagazaId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        /// <summary>
        /// The store combo box shows this text. A null, empty or whitespace MagazaAdi, for example
        /// "  ", shows "Bilinmeyen Mağaza" instead.
        /// </summary>
        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(MagazaAdi) ? "Bilinmeyen Mağaza" : MagazaAdi;
        }
    }

    /// <summary>One shipment package of an order in the app's own form.</summary>
    public class PazaramaSiparisItem
    {
        public string PackageId { get; set; }
        public string OrderNumber { get; set; }
        /// <summary>
        /// Printed as dd.MM.yyyy HH:mm at the start of each order list row.
        /// </summary>
        public DateTime OrderDate { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// Text status, passed through SiparisDurumunuTurkcelestir for the list summary.
        /// </summary>
        public string Status { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerId { get; set; }
        public string CargoTrackingNumber { get; set; }
        public string CargoBarcode { get; set; }
        public string CargoTrackingLink { get; set; }
        public string CargoCompany { get; set; }
        public PazaramaAdres DeliveryAddress { get; set; }
        public PazaramaAdres InvoiceAddress { get; set; }
        public string DeliveryAddressType { get; set; }
        public string TaxId { get; set; }
        public string TaxOffice { get; set; }
        public string TcIdentityNumber { get; set; }
        public bool Micro { get; set; }
        public bool Customized { get; set; }
        /// <summary>
        /// Shown with the N2 format and " TL" in the list summary. For example, 1234.5 prints with
        /// two decimals and group separators of the current culture.
        /// </summary>
        public decimal TotalPrice { get; set; }
        public decimal TotalDiscountAmount { get; set; }
        public List<PazaramaSiparisSatiri> Items { get; set; }
    }

    /// <summary>
    /// App-side address. CountryCode has no counterpart in PazaramaAddressApi, so it is filled, if
    /// at all, outside the API shape.
    /// </summary>
    public class PazaramaAdres
    {
        public string Name { get; set; }
        public string CompanyName { get; set; }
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
        public int InvoiceType { get; set; }
        public bool IsEInvoiceObliged { get; set; }
    }

    /// <summary>
    /// One order line of a package, with amounts as decimals rather than raw tokens.
    /// </summary>
    public class PazaramaSiparisSatiri
    {
        public string OrderLineId { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public string StockCode { get; set; }
        public string Barcode { get; set; }
        public int Quantity { get; set; }
        public decimal Price { get; set; }
        public decimal Discount { get; set; }
        public decimal InvoiceAmount { get; set; }
        public string Status { get; set; }
        public decimal VatRate { get; set; }
        public string VariantText { get; set; }
        public string CustomText { get; set; }
    }
}
