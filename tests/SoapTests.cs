/*
 * Calls the cargo and marketplace SOAP clients generated in the program and checks that each
 * response can be read. An Aras order is created with a unique integration code and then queried
 * by that code. The same code is used as a PttAVM barcode whose stock and price are updated, read
 * back, and tracked by the tracking id from the update.
 */
using System.ServiceModel;
using Opencart_Pazaryeri_Entegrasyonu.ArasKargoServis;
using Opencart_Pazaryeri_Entegrasyonu.ArasCargoIntegrationService;
using Opencart_Pazaryeri_Entegrasyonu.PttavmService;
using Xunit;

public class SoapTests
{
    [Fact]
    public void ArasVePttavmCagrisiStandIneUlasirVeCevabiOkunur()
    {
        // Transport security makes the basic binding use HTTPS for the address given here.
        var aras = new ServiceSoapClient(new BasicHttpBinding(BasicHttpSecurityMode.Transport),
            new EndpointAddress("https://customerws.araskargo.com.tr/arascargoservice.asmx"));
        // The ticks make the integration code unique, so the query returns only this order.
        string kod = "T" + System.DateTime.Now.Ticks;
        var r = aras.SetOrder(new[] { new Order { IntegrationCode = kod, ReceiverName = "Ali Veli", ReceiverAddress = "Adres 1", PieceCount = "1" } }, "arasuser", "araspw");
        // A ResultCode of "0" for the single order is what this test treats as accepted.
        Assert.Equal("0", r[0].ResultCode);
        var sorgu = new ArasCargoIntegrationServiceClient(new BasicHttpBinding(BasicHttpSecurityMode.Transport),
            new EndpointAddress("https://customerservices.araskargo.com.tr/ArasCargoCustomerIntegrationService/ArasCargoIntegrationService.svc"));
        string json = sorgu.GetQueryJSON("<LoginInfo><UserName>arasuser</UserName><Password>araspw</Password></LoginInfo>",
            "<QueryInfo><QueryType>1</QueryType><IntegrationCode>" + kod + "</IntegrationCode></QueryInfo>");
        // The query answer is JSON text, and the test checks only that it contains the receiver
        // name sent above.
        Assert.Contains("Ali Veli", json);

        // The parameterless WCF client takes its binding and address from the application
        // configuration.
        var ptt = new ServiceClient();
        ptt.ClientCredentials.UserName.UserName = "pttdeneme";
        ptt.ClientCredentials.UserName.Password = "pttSifre4Gh";
        var g = ptt.UpdateProductsStockPrice(new[] { new ProductStockPriceRequest { Barcode = kod, Quantity = 7, PriceWithVAT = 149.9m } });
        Assert.True(g.Success);
        var d = ptt.BarkodKontrol(kod);
        Assert.Equal(7, d.Miktar);
        Assert.Equal(149.9m, d.KDVli);
        // The update's tracking id is expected to report "Completed" at once.
        Assert.Equal("Completed", ptt.GetProductsTrackingResult(g.TrackingId).Status);
    }
}
