using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO.Ports;
using System.Net.Http;
using System.ServiceModel;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Opencart_Pazaryeri_Entegrasyonu.ArasKargoServis
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9037.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://tempuri.org/")]
    public class IncomingCargoInfo : object, System.ComponentModel.INotifyPropertyChanged
    {

        private string docCargoIDField;

        private string docIDField;

        private string docNumberField;

        private string cargoTypeField;

        private int departureUnitIDField;

        private string departureUnitNameField;

        private string documentDateField;

        private string documentTimeField;

        private int deliveryUnitIDField;

        private string deliveryUnitNameField;

        private string deliveryDateField;

        private string deliveryTimeField;

        private string deliveryPersonField;

        private double totalDesiKgField;

        private int totalCargoField;

        private double totalPriceField;

        private double totalVatField;

        private double totalPriceVatField;

        private string orgReceiverCustIDField;

        private string senderCustIDField;

        private string senderCustNameField;

        private string senderCustAddressField;

        private string paymentTypeField;

        private string custNameField;

        [System.Xml.Serialization.XmlElementAttribute(Order = 0)]
        public string DocCargoID
        {
            get
            {
                return this.docCargoIDField;
            }
            set
            {
                this.docCargoIDField = value;
                this.RaisePropertyChanged("DocCargoID");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 1)]
        public string DocID
        {
            get
            {
                return this.docIDField;
            }
            set
            {
                this.docIDField = value;
                this.RaisePropertyChanged("DocID");
            }
        }
        [System.Xml.Serialization.XmlElementAttribute(Order = 2)]
        public string DocNumber
        {
            get
            {
                return this.docNumberField;
            }
            set
            {
                this.docNumberField = value;
                this.RaisePropertyChanged("DocNumber");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 3)]
        public string CargoType
        {
            get
            {
                return this.cargoTypeField;
            }
            set
            {
                this.cargoTypeField = value;
                this.RaisePropertyChanged("CargoType");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 4)]
        public int DepartureUnitID
        {
            get
            {
                return this.departureUnitIDField;
            }
            set
            {
                this.departureUnitIDField = value;
                this.RaisePropertyChanged("DepartureUnitID");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 5)]
        public string DepartureUnitName
        {
            get
            {
                return this.departureUnitNameField;
            }
            set
            {
                this.departureUnitNameField = value;
                this.RaisePropertyChanged("DepartureUnitName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 6)]
        public string DocumentDate
        {
            get
            {
                return this.documentDateField;
            }
            set
            {
                this.documentDateField = value;
                this.RaisePropertyChanged("DocumentDate");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 7)]
        public string DocumentTime
        {
            get
            {
                return this.documentTimeField;
            }
            set
            {
                this.documentTimeField = value;
                this.RaisePropertyChanged("DocumentTime");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 8)]
        public int DeliveryUnitID
        {
            get
            {
                return this.deliveryUnitIDField;
            }
            set
            {
                this.deliveryUnitIDField = value;
                this.RaisePropertyChanged("DeliveryUnitID");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 9)]
        public string DeliveryUnitName
        {
            get
            {
                return this.deliveryUnitNameField;
            }
            set
            {
                this.deliveryUnitNameField = value;
                this.RaisePropertyChanged("DeliveryUnitName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 10)]
        public string DeliveryDate
        {
            get
            {
                return this.deliveryDateField;
            }
            set
            {
                this.deliveryDateField = value;
                this.RaisePropertyChanged("DeliveryDate");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 11)]
        public string DeliveryTime
        {
            get
            {
                return this.deliveryTimeField;
            }
            set
            {
                this.deliveryTimeField = value;
                this.RaisePropertyChanged("DeliveryTime");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 12)]
        public string DeliveryPerson
        {
            get
            {
                return this.deliveryPersonField;
            }
            set
            {
                this.deliveryPersonField = value;
                this.RaisePropertyChanged("DeliveryPerson");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 13)]
        public double TotalDesiKg
        {
            get
            {
                return this.totalDesiKgField;
            }
            set
            {
                this.totalDesiKgField = value;
                this.RaisePropertyChanged("TotalDesiKg");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 14)]
        public int TotalCargo
        {
            get
            {
                return this.totalCargoField;
            }
            set
            {
                this.totalCargoField = value;
                this.RaisePropertyChanged("TotalCargo");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 15)]
        public double TotalPrice
        {
            get
            {
                return this.totalPriceField;
            }
            set
            {
                this.totalPriceField = value;
                this.RaisePropertyChanged("TotalPrice");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 16)]
        public double TotalVat
        {
            get
            {
                return this.totalVatField;
            }
            set
            {
                this.totalVatField = value;
                this.RaisePropertyChanged("TotalVat");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 17)]
        public double TotalPriceVat
        {
            get
            {
                return this.totalPriceVatField;
            }
            set
            {
                this.totalPriceVatField = value;
                this.RaisePropertyChanged("TotalPriceVat");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 18)]
        public string OrgReceiverCustID
        {
            get
            {
                return this.orgReceiverCustIDField;
            }
            set
            {
                this.orgReceiverCustIDField = value;
                this.RaisePropertyChanged("OrgReceiverCustID");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 19)]
        public string SenderCustID
        {
            get
            {
                return this.senderCustIDField;
            }
            set
            {
                this.senderCustIDField = value;
                this.RaisePropertyChanged("SenderCustID");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 20)]
        public string SenderCustName
        {
            get
            {
                return this.senderCustNameField;
            }
            set
            {
                this.senderCustNameField = value;
                this.RaisePropertyChanged("SenderCustName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 21)]
        public string SenderCustAddress
        {
            get
            {
                return this.senderCustAddressField;
            }
            set
            {
                this.senderCustAddressField = value;
                this.RaisePropertyChanged("SenderCustAddress");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 22)]
        public string PaymentType
        {
            get
            {
                return this.paymentTypeField;
            }
            set
            {
                this.paymentTypeField = value;
                this.RaisePropertyChanged("PaymentType");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 23)]
        public string CustName
        {
            get
            {
                return this.custNameField;
            }
            set
            {
                this.custNameField = value;
                this.RaisePropertyChanged("CustName");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9037.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://tempuri.org/")]
    public class DeliveryInfo : object, System.ComponentModel.INotifyPropertyChanged
    {

        private string orgDocNumberField;

        private string docIDField;

        private string deliveryUnitNameField;

        private string arrivalDateField;

        private string deliveryDateField;

        private string deliveryTimeField;

        private string deliveryAddressField;

        private string deliveryPersonField;

        private string deliveryAddressStatusField;

        private string deliveryStatusField;

        private string statusFlagField;

        private string lastWarehouseDateField;

        private string warehouseDescriptionField;

        private string warehouseReasonField;

        private string atzDateTimeField;

        private string deliverySmsCreateField;

        private string deliverySmsSendField;

        private string notDeliveredSmsCreateField;

        private string notDeliveredSmsSendField;

        private string notDeliveredReasonField;

        private string callDateField;

        private string callDescField;

        private string callResultField;

        [System.Xml.Serialization.XmlElementAttribute(Order = 0)]
        public string OrgDocNumber
        {
            get
            {
                return this.orgDocNumberField;
            }
            set
            {
                this.orgDocNumberField = value;
                this.RaisePropertyChanged("OrgDocNumber");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 1)]
        public string DocID
        {
            get
            {
                return this.docIDField;
            }
            set
            {
                this.docIDField = value;
                this.RaisePropertyChanged("DocID");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 2)]
        public string DeliveryUnitName
        {
            get
            {
                return this.deliveryUnitNameField;
            }
            set
            {
                this.deliveryUnitNameField = value;
                this.RaisePropertyChanged("DeliveryUnitName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 3)]
        public string ArrivalDate
        {
            get
            {
                return this.arrivalDateField;
            }
            set
            {
                this.arrivalDateField = value;
                this.RaisePropertyChanged("ArrivalDate");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 4)]
        public string DeliveryDate
        {
            get
            {
                return this.deliveryDateField;
            }
            set
            {
                this.deliveryDateField = value;
                this.RaisePropertyChanged("DeliveryDate");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 5)]
        public string DeliveryTime
        {
            get
            {
                return this.deliveryTimeField;
            }
            set
            {
                this.deliveryTimeField = value;
                this.RaisePropertyChanged("DeliveryTime");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 6)]
        public string DeliveryAddress
        {
            get
            {
                return this.deliveryAddressField;
            }
            set
            {
                this.deliveryAddressField = value;
                this.RaisePropertyChanged("DeliveryAddress");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 7)]
        public string DeliveryPerson
        {
            get
            {
                return this.deliveryPersonField;
            }
            set
            {
                this.deliveryPersonField = value;
                this.RaisePropertyChanged("DeliveryPerson");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 8)]
        public string DeliveryAddressStatus
        {
            get
            {
                return this.deliveryAddressStatusField;
            }
            set
            {
                this.deliveryAddressStatusField = value;
                this.RaisePropertyChanged("DeliveryAddressStatus");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 9)]
        public string DeliveryStatus
        {
            get
            {
                return this.deliveryStatusField;
            }
            set
            {
                this.deliveryStatusField = value;
                this.RaisePropertyChanged("DeliveryStatus");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 10)]
        public string StatusFlag
        {
            get
            {
                return this.statusFlagField;
            }
            set
            {
                this.statusFlagField = value;
                this.RaisePropertyChanged("StatusFlag");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 11)]
        public string LastWarehouseDate
        {
            get
            {
                return this.lastWarehouseDateField;
            }
            set
            {
                this.lastWarehouseDateField = value;
                this.RaisePropertyChanged("LastWarehouseDate");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 12)]
        public string WarehouseDescription
        {
            get
            {
                return this.warehouseDescriptionField;
            }
            set
            {
                this.warehouseDescriptionField = value;
                this.RaisePropertyChanged("WarehouseDescription");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 13)]
        public string WarehouseReason
        {
            get
            {
                return this.warehouseReasonField;
            }
            set
            {
                this.warehouseReasonField = value;
                this.RaisePropertyChanged("WarehouseReason");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 14)]
        public string AtzDateTime
        {
            get
            {
                return this.atzDateTimeField;
            }
            set
            {
                this.atzDateTimeField = value;
                this.RaisePropertyChanged("AtzDateTime");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 15)]
        public string DeliverySmsCreate
        {
            get
            {
                return this.deliverySmsCreateField;
            }
            set
            {
                this.deliverySmsCreateField = value;
                this.RaisePropertyChanged("DeliverySmsCreate");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 16)]
        public string DeliverySmsSend
        {
            get
            {
                return this.deliverySmsSendField;
            }
            set
            {
                this.deliverySmsSendField = value;
                this.RaisePropertyChanged("DeliverySmsSend");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 17)]
        public string NotDeliveredSmsCreate
        {
            get
            {
                return this.notDeliveredSmsCreateField;
            }
            set
            {
                this.notDeliveredSmsCreateField = value;
                this.RaisePropertyChanged("NotDeliveredSmsCreate");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 18)]
        public string NotDeliveredSmsSend
        {
            get
            {
                return this.notDeliveredSmsSendField;
            }
            set
            {
                this.notDeliveredSmsSendField = value;
                this.RaisePropertyChanged("NotDeliveredSmsSend");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 19)]
        public string NotDeliveredReason
        {
            get
            {
                return this.notDeliveredReasonField;
            }
            set
            {
                this.notDeliveredReasonField = value;
                this.RaisePropertyChanged("NotDeliveredReason");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 20)]
        public string CallDate
        {
            get
            {
                return this.callDateField;
            }
            set
            {
                this.callDateField = value;
                this.RaisePropertyChanged("CallDate");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 21)]
        public string CallDesc
        {
            get
            {
                return this.callDescField;
            }
            set
            {
                this.callDescField = value;
                this.RaisePropertyChanged("CallDesc");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 22)]
        public string CallResult
        {
            get
            {
                return this.callResultField;
            }
            set
            {
                this.callResultField = value;
                this.RaisePropertyChanged("CallResult");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9037.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://tempuri.org/")]
    public class CancelNewDoc : object, System.ComponentModel.INotifyPropertyChanged
    {

        private string orgCustIDField;

        private string orgDocNumberField;

        private string orgInvNumberField;

        private string docIDField;

        private string docNumberField;

        private string departureUnitIDField;

        private string departureUnitNameField;

        private string documentDateField;

        private string documentTimeField;

        private string invCustIDField;

        private string aRASScannerNoField;

        private double totalPriceVatField;

        private double totalPriceField;

        private int totalCargoField;

        private double totalDesiKgField;

        private string arrivalUnitNameField;

        private string estimatedDeliveryTimeField;

        private string deliveryAddressStatusField;

        [System.Xml.Serialization.XmlElementAttribute(Order = 0)]
        public string OrgCustID
        {
            get
            {
                return this.orgCustIDField;
            }
            set
            {
                this.orgCustIDField = value;
                this.RaisePropertyChanged("OrgCustID");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 1)]
        public string OrgDocNumber
        {
            get
            {
                return this.orgDocNumberField;
            }
            set
            {
                this.orgDocNumberField = value;
                this.RaisePropertyChanged("OrgDocNumber");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 2)]
        public string OrgInvNumber
        {
            get
            {
                return this.orgInvNumberField;
            }
            set
            {
                this.orgInvNumberField = value;
                this.RaisePropertyChanged("OrgInvNumber");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 3)]
        public string DocID
        {
            get
            {
                return this.docIDField;
            }
            set
            {
                this.docIDField = value;
                this.RaisePropertyChanged("DocID");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 4)]
        public string DocNumber
        {
            get
            {
                return this.docNumberField;
            }
            set
            {
                this.docNumberField = value;
                this.RaisePropertyChanged("DocNumber");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 5)]
        public string DepartureUnitID
        {
            get
            {
                return this.departureUnitIDField;
            }
            set
            {
                this.departureUnitIDField = value;
                this.RaisePropertyChanged("DepartureUnitID");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 6)]
        public string DepartureUnitName
        {
            get
            {
                return this.departureUnitNameField;
            }
            set
            {
                this.departureUnitNameField = value;
                this.RaisePropertyChanged("DepartureUnitName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 7)]
        public string DocumentDate
        {
            get
            {
                return this.documentDateField;
            }
            set
            {
                this.documentDateField = value;
                this.RaisePropertyChanged("DocumentDate");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 8)]
        public string DocumentTime
        {
            get
            {
                return this.documentTimeField;
            }
            set
            {
                this.documentTimeField = value;
                this.RaisePropertyChanged("DocumentTime");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 9)]
        public string InvCustID
        {
            get
            {
                return this.invCustIDField;
            }
            set
            {
                this.invCustIDField = value;
                this.RaisePropertyChanged("InvCustID");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 10)]
        public string ARASScannerNo
        {
            get
            {
                return this.aRASScannerNoField;
            }
            set
            {
                this.aRASScannerNoField = value;
                this.RaisePropertyChanged("ARASScannerNo");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 11)]
        public double TotalPriceVat
        {
            get
            {
                return this.totalPriceVatField;
            }
            set
            {
                this.totalPriceVatField = value;
                this.RaisePropertyChanged("TotalPriceVat");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 12)]
        public double TotalPrice
        {
            get
            {
                return this.totalPriceField;
            }
            set
            {
                this.totalPriceField = value;
                this.RaisePropertyChanged("TotalPrice");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 13)]
        public int TotalCargo
        {
            get
            {
                return this.totalCargoField;
            }
            set
            {
                this.totalCargoField = value;
                this.RaisePropertyChanged("TotalCargo");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 14)]
        public double TotalDesiKg
        {
            get
            {
                return this.totalDesiKgField;
            }
            set
            {
                this.totalDesiKgField = value;
                this.RaisePropertyChanged("TotalDesiKg");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 15)]
        public string ArrivalUnitName
        {
            get
            {
                return this.arrivalUnitNameField;
            }
            set
            {
                this.arrivalUnitNameField = value;
                this.RaisePropertyChanged("ArrivalUnitName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 16)]
        public string EstimatedDeliveryTime
        {
            get
            {
                return this.estimatedDeliveryTimeField;
            }
            set
            {
                this.estimatedDeliveryTimeField = value;
                this.RaisePropertyChanged("EstimatedDeliveryTime");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 17)]
        public string DeliveryAddressStatus
        {
            get
            {
                return this.deliveryAddressStatusField;
            }
            set
            {
                this.deliveryAddressStatusField = value;
                this.RaisePropertyChanged("DeliveryAddressStatus");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9037.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://tempuri.org/")]
    public class AddressResultDto : object, System.ComponentModel.INotifyPropertyChanged
    {

        private string resultCodeField;

        private string resultMessageField;

        private string addressIdField;

        [System.Xml.Serialization.XmlElementAttribute(Order = 0)]
        public string ResultCode
        {
            get
            {
                return this.resultCodeField;
            }
            set
            {
                this.resultCodeField = value;
                this.RaisePropertyChanged("ResultCode");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 1)]
        public string ResultMessage
        {
            get
            {
                return this.resultMessageField;
            }
            set
            {
                this.resultMessageField = value;
                this.RaisePropertyChanged("ResultMessage");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 2)]
        public string AddressId
        {
            get
            {
                return this.addressIdField;
            }
            set
            {
                this.addressIdField = value;
                this.RaisePropertyChanged("AddressId");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.8.9037.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://tempuri.org/")]
    public class AddressDto : object, System.ComponentModel.INotifyPropertyChanged
    {

        private string receiverNameField;

        private string receiverAddressField;

        private string receiverPhone1Field;

        private string receiverPhone2Field;

        private string receiverPhone3Field;

        private string receiverCityNameField;

        private string receiverTownNameField;

        private string addressIdField;

        private string countryField;

        private string countryCodeField;

        private string cityCodeField;

        private string townCodeField;

        private string receiverDistrictNameField;

        private string receiverQuarterNameField;

        private string receiverAvenueNameField;

        private string receiverStreetNameField;

        private System.Guid importCargoInfoIdField;

        private string accountIdField;

        private string specialField2Field;

        private string integrationCodeField;

        [System.Xml.Serialization.XmlElementAttribute(Order = 0)]
        public string ReceiverName
        {
            get
            {
                return this.receiverNameField;
            }
            set
            {
                this.receiverNameField = value;
                this.RaisePropertyChanged("ReceiverName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 1)]
        public string ReceiverAddress
        {
            get
            {
                return this.receiverAddressField;
            }
            set
            {
                this.receiverAddressField = value;
                this.RaisePropertyChanged("ReceiverAddress");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 2)]
        public string ReceiverPhone1
        {
            get
            {
                return this.receiverPhone1Field;
            }
            set
            {
                this.receiverPhone1Field = value;
                this.RaisePropertyChanged("ReceiverPhone1");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 3)]
        public string ReceiverPhone2
        {
            get
            {
                return this.receiverPhone2Field;
            }
            set
            {
                this.receiverPhone2Field = value;
                this.RaisePropertyChanged("ReceiverPhone2");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 4)]
        public string ReceiverPhone3
        {
            get
            {
                return this.receiverPhone3Field;
            }
            set
            {
                this.receiverPhone3Field = value;
                this.RaisePropertyChanged("ReceiverPhone3");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 5)]
        public string ReceiverCityName
        {
            get
            {
                return this.receiverCityNameField;
            }
            set
            {
                this.receiverCityNameField = value;
                this.RaisePropertyChanged("ReceiverCityName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 6)]
        public string ReceiverTownName
        {
            get
            {
                return this.receiverTownNameField;
            }
            set
            {
                this.receiverTownNameField = value;
                this.RaisePropertyChanged("ReceiverTownName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 7)]
        public string AddressId
        {
            get
            {
                return this.addressIdField;
            }
            set
            {
                this.addressIdField = value;
                this.RaisePropertyChanged("AddressId");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 8)]
        public string Country
        {
            get
            {
                return this.countryField;
            }
            set
            {
                this.countryField = value;
                this.RaisePropertyChanged("Country");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 9)]
        public string CountryCode
        {
            get
            {
                return this.countryCodeField;
            }
            set
            {
                this.countryCodeField = value;
                this.RaisePropertyChanged("CountryCode");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 10)]
        public string CityCode
        {
            get
            {
                return this.cityCodeField;
            }
            set
            {
                this.cityCodeField = value;
                this.RaisePropertyChanged("CityCode");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 11)]
        public string TownCode
        {
            get
            {
                return this.townCodeField;
            }
            set
            {
                this.townCodeField = value;
                this.RaisePropertyChanged("TownCode");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 12)]
        public string ReceiverDistrictName
        {
            get
            {
                return this.receiverDistrictNameField;
            }
            set
            {
                this.receiverDistrictNameField = value;
                this.RaisePropertyChanged("ReceiverDistrictName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 13)]
        public string ReceiverQuarterName
        {
            get
            {
                return this.receiverQuarterNameField;
            }
            set
            {
                this.receiverQuarterNameField = value;
                this.RaisePropertyChanged("ReceiverQuarterName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 14)]
        public string ReceiverAvenueName
        {
            get
            {
                return this.receiverAvenueNameField;
            }
            set
            {
                this.receiverAvenueNameField = value;
                this.RaisePropertyChanged("ReceiverAvenueName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 15)]
        public string ReceiverStreetName
        {
            get
            {
                return this.receiverStreetNameField;
            }
            set
            {
                this.receiverStreetNameField = value;
                this.RaisePropertyChanged("ReceiverStreetName");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 16)]
        public System.Guid ImportCargoInfoId
        {
            get
            {
                return this.importCargoInfoIdField;
            }
            set
            {
                this.importCargoInfoIdField = value;
                this.RaisePropertyChanged("ImportCargoInfoId");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 17)]
        public string AccountId
        {
            get
            {
                return this.accountIdField;
            }
            set
            {
                this.accountIdField = value;
                this.RaisePropertyChanged("AccountId");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 18)]
        public string SpecialField2
        {
            get
            {
                return this.specialField2Field;
            }
            set
            {
                this.specialField2Field = value;
                this.RaisePropertyChanged("SpecialField2");
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Order = 19)]
        public string IntegrationCode
        {
            get
            {
                return this.integrationCodeField;
            }
            set
            {
                this.integrationCodeField = value;
                this.RaisePropertyChanged("IntegrationCode");
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null))
            {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
