// Stands in for the central bank's daily rate file (/kurlar/today.xml, read by
// src/Services/DovizKuruServisi.cs): today's date and the rates kept in collection "kurlar" (stubs/data/kurlar.json).
using System.Globalization;
using System.Xml.Linq;

namespace StandIn;

/// <summary>
/// Builds the XML afresh on each request, with one Currency element per key of "kurlar" in key
/// order. CrossOrder counts the elements already added, and Unit defaults to 1.
/// </summary>
public static class TcmbStub
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/kurlar/today.xml", () =>
        {
            var kok = new XElement("Tarih_Date", new XAttribute("Tarih", DateTime.Today.ToString("dd.MM.yyyy")),
                new XAttribute("Date", DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture)), new XAttribute("Bulten_No", DateTime.Today.ToString("yyyy/") + DateTime.Today.DayOfYear));
            foreach (var (kod, k) in Store.Of("kurlar").OrderBy(x => x.Key))
                kok.Add(new XElement("Currency", new XAttribute("CrossOrder", kok.Elements().Count()), new XAttribute("Kod", kod), new XAttribute("CurrencyCode", kod),
                    new XElement("Unit", k["unit"]?.ToString() ?? "1"), new XElement("Isim", k["isim"]?.ToString()), new XElement("CurrencyName", k["name"]?.ToString()),
                    new XElement("ForexBuying", k["forex_buying"]?.ToString()), new XElement("ForexSelling", k["forex_selling"]?.ToString()),
                    new XElement("BanknoteBuying", k["banknote_buying"]?.ToString()), new XElement("BanknoteSelling", k["banknote_selling"]?.ToString())));
            return Results.Text(new XDocument(new XDeclaration("1.0", "UTF-8", null), kok).Declaration + "\n" + kok, "application/xml; charset=utf-8");
        });
    }
}
