namespace Opencart_Pazaryeri_Entegrasyonu.ArasKargoServis {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class ServiceSoapClient : System.ServiceModel.ClientBase<ServiceSoap>, ServiceSoap {
        
        public ServiceSoapClient() {
        }
        
        public ServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public BarcodeResult GetBarcode(string Username, string Password, string integrationCode) {
            return base.Channel.GetBarcode(Username, Password, integrationCode);
        }
        
        public System.Threading.Tasks.Task<BarcodeResult> GetBarcodeAsync(string Username, string Password, string integrationCode) {
            return base.Channel.GetBarcodeAsync(Username, Password, integrationCode);
        }
        
        public BarcodeResponse GetArasBarcode(string Username, string Password, string integrationCode) {
            return base.Channel.GetArasBarcode(Username, Password, integrationCode);
        }
        
        public System.Threading.Tasks.Task<BarcodeResponse> GetArasBarcodeAsync(string Username, string Password, string integrationCode) {
            return base.Channel.GetArasBarcodeAsync(Username, Password, integrationCode);
        }
        
        public void SetMeasurementSimulation(string username, string password, MeasurementDto measurementDto) {
            base.Channel.SetMeasurementSimulation(username, password, measurementDto);
        }
        
        public System.Threading.Tasks.Task SetMeasurementSimulationAsync(string username, string password, MeasurementDto measurementDto) {
            return base.Channel.SetMeasurementSimulationAsync(username, password, measurementDto);
        }
        
        public CustomerAddress[] GetAddressList(string userName, string password) {
            return base.Channel.GetAddressList(userName, password);
        }
        
        public System.Threading.Tasks.Task<CustomerAddress[]> GetAddressListAsync(string userName, string password) {
            return base.Channel.GetAddressListAsync(userName, password);
        }
        
        public CustomerAddress GetAddresById(string userName, string password, string AddresId, string AddressIntegrationCode) {
            return base.Channel.GetAddresById(userName, password, AddresId, AddressIntegrationCode);
        }
        
        public System.Threading.Tasks.Task<CustomerAddress> GetAddresByIdAsync(string userName, string password, string AddresId, string AddressIntegrationCode) {
            return base.Channel.GetAddresByIdAsync(userName, password, AddresId, AddressIntegrationCode);
        }
        
        public SaveAddressResponse GetAddressById(SaveAddressRequest request) {
            return base.Channel.GetAddressById(request);
        }
        
        public System.Threading.Tasks.Task<SaveAddressResponse> GetAddressByIdAsync(SaveAddressRequest request) {
            return base.Channel.GetAddressByIdAsync(request);
        }
        
        public ResultMessage SaveAddress(Address address) {
            return base.Channel.SaveAddress(address);
        }
        
        public System.Threading.Tasks.Task<ResultMessage> SaveAddressAsync(Address address) {
            return base.Channel.SaveAddressAsync(address);
        }
        
        public RecallResult[] Recall(string userName, string password, string code) {
            return base.Channel.Recall(userName, password, code);
        }
        
        public System.Threading.Tasks.Task<RecallResult[]> RecallAsync(string userName, string password, string code) {
            return base.Channel.RecallAsync(userName, password, code);
        }
        
        public RecallResult[] CancelRecall(string userName, string password, string code) {
            return base.Channel.CancelRecall(userName, password, code);
        }
        
        public System.Threading.Tasks.Task<RecallResult[]> CancelRecallAsync(string userName, string password, string code) {
            return base.Channel.CancelRecallAsync(userName, password, code);
        }
        
        public string SetCargoLineInfo(string username, string password, int unitcode, string tti_barcode, string barcode, string integration_code, string contents_description, string refcode1, string refcode2) {
            return base.Channel.SetCargoLineInfo(username, password, unitcode, tti_barcode, barcode, integration_code, contents_description, refcode1, refcode2);
        }
        
