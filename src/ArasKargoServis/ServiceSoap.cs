namespace Opencart_Pazaryeri_Entegrasyonu.ArasKargoServis {
    using System.Xml.Serialization;
    
    // The service contract and data types that ServiceSoapClient and the types in ArasService.cs
    // stand on (the rest of the generated Aras Kargo service reference), with the members used.
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://tempuri.org/", ConfigurationName="ArasKargoServis.ServiceSoap")]
    public interface ServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBarcode", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        BarcodeResult GetBarcode(string Username, string Password, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBarcode", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<BarcodeResult> GetBarcodeAsync(string Username, string Password, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetArasBarcode", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        BarcodeResponse GetArasBarcode(string Username, string Password, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetArasBarcode", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<BarcodeResponse> GetArasBarcodeAsync(string Username, string Password, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetMeasurementSimulation", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        void SetMeasurementSimulation(string username, string password, MeasurementDto measurementDto);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetMeasurementSimulation", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task SetMeasurementSimulationAsync(string username, string password, MeasurementDto measurementDto);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAddressList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        CustomerAddress[] GetAddressList(string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAddressList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<CustomerAddress[]> GetAddressListAsync(string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAddresById", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        CustomerAddress GetAddresById(string userName, string password, string AddresId, string AddressIntegrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAddresById", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<CustomerAddress> GetAddresByIdAsync(string userName, string password, string AddresId, string AddressIntegrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAddressById", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        SaveAddressResponse GetAddressById(SaveAddressRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetAddressById", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<SaveAddressResponse> GetAddressByIdAsync(SaveAddressRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveAddress", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        ResultMessage SaveAddress(Address address);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SaveAddress", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<ResultMessage> SaveAddressAsync(Address address);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Recall", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        RecallResult[] Recall(string userName, string password, string code);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/Recall", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<RecallResult[]> RecallAsync(string userName, string password, string code);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CancelRecall", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        RecallResult[] CancelRecall(string userName, string password, string code);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CancelRecall", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<RecallResult[]> CancelRecallAsync(string userName, string password, string code);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetCargoLineInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string SetCargoLineInfo(string username, string password, int unitcode, string tti_barcode, string barcode, string integration_code, string contents_description, string refcode1, string refcode2);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetCargoLineInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<string> SetCargoLineInfoAsync(string username, string password, int unitcode, string tti_barcode, string barcode, string integration_code, string contents_description, string refcode1, string refcode2);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CancelCargoLineInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string CancelCargoLineInfo(string username, string password, string barcode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CancelCargoLineInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<string> CancelCargoLineInfoAsync(string username, string password, string barcode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUndeliveredCargoSearch", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetUndeliveredCargoSearch(string username, string password, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUndeliveredCargoSearch", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetUndeliveredCargoSearchAsync(string username, string password, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetWaitingCargoList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetWaitingCargoList(string username, string password, string customerCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetWaitingCargoList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetWaitingCargoListAsync(string username, string password, string customerCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDeliveryList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetDeliveryList(string username, string password, string customerCode, string tarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDeliveryList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetDeliveryListAsync(string username, string password, string customerCode, string tarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoSendList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetCargoSendList(string username, string password, string customerCode, string tarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoSendList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetCargoSendListAsync(string username, string password, string customerCode, string tarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetParentUnitAddress", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetParentUnitAddress(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetParentUnitAddress", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetParentUnitAddressAsync(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUnitAddress", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetUnitAddress(string username, string password, string sube, string il, string ilce);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUnitAddress", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetUnitAddressAsync(string username, string password, string sube, string il, string ilce);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUnitCard", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetUnitCard(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUnitCard", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetUnitCardAsync(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDuration", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetDuration(string username, string password, string gonderici_ilkodu, string alici_ilkodu);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDuration", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetDurationAsync(string username, string password, string gonderici_ilkodu, string alici_ilkodu);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDeliveryList2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetDeliveryList2(string username, string password, string customerCode, string testarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDeliveryList2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetDeliveryList2Async(string username, string password, string customerCode, string testarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoPieceList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetCargoPieceList(string username, string password, string customerCode, string tarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoPieceList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetCargoPieceListAsync(string username, string password, string customerCode, string tarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetPriceCalculation", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetPriceCalculation(string username, string password, decimal desi, string gonderici_ilkodu, string alici_ilkodu, string serviceid, string ekserviceid, string ek1serviceid, string ek2serviceid, string ek3serviceid, string ek4serviceid, string ek5serviceid, string ek6serviceid, string ek7serviceid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetPriceCalculation", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetPriceCalculationAsync(string username, string password, decimal desi, string gonderici_ilkodu, string alici_ilkodu, string serviceid, string ekserviceid, string ek1serviceid, string ek2serviceid, string ek3serviceid, string ek4serviceid, string ek5serviceid, string ek6serviceid, string ek7serviceid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetServiceList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetServiceList(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetServiceList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetServiceListAsync(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetServiceType", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetServiceType(string username, string password, decimal service);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetServiceType", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetServiceTypeAsync(string username, string password, decimal service);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetRedirectionList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetRedirectionList(string username, string password, string customerCode, string tarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetRedirectionList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetRedirectionListAsync(string username, string password, string customerCode, string tarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBackList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetBackList(string username, string password, string customerCode, string tarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetBackList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetBackListAsync(string username, string password, string customerCode, string tarih);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoReturn", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        IrsaliyeData.IrsDataDataTable GetCargoReturn(string username, string password, string customerCode, int ukod, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoReturn", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<IrsaliyeData.IrsDataDataTable> GetCargoReturnAsync(string username, string password, string customerCode, int ukod, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        IrsaliyeData.IrsDataDataTable GetCargoInfo(string username, string password, string customerCode, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<IrsaliyeData.IrsDataDataTable> GetCargoInfoAsync(string username, string password, string customerCode, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCityList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetCityList(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCityList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetCityListAsync(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetTown", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetTown(string username, string password, string il);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetTown", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetTownAsync(string username, string password, string il);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUnit", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetUnit(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUnit", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetUnitAsync(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUnitBranch", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetUnitBranch(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetUnitBranch", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetUnitBranchAsync(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetRegions", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetRegions(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetRegions", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetRegionsAsync(string username, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoSearch", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetCargoSearch(string username, string password, string seri, string document_no, string ref_code);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoSearch", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetCargoSearchAsync(string username, string password, string seri, string document_no, string ref_code);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoSearchByCode", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetCargoSearchByCode(string username, string password, string code);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoSearchByCode", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetCargoSearchByCodeAsync(string username, string password, string code);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetSortedCargoInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        WebCargoData.ShipmentSortInfoDataTable GetSortedCargoInfo(string username, string password, string barcode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetSortedCargoInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WebCargoData.ShipmentSortInfoDataTable> GetSortedCargoInfoAsync(string username, string password, string barcode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetSortedBag", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string SetSortedBag(string username, string password, int TargetUnitID, string BagBarcode, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string Barcodes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetSortedBag", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<string> SetSortedBagAsync(string username, string password, int TargetUnitID, string BagBarcode, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string Barcodes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetSortedBag2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string SetSortedBag2(string username, string password, int TargetUnitID, int ShutID, string ShutName, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string BagBarcode, string Barcodes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetSortedBag2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<string> SetSortedBag2Async(string username, string password, int TargetUnitID, int ShutID, string ShutName, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string BagBarcode, string Barcodes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetSortedBag3", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string SetSortedBag3(string username, string password, int TargetUnitID, int ShutID, string ShutName, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string BagBarcode, System.Data.DataSet Barcodes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetSortedBag3", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<string> SetSortedBag3Async(string username, string password, int TargetUnitID, int ShutID, string ShutName, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string BagBarcode, System.Data.DataSet Barcodes);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoTransaction", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        WebCargoData.WEBCARGODATA13DataTable GetCargoTransaction(string username, string password, string code, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoTransaction", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<WebCargoData.WEBCARGODATA13DataTable> GetCargoTransactionAsync(string username, string password, string code, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoTransactionByWaybillId", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetCargoTransactionByWaybillId(string username, string password, string waybillId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCargoTransactionByWaybillId", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<System.Data.DataTable> GetCargoTransactionByWaybillIdAsync(string username, string password, string waybillId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetDispatchXML", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string SetDispatchXML(ShippingOrder[] shippingOrders, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetDispatchXML", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<string> SetDispatchXMLAsync(ShippingOrder[] shippingOrders, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CancelDispatch", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        DispatchResultInfo CancelDispatch(string userName, string password, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/CancelDispatch", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<DispatchResultInfo> CancelDispatchAsync(string userName, string password, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetDispatch2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        OrderResultInfo[] SetDispatch2(OrderInfo[] orderInfo, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetDispatch2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<OrderResultInfo[]> SetDispatch2Async(OrderInfo[] orderInfo, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetOrderPiece", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        OrderResultInfo SetOrderPiece(Piece piece, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetOrderPiece", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<OrderResultInfo> SetOrderPieceAsync(Piece piece, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UpdateInvoiceWaybillNumber", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        OrderResultInfo UpdateInvoiceWaybillNumber(OrderUpdateDto orderUpdateDto);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UpdateInvoiceWaybillNumber", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<OrderResultInfo> UpdateInvoiceWaybillNumberAsync(OrderUpdateDto orderUpdateDto);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UpdateOrderPiecesVolume", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        OrderPiecesResultInfo[] UpdateOrderPiecesVolume(Piece[] pieces, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UpdateOrderPiecesVolume", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<OrderPiecesResultInfo[]> UpdateOrderPiecesVolumeAsync(Piece[] pieces, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetOrder", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        OrderResultInfo[] SetOrder(Order[] orderInfo, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetOrder", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<OrderResultInfo[]> SetOrderAsync(Order[] orderInfo, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetAddress", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        AddressResultDto[] SetAddress(AddressDto[] addressDtoList, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetAddress", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<AddressResultDto[]> SetAddressAsync(AddressDto[] addressDtoList, string userName, string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetOrder", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Order[] GetOrder(string userName, string password, string Date);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetOrder", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<Order[]> GetOrderAsync(string userName, string password, string Date);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetOrderWithIntegrationCode", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        Order[] GetOrderWithIntegrationCode(string userName, string password, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetOrderWithIntegrationCode", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<Order[]> GetOrderWithIntegrationCodeAsync(string userName, string password, string integrationCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCancelNewDoc", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        CancelNewDoc[] GetCancelNewDoc(string userName, string password, string language, string actionType, string recordCount, string[] departureID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCancelNewDoc", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<CancelNewDoc[]> GetCancelNewDocAsync(string userName, string password, string language, string actionType, string recordCount, string[] departureID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDeliveryInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        DeliveryInfo[] GetDeliveryInfo(string userName, string password, string language, string recordCount);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDeliveryInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<DeliveryInfo[]> GetDeliveryInfoAsync(string userName, string password, string language, string recordCount);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetMissingNewDoc", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        CancelNewDoc[] GetMissingNewDoc(string userName, string password, string language, string[] keyValue);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetMissingNewDoc", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<CancelNewDoc[]> GetMissingNewDocAsync(string userName, string password, string language, string[] keyValue);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDeliveryInfodocID", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        DeliveryInfo[] GetDeliveryInfodocID(string userName, string password, string language, string[] docID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetDeliveryInfodocID", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<DeliveryInfo[]> GetDeliveryInfodocIDAsync(string userName, string password, string language, string[] docID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetIncomingCargoInfoBarcode", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        IncomingCargoInfo[] GetIncomingCargoInfoBarcode(string userName, string password, string language, string unitID, string[] docID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetIncomingCargoInfoBarcode", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<IncomingCargoInfo[]> GetIncomingCargoInfoBarcodeAsync(string userName, string password, string language, string unitID, string[] docID);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetCanceledShipment", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        CanceledShipmentInfo[] SetCanceledShipment(string userName, string password, string language, string[] cargoKey, string canceledDescription);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/SetCanceledShipment", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Threading.Tasks.Task<CanceledShipmentInfo[]> SetCanceledShipmentAsync(string userName, string password, string language, string[] cargoKey, string canceledDescription);
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class Order {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string TradingWaybillNumber { get; set; }
        public string InvoiceNumber { get; set; }
        public string IntegrationCode { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverAddress { get; set; }
        public string ReceiverPhone1 { get; set; }
        public string ReceiverCityName { get; set; }
        public string ReceiverTownName { get; set; }
        public string PieceCount { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class OrderResultInfo {
        public string ResultCode { get; set; }
        public string ResultMessage { get; set; }
        public string OrgReceiverCustId { get; set; }
        public string InvoiceKey { get; set; }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class OrderInfo { public Order[] Orders { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class Piece { public string BarcodeNumber { get; set; } public string VolumetricWeight { get; set; } public string Weight { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class OrderPiecesResultInfo { public string ResultCode { get; set; } public string ResultMessage { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class OrderUpdateDto { public string UserName { get; set; } public string Password { get; set; } public string IntegrationCode { get; set; } public string InvoiceNumber { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class DispatchResultInfo { public string ResultCode { get; set; } public string ResultMessage { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class ShippingOrder { public string IntegrationCode { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class CanceledShipmentInfo { public string CargoKey { get; set; } public string ResultMessage { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class BarcodeResult { public string Message { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class BarcodeResponse { public string Message { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class MeasurementDto { public string IntegrationCode { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class CustomerAddress { public string AddressId { get; set; } public string Address { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class Address { public string AddressId { get; set; } public string AddressText { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class ResultMessage { public string Message { get; set; } }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class RecallResult { public string Message { get; set; } }
    
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetAddressById", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class SaveAddressRequest {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public string AddressId;
    }
    
    [System.ServiceModel.MessageContractAttribute(WrapperName="GetAddressByIdResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class SaveAddressResponse {
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        public CustomerAddress GetAddressByIdResult;
    }
    
    // Typed data sets of the service (the tables the service fills; columns come with the data).
    [System.Serializable]
    public partial class IrsaliyeData : System.Data.DataSet {
        [System.Serializable]
        public partial class IrsDataDataTable : System.Data.DataTable { }
    }
    
    [System.Serializable]
    public partial class WebCargoData : System.Data.DataSet {
        [System.Serializable]
        public partial class ShipmentSortInfoDataTable : System.Data.DataTable { }
        [System.Serializable]
        public partial class WEBCARGODATA13DataTable : System.Data.DataTable { }
    }
}
