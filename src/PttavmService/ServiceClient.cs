namespace Opencart_Pazaryeri_Entegrasyonu.PttavmService {
    using System.Runtime.Serialization;
    
    // The PttAVM service contract, its client and the data types that PttavmUrunGonder and the
    // types in PttavmService.cs / Reference.cs stand on (the rest of the generated service
    // reference), with the members used.
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="PttavmService.IService")]
    public interface IService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/BarkodKontrol", ReplyAction="http://tempuri.org/IService/BarkodKontrolResponse")]
        StokKontrolDetay BarkodKontrol(string barkod);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/BarkodKontrolBulk", ReplyAction="http://tempuri.org/IService/BarkodKontrolBulkResponse")]
        StokKontrolDetay[] BarkodKontrolBulk(string[] barkodlar);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/StokKontrolListesi", ReplyAction="http://tempuri.org/IService/StokKontrolListesiResponse")]
        StokKontrolDetay[] StokKontrolListesi(int ShopId, int AnaKategoriId, int AltKategoriId, string Barkod, string UrunAdi, int Aktif, int Onay, int Stok, string UrunKodu, int SearchPage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/KullaniciTedarikciBilgisiGetir", ReplyAction="http://tempuri.org/IService/KullaniciTedarikciBilgisiGetirResponse")]
        Tedarikci KullaniciTedarikciBilgisiGetir();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/UpdateProductsV3", ReplyAction="http://tempuri.org/IService/UpdateProductsV3Response")]
        ProductsUpdateResult UpdateProductsV3(ProductV3Request[] products);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/UpdateProductsStockPrice", ReplyAction="http://tempuri.org/IService/UpdateProductsStockPriceResponse")]
        ProductsUpdateResult UpdateProductsStockPrice(ProductStockPriceRequest[] products);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IService/GetProductsTrackingResult", ReplyAction="http://tempuri.org/IService/GetProductsTrackingResultResponse")]
        ProductsTrackingResult GetProductsTrackingResult(string trackingId);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class ServiceClient : System.ServiceModel.ClientBase<IService>, IService {
        
        public ServiceClient() : base(GetDefaultBinding(), GetDefaultEndpointAddress()) {
        }
        
        public ServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public StokKontrolDetay BarkodKontrol(string barkod) {
            return base.Channel.BarkodKontrol(barkod);
        }
        
        public StokKontrolDetay[] BarkodKontrolBulk(string[] barkodlar) {
            return base.Channel.BarkodKontrolBulk(barkodlar);
        }
        
        public StokKontrolDetay[] StokKontrolListesi(int ShopId, int AnaKategoriId, int AltKategoriId, string Barkod, string UrunAdi, int Aktif, int Onay, int Stok, string UrunKodu, int SearchPage) {
            return base.Channel.StokKontrolListesi(ShopId, AnaKategoriId, AltKategoriId, Barkod, UrunAdi, Aktif, Onay, Stok, UrunKodu, SearchPage);
        }
        
        public Tedarikci KullaniciTedarikciBilgisiGetir() {
            return base.Channel.KullaniciTedarikciBilgisiGetir();
        }
        
        public ProductsUpdateResult UpdateProductsV3(ProductV3Request[] products) {
            return base.Channel.UpdateProductsV3(products);
        }
        
        public ProductsUpdateResult UpdateProductsStockPrice(ProductStockPriceRequest[] products) {
            return base.Channel.UpdateProductsStockPrice(products);
        }
        
        public ProductsTrackingResult GetProductsTrackingResult(string trackingId) {
            return base.Channel.GetProductsTrackingResult(trackingId);
        }
        
        private static System.ServiceModel.Channels.Binding GetDefaultBinding() {
            var binding = new System.ServiceModel.BasicHttpBinding(System.ServiceModel.BasicHttpSecurityMode.Transport);
            binding.Security.Transport.ClientCredentialType = System.ServiceModel.HttpClientCredentialType.Basic;
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            return binding;
        }
        
        private static System.ServiceModel.EndpointAddress GetDefaultEndpointAddress() {
            return new System.ServiceModel.EndpointAddress("https://ws.pttavm.com/service.svc");
        }
    }
    
    [DataContract(Name="KayitDurum", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public enum KayitDurum {
        [EnumMember] Yeni = 0,
        [EnumMember] Guncelle = 1,
        [EnumMember] Sil = 2,
    }
    
    [DataContract(Name="VariantCombination", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class VariantCombination {
        [DataMember] public string Tanim { get; set; }
        [DataMember] public string Deger { get; set; }
    }
    
    [DataContract(Name="Variants", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class Variants {
        [DataMember] public string Variant1Deger { get; set; }
        [DataMember] public string Variant2Deger { get; set; }
        [DataMember] public int Miktar { get; set; }
        [DataMember] public decimal Fiyat { get; set; }
        [DataMember] public bool FiyatFarkiMi { get; set; }
    }
    
    [DataContract(Name="ProductV3Request", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class ProductV3Request {
        [DataMember] public string Name { get; set; }
        [DataMember] public string ProductCode { get; set; }
        [DataMember] public string Barcode { get; set; }
        [DataMember] public string Brand { get; set; }
        [DataMember] public decimal PriceWithVat { get; set; }
        [DataMember] public int? VATRate { get; set; }
        [DataMember] public int Quantity { get; set; }
        [DataMember] public double Desi { get; set; }
        [DataMember] public int CategoryId { get; set; }
        [DataMember] public string ShortDescription { get; set; }
        [DataMember] public string LongDescription { get; set; }
        [DataMember] public bool Active { get; set; }
        [DataMember] public ProductImageV3[] Images { get; set; }
        [DataMember] public VariantV3[] Variants { get; set; }
    }
    
    [DataContract(Name="ProductImageV3", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class ProductImageV3 {
        [DataMember] public string Url { get; set; }
    }
    
    [DataContract(Name="VariantV3", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class VariantV3 {
        [DataMember] public string VariantBarcode { get; set; }
        [DataMember] public int Quantity { get; set; }
        [DataMember] public decimal Price { get; set; }
        [DataMember] public VariantAttrV3[] Attributes { get; set; }
    }
    
    [DataContract(Name="VariantAttrV3", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class VariantAttrV3 {
        [DataMember] public string Definition { get; set; }
        [DataMember] public string Value { get; set; }
    }
    
    [DataContract(Name="ProductStockPriceRequest", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class ProductStockPriceRequest {
        [DataMember] public string Barcode { get; set; }
        [DataMember] public decimal? PriceWithVAT { get; set; }
        [DataMember] public int? Quantity { get; set; }
        [DataMember] public Variant2[] Variants { get; set; }
    }
    
    [DataContract(Name="Variant2", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class Variant2 {
        [DataMember] public Attribute[] Attributes { get; set; }
        [DataMember] public int? Quantity { get; set; }
        [DataMember] public decimal? Price { get; set; }
    }
    
    [DataContract(Name="Attribute", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class Attribute {
        [DataMember] public string Definition { get; set; }
        [DataMember] public string Value { get; set; }
    }
    
    [DataContract(Name="ProductsUpdateResult", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class ProductsUpdateResult {
        [DataMember] public bool Success { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public string TrackingId { get; set; }
        [DataMember] public int CountOfProductsToBeProcessed { get; set; }
    }
    
    [DataContract(Name="ProductsTrackingResult", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class ProductsTrackingResult {
        [DataMember] public string Status { get; set; }
        [DataMember] public ProductsSubTrackingResult ProductsSubTrackingResult { get; set; }
    }
    
    [DataContract(Name="ProductsSubTrackingResult", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class ProductsSubTrackingResult {
        [DataMember] public int CountOfTotalProducts { get; set; }
        [DataMember] public int CountOfCompletedProducts { get; set; }
        [DataMember] public int CountOfCancelledProducts { get; set; }
        [DataMember] public int CountOfInProgressProducts { get; set; }
        [DataMember] public int CountOfWaitingProducts { get; set; }
        [DataMember] public ProductBasedInfo[] ProductBasedInfos { get; set; }
    }
    
    [DataContract(Name="ProductBasedInfo", Namespace="http://schemas.datacontract.org/2004/07/ePttAVMService")]
    public partial class ProductBasedInfo {
        [DataMember] public string Barcode { get; set; }
        [DataMember] public string Status { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public string[] FailureReasons { get; set; }
    }
}