        public System.Threading.Tasks.Task<string> SetCargoLineInfoAsync(string username, string password, int unitcode, string tti_barcode, string barcode, string integration_code, string contents_description, string refcode1, string refcode2) {
            return base.Channel.SetCargoLineInfoAsync(username, password, unitcode, tti_barcode, barcode, integration_code, contents_description, refcode1, refcode2);
        }
        
        public string CancelCargoLineInfo(string username, string password, string barcode) {
            return base.Channel.CancelCargoLineInfo(username, password, barcode);
        }
        
        public System.Threading.Tasks.Task<string> CancelCargoLineInfoAsync(string username, string password, string barcode) {
            return base.Channel.CancelCargoLineInfoAsync(username, password, barcode);
        }
        
        public System.Data.DataTable GetUndeliveredCargoSearch(string username, string password, string integrationCode) {
            return base.Channel.GetUndeliveredCargoSearch(username, password, integrationCode);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetUndeliveredCargoSearchAsync(string username, string password, string integrationCode) {
            return base.Channel.GetUndeliveredCargoSearchAsync(username, password, integrationCode);
        }
        
        public System.Data.DataTable GetWaitingCargoList(string username, string password, string customerCode) {
            return base.Channel.GetWaitingCargoList(username, password, customerCode);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetWaitingCargoListAsync(string username, string password, string customerCode) {
            return base.Channel.GetWaitingCargoListAsync(username, password, customerCode);
        }
        
        public System.Data.DataTable GetDeliveryList(string username, string password, string customerCode, string tarih) {
            return base.Channel.GetDeliveryList(username, password, customerCode, tarih);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetDeliveryListAsync(string username, string password, string customerCode, string tarih) {
            return base.Channel.GetDeliveryListAsync(username, password, customerCode, tarih);
        }
        
        public System.Data.DataTable GetCargoSendList(string username, string password, string customerCode, string tarih) {
            return base.Channel.GetCargoSendList(username, password, customerCode, tarih);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetCargoSendListAsync(string username, string password, string customerCode, string tarih) {
            return base.Channel.GetCargoSendListAsync(username, password, customerCode, tarih);
        }
        
        public System.Data.DataTable GetParentUnitAddress(string username, string password) {
            return base.Channel.GetParentUnitAddress(username, password);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetParentUnitAddressAsync(string username, string password) {
            return base.Channel.GetParentUnitAddressAsync(username, password);
        }
        
        public System.Data.DataTable GetUnitAddress(string username, string password, string sube, string il, string ilce) {
            return base.Channel.GetUnitAddress(username, password, sube, il, ilce);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetUnitAddressAsync(string username, string password, string sube, string il, string ilce) {
            return base.Channel.GetUnitAddressAsync(username, password, sube, il, ilce);
        }
        
        public System.Data.DataTable GetUnitCard(string username, string password) {
            return base.Channel.GetUnitCard(username, password);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetUnitCardAsync(string username, string password) {
            return base.Channel.GetUnitCardAsync(username, password);
        }
        
        public System.Data.DataTable GetDuration(string username, string password, string gonderici_ilkodu, string alici_ilkodu) {
            return base.Channel.GetDuration(username, password, gonderici_ilkodu, alici_ilkodu);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetDurationAsync(string username, string password, string gonderici_ilkodu, string alici_ilkodu) {
            return base.Channel.GetDurationAsync(username, password, gonderici_ilkodu, alici_ilkodu);
        }
        
        public System.Data.DataTable GetDeliveryList2(string username, string password, string customerCode, string testarih) {
            return base.Channel.GetDeliveryList2(username, password, customerCode, testarih);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetDeliveryList2Async(string username, string password, string customerCode, string testarih) {
            return base.Channel.GetDeliveryList2Async(username, password, customerCode, testarih);
        }
        
        public System.Data.DataTable GetCargoPieceList(string username, string password, string customerCode, string tarih) {
            return base.Channel.GetCargoPieceList(username, password, customerCode, tarih);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetCargoPieceListAsync(string username, string password, string customerCode, string tarih) {
            return base.Channel.GetCargoPieceListAsync(username, password, customerCode, tarih);
        }
        
        public System.Data.DataTable GetPriceCalculation(string username, string password, decimal desi, string gonderici_ilkodu, string alici_ilkodu, string serviceid, string ekserviceid, string ek1serviceid, string ek2serviceid, string ek3serviceid, string ek4serviceid, string ek5serviceid, string ek6serviceid, string ek7serviceid) {
            return base.Channel.GetPriceCalculation(username, password, desi, gonderici_ilkodu, alici_ilkodu, serviceid, ekserviceid, ek1serviceid, ek2serviceid, ek3serviceid, ek4serviceid, ek5serviceid, ek6serviceid, ek7serviceid);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetPriceCalculationAsync(string username, string password, decimal desi, string gonderici_ilkodu, string alici_ilkodu, string serviceid, string ekserviceid, string ek1serviceid, string ek2serviceid, string ek3serviceid, string ek4serviceid, string ek5serviceid, string ek6serviceid, string ek7serviceid) {
            return base.Channel.GetPriceCalculationAsync(username, password, desi, gonderici_ilkodu, alici_ilkodu, serviceid, ekserviceid, ek1serviceid, ek2serviceid, ek3serviceid, ek4serviceid, ek5serviceid, ek6serviceid, ek7serviceid);
        }
        
        public System.Data.DataTable GetServiceList(string username, string password) {
            return base.Channel.GetServiceList(username, password);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetServiceListAsync(string username, string password) {
            return base.Channel.GetServiceListAsync(username, password);
        }
        
        public System.Data.DataTable GetServiceType(string username, string password, decimal service) {
            return base.Channel.GetServiceType(username, password, service);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetServiceTypeAsync(string username, string password, decimal service) {
            return base.Channel.GetServiceTypeAsync(username, password, service);
        }
        
        public System.Data.DataTable GetRedirectionList(string username, string password, string customerCode, string tarih) {
            return base.Channel.GetRedirectionList(username, password, customerCode, tarih);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetRedirectionListAsync(string username, string password, string customerCode, string tarih) {
            return base.Channel.GetRedirectionListAsync(username, password, customerCode, tarih);
        }
        
        public System.Data.DataTable GetBackList(string username, string password, string customerCode, string tarih) {
            return base.Channel.GetBackList(username, password, customerCode, tarih);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetBackListAsync(string username, string password, string customerCode, string tarih) {
            return base.Channel.GetBackListAsync(username, password, customerCode, tarih);
        }
        
        public IrsaliyeData.IrsDataDataTable GetCargoReturn(string username, string password, string customerCode, int ukod, string integrationCode) {
            return base.Channel.GetCargoReturn(username, password, customerCode, ukod, integrationCode);
        }
        
        public System.Threading.Tasks.Task<IrsaliyeData.IrsDataDataTable> GetCargoReturnAsync(string username, string password, string customerCode, int ukod, string integrationCode) {
            return base.Channel.GetCargoReturnAsync(username, password, customerCode, ukod, integrationCode);
        }
        
        public IrsaliyeData.IrsDataDataTable GetCargoInfo(string username, string password, string customerCode, string integrationCode) {
            return base.Channel.GetCargoInfo(username, password, customerCode, integrationCode);
        }
        
        public System.Threading.Tasks.Task<IrsaliyeData.IrsDataDataTable> GetCargoInfoAsync(string username, string password, string customerCode, string integrationCode) {
            return base.Channel.GetCargoInfoAsync(username, password, customerCode, integrationCode);
        }
        
        public System.Data.DataTable GetCityList(string username, string password) {
            return base.Channel.GetCityList(username, password);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetCityListAsync(string username, string password) {
            return base.Channel.GetCityListAsync(username, password);
        }
        
        public System.Data.DataTable GetTown(string username, string password, string il) {
            return base.Channel.GetTown(username, password, il);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetTownAsync(string username, string password, string il) {
            return base.Channel.GetTownAsync(username, password, il);
        }
        
        public System.Data.DataTable GetUnit(string username, string password) {
            return base.Channel.GetUnit(username, password);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetUnitAsync(string username, string password) {
            return base.Channel.GetUnitAsync(username, password);
        }
        
        public System.Data.DataTable GetUnitBranch(string username, string password) {
            return base.Channel.GetUnitBranch(username, password);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetUnitBranchAsync(string username, string password) {
            return base.Channel.GetUnitBranchAsync(username, password);
        }
        
        public System.Data.DataTable GetRegions(string username, string password) {
            return base.Channel.GetRegions(username, password);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetRegionsAsync(string username, string password) {
            return base.Channel.GetRegionsAsync(username, password);
        }
        
        public System.Data.DataTable GetCargoSearch(string username, string password, string seri, string document_no, string ref_code) {
            return base.Channel.GetCargoSearch(username, password, seri, document_no, ref_code);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetCargoSearchAsync(string username, string password, string seri, string document_no, string ref_code) {
            return base.Channel.GetCargoSearchAsync(username, password, seri, document_no, ref_code);
        }
        
        public System.Data.DataTable GetCargoSearchByCode(string username, string password, string code) {
            return base.Channel.GetCargoSearchByCode(username, password, code);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetCargoSearchByCodeAsync(string username, string password, string code) {
            return base.Channel.GetCargoSearchByCodeAsync(username, password, code);
        }
        
        public WebCargoData.ShipmentSortInfoDataTable GetSortedCargoInfo(string username, string password, string barcode) {
            return base.Channel.GetSortedCargoInfo(username, password, barcode);
        }
        
        public System.Threading.Tasks.Task<WebCargoData.ShipmentSortInfoDataTable> GetSortedCargoInfoAsync(string username, string password, string barcode) {
            return base.Channel.GetSortedCargoInfoAsync(username, password, barcode);
        }
        
        public string SetSortedBag(string username, string password, int TargetUnitID, string BagBarcode, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string Barcodes) {
            return base.Channel.SetSortedBag(username, password, TargetUnitID, BagBarcode, pDateTime, ProcessType, operatorID, ReadPieceCount, Barcodes);
        }
        
        public System.Threading.Tasks.Task<string> SetSortedBagAsync(string username, string password, int TargetUnitID, string BagBarcode, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string Barcodes) {
            return base.Channel.SetSortedBagAsync(username, password, TargetUnitID, BagBarcode, pDateTime, ProcessType, operatorID, ReadPieceCount, Barcodes);
        }
        
        public string SetSortedBag2(string username, string password, int TargetUnitID, int ShutID, string ShutName, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string BagBarcode, string Barcodes) {
            return base.Channel.SetSortedBag2(username, password, TargetUnitID, ShutID, ShutName, pDateTime, ProcessType, operatorID, ReadPieceCount, BagBarcode, Barcodes);
        }
        
        public System.Threading.Tasks.Task<string> SetSortedBag2Async(string username, string password, int TargetUnitID, int ShutID, string ShutName, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string BagBarcode, string Barcodes) {
            return base.Channel.SetSortedBag2Async(username, password, TargetUnitID, ShutID, ShutName, pDateTime, ProcessType, operatorID, ReadPieceCount, BagBarcode, Barcodes);
        }
        
        public string SetSortedBag3(string username, string password, int TargetUnitID, int ShutID, string ShutName, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string BagBarcode, System.Data.DataSet Barcodes) {
            return base.Channel.SetSortedBag3(username, password, TargetUnitID, ShutID, ShutName, pDateTime, ProcessType, operatorID, ReadPieceCount, BagBarcode, Barcodes);
        }
        
        public System.Threading.Tasks.Task<string> SetSortedBag3Async(string username, string password, int TargetUnitID, int ShutID, string ShutName, string pDateTime, string ProcessType, int operatorID, int ReadPieceCount, string BagBarcode, System.Data.DataSet Barcodes) {
            return base.Channel.SetSortedBag3Async(username, password, TargetUnitID, ShutID, ShutName, pDateTime, ProcessType, operatorID, ReadPieceCount, BagBarcode, Barcodes);
        }
        
        public WebCargoData.WEBCARGODATA13DataTable GetCargoTransaction(string username, string password, string code, string integrationCode) {
            return base.Channel.GetCargoTransaction(username, password, code, integrationCode);
        }
        
        public System.Threading.Tasks.Task<WebCargoData.WEBCARGODATA13DataTable> GetCargoTransactionAsync(string username, string password, string code, string integrationCode) {
            return base.Channel.GetCargoTransactionAsync(username, password, code, integrationCode);
        }
        
        public System.Data.DataTable GetCargoTransactionByWaybillId(string username, string password, string waybillId) {
            return base.Channel.GetCargoTransactionByWaybillId(username, password, waybillId);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetCargoTransactionByWaybillIdAsync(string username, string password, string waybillId) {
            return base.Channel.GetCargoTransactionByWaybillIdAsync(username, password, waybillId);
        }
        
        public string SetDispatchXML(ShippingOrder[] shippingOrders, string userName, string password) {
            return base.Channel.SetDispatchXML(shippingOrders, userName, password);
        }
        
        public System.Threading.Tasks.Task<string> SetDispatchXMLAsync(ShippingOrder[] shippingOrders, string userName, string password) {
            return base.Channel.SetDispatchXMLAsync(shippingOrders, userName, password);
        }
        
        public DispatchResultInfo CancelDispatch(string userName, string password, string integrationCode) {
            return base.Channel.CancelDispatch(userName, password, integrationCode);
        }
        
        public System.Threading.Tasks.Task<DispatchResultInfo> CancelDispatchAsync(string userName, string password, string integrationCode) {
            return base.Channel.CancelDispatchAsync(userName, password, integrationCode);
        }
        
        public OrderResultInfo[] SetDispatch2(OrderInfo[] orderInfo, string userName, string password) {
            return base.Channel.SetDispatch2(orderInfo, userName, password);
        }
        
        public System.Threading.Tasks.Task<OrderResultInfo[]> SetDispatch2Async(OrderInfo[] orderInfo, string userName, string password) {
            return base.Channel.SetDispatch2Async(orderInfo, userName, password);
        }
        
        public OrderResultInfo SetOrderPiece(Piece piece, string userName, string password) {
            return base.Channel.SetOrderPiece(piece, userName, password);
        }
        
        public System.Threading.Tasks.Task<OrderResultInfo> SetOrderPieceAsync(Piece piece, string userName, string password) {
            return base.Channel.SetOrderPieceAsync(piece, userName, password);
        }
        
        public OrderResultInfo UpdateInvoiceWaybillNumber(OrderUpdateDto orderUpdateDto) {
            return base.Channel.UpdateInvoiceWaybillNumber(orderUpdateDto);
        }
        
        public System.Threading.Tasks.Task<OrderResultInfo> UpdateInvoiceWaybillNumberAsync(OrderUpdateDto orderUpdateDto) {
            return base.Channel.UpdateInvoiceWaybillNumberAsync(orderUpdateDto);
        }
        
        public OrderPiecesResultInfo[] UpdateOrderPiecesVolume(Piece[] pieces, string userName, string password) {
            return base.Channel.UpdateOrderPiecesVolume(pieces, userName, password);
        }
        
        public System.Threading.Tasks.Task<OrderPiecesResultInfo[]> UpdateOrderPiecesVolumeAsync(Piece[] pieces, string userName, string password) {
            return base.Channel.UpdateOrderPiecesVolumeAsync(pieces, userName, password);
        }
        
        public OrderResultInfo[] SetOrder(Order[] orderInfo, string userName, string password) {
            return base.Channel.SetOrder(orderInfo, userName, password);
        }
        
        public System.Threading.Tasks.Task<OrderResultInfo[]> SetOrderAsync(Order[] orderInfo, string userName, string password) {
            return base.Channel.SetOrderAsync(orderInfo, userName, password);
        }
        
        public AddressResultDto[] SetAddress(AddressDto[] addressDtoList, string userName, string password) {
            return base.Channel.SetAddress(addressDtoList, userName, password);
        }
        
        public System.Threading.Tasks.Task<AddressResultDto[]> SetAddressAsync(AddressDto[] addressDtoList, string userName, string password) {
            return base.Channel.SetAddressAsync(addressDtoList, userName, password);
        }
        
        public Order[] GetOrder(string userName, string password, string Date) {
            return base.Channel.GetOrder(userName, password, Date);
        }
        
        public System.Threading.Tasks.Task<Order[]> GetOrderAsync(string userName, string password, string Date) {
            return base.Channel.GetOrderAsync(userName, password, Date);
        }
        
        public Order[] GetOrderWithIntegrationCode(string userName, string password, string integrationCode) {
            return base.Channel.GetOrderWithIntegrationCode(userName, password, integrationCode);
        }
        
        public System.Threading.Tasks.Task<Order[]> GetOrderWithIntegrationCodeAsync(string userName, string password, string integrationCode) {
            return base.Channel.GetOrderWithIntegrationCodeAsync(userName, password, integrationCode);
        }
        
        public CancelNewDoc[] GetCancelNewDoc(string userName, string password, string language, string actionType, string recordCount, string[] departureID) {
            return base.Channel.GetCancelNewDoc(userName, password, language, actionType, recordCount, departureID);
        }
        
        public System.Threading.Tasks.Task<CancelNewDoc[]> GetCancelNewDocAsync(string userName, string password, string language, string actionType, string recordCount, string[] departureID) {
            return base.Channel.GetCancelNewDocAsync(userName, password, language, actionType, recordCount, departureID);
        }
        
        public DeliveryInfo[] GetDeliveryInfo(string userName, string password, string language, string recordCount) {
            return base.Channel.GetDeliveryInfo(userName, password, language, recordCount);
        }
        
        public System.Threading.Tasks.Task<DeliveryInfo[]> GetDeliveryInfoAsync(string userName, string password, string language, string recordCount) {
            return base.Channel.GetDeliveryInfoAsync(userName, password, language, recordCount);
        }
        
        public CancelNewDoc[] GetMissingNewDoc(string userName, string password, string language, string[] keyValue) {
            return base.Channel.GetMissingNewDoc(userName, password, language, keyValue);
        }
        
        public System.Threading.Tasks.Task<CancelNewDoc[]> GetMissingNewDocAsync(string userName, string password, string language, string[] keyValue) {
            return base.Channel.GetMissingNewDocAsync(userName, password, language, keyValue);
        }
        
        public DeliveryInfo[] GetDeliveryInfodocID(string userName, string password, string language, string[] docID) {
            return base.Channel.GetDeliveryInfodocID(userName, password, language, docID);
        }
        
        public System.Threading.Tasks.Task<DeliveryInfo[]> GetDeliveryInfodocIDAsync(string userName, string password, string language, string[] docID) {
            return base.Channel.GetDeliveryInfodocIDAsync(userName, password, language, docID);
        }
        
        public IncomingCargoInfo[] GetIncomingCargoInfoBarcode(string userName, string password, string language, string unitID, string[] docID) {
            return base.Channel.GetIncomingCargoInfoBarcode(userName, password, language, unitID, docID);
        }
        
        public System.Threading.Tasks.Task<IncomingCargoInfo[]> GetIncomingCargoInfoBarcodeAsync(string userName, string password, string language, string unitID, string[] docID) {
            return base.Channel.GetIncomingCargoInfoBarcodeAsync(userName, password, language, unitID, docID);
        }
        
        public CanceledShipmentInfo[] SetCanceledShipment(string userName, string password, string language, string[] cargoKey, string canceledDescription) {
            return base.Channel.SetCanceledShipment(userName, password, language, cargoKey, canceledDescription);
        }
        
        public System.Threading.Tasks.Task<CanceledShipmentInfo[]> SetCanceledShipmentAsync(string userName, string password, string language, string[] cargoKey, string canceledDescription) {
            return base.Channel.SetCanceledShipmentAsync(userName, password, language, cargoKey, canceledDescription);
        }
    }
}
