/*
 * Reads a product feed from a local file or an HTTP address and turns each product element into a
 * ProductDto, using element names from an Ana_form.XmlAlanEslestirme mapping. An XmlReader streams
 * the document and loads each product element whole into an XElement, and the fields are then
 * looked up in it by name. Each field has its own fallbacks. Prices and desi are normalised from
 * mixed separators, stock passes through fixed values, minimums and corrections, images are
 * deduplicated, and variant elements become VaryantDto entries with options. The list is returned
 * with a completion flag, and the outcome is passed to UIThreadHelper.AppendTextSafe.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class GorevKuyruguYoneticisi
    {
        /// <summary>
        /// Builds the product list for one feed. kaynakLinki is either an existing file path or an
        /// address; xmlAlan supplies every element name and default; kdvCorrections replaces raw
        /// VAT text read from the feed; kaynakAdi appears only in the completion message. Returns
        /// the products with okumaTamamlandi set to true. It returns null with the flag false when
        /// no element named UrunDugum exists or when any exception occurs, and in the error case
        /// products already parsed are dropped.
        /// </summary>
        private List<ProductDto> ReadXmlWith3LoopsOptional(string kaynakLinki, Ana_form.XmlAlanEslestirme xmlAlan, Dictionary<string, string> kdvCorrections, string kaynakAdi, out bool okumaTamamlandi)
        {
            // The flag is cleared before anything else, so the early null return and the catch
            // block both leave it false. It becomes true only after the whole document has been
            // read.
            okumaTamamlandi = false;
            List<ProductDto> urunler = new List<ProductDto>();
            // Both are declared outside the try so the finally block can dispose the client. The
            // stream is disposed by the using block further down, and it stays null if opening it
            // throws.
            HttpClient httpClient = null;
            Stream stream = null;
            try
            {
                // File.Exists alone picks the source. Any string that is not an existing file,
                // including a mistyped local path, is handed to HttpClient as an address, and the
                // resulting failure ends up in the catch block.
                if (File.Exists(kaynakLinki))
                {
                    // FileShare.Read lets other processes keep reading the same file while the
                    // feed is parsed, but a process that tries to open it for writing is refused
                    // until the stream is closed.
                    stream = new FileStream(kaynakLinki, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                else
                {
                    httpClient = new HttpClient();
                    // The client timeout is raised to five minutes. A request that exceeds it
                    // throws, and the read then ends through the catch block with a null result.
                    httpClient.Timeout = TimeSpan.FromMinutes(5.0);
                    // Blocking on Result holds the calling thread until the response stream is
                    // available. An HTTP or network failure arrives wrapped in an
                    // AggregateException, so the message logged by the catch block is the
                    // wrapper's message.
                    stream = httpClient.GetStreamAsync(kaynakLinki).Result;
                }
                // Wrapping the already-open stream in using ties its disposal to every exit from
                // the block, for both the file and the network case. This includes the null return
                // when no product element exists.
                using (stream)
                {
                    Stream input = stream;
                    // IgnoreWhitespace drops whitespace-only nodes between tags, so the scan loop
                    // below steps over fewer nodes; text inside elements is not affected.
                    XmlReaderSettings settings = new XmlReaderSettings
                    {
                        IgnoreWhitespace = true
                    };
                    using (XmlReader reader = XmlReader.Create(input, settings))
                    {
                        // ReadToFollowing moves the reader to the first element whose qualified
                        // name equals UrunDugum. A feed with no such element returns null, not an
                        // empty list, and leaves okumaTamamlandi false.
                        if (!reader.ReadToFollowing(xmlAlan.UrunDugum))
                        {
                            return null;
                        }
                        // On the first pass the reader already sits on the product found above,
                        // and each later pass advances one node through reader.Read. A continue
                        // inside a do-while jumps to that Read call, so nodes that are not product
                        // elements are simply stepped over.
                        do
                        {
                            // The test uses the reader's qualified Name, prefix included, with
                            // ordinal equality. A prefixed tag or one with different letter case
                            // does not count as a product.
                            if (reader.NodeType != XmlNodeType.Element || !(reader.Name == xmlAlan.UrunDugum))
                            {
                                continue;
                            }
                            // ReadSubtree plus XElement.Load consumes the whole product element
                            // and leaves the outer reader at its end. Its children, including any
                            // nested element with the same name, are therefore never met by the
                            // scan as separate products.
                            XElement urunElement = XElement.Load(reader.ReadSubtree());
                            ProductDto productDto = new ProductDto();
                            // The set and the list are created per product, so deduplication never
                            // spans two products. seen compares case-insensitively and holds the
                            // final URL strings, while images keeps them in first-seen order.
                            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            List<string> images = new List<string>();
                            // The closure adds one raw image value. It ignores blank input, trims,
                            // rewrites the scheme and applies the prefix, then appends the result
                            // only if an equal URL was not added earlier for this product.
                            Action<string> resimEkle = delegate(string raw)
                            {
                                if (!string.IsNullOrWhiteSpace(raw))
                                {
                                    string resimUrl = raw.Trim();
                                    if (resimUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                                    {
                                        resimUrl = "https://" + resimUrl.Substring(7);
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.ResimOnEki))
                                    {
                                        resimUrl = xmlAlan.ResimOnEki + resimUrl;
                                    }
                                    // Deduplication uses the fully built URL, so "a.jpg" and
                                    // "A.JPG" under the same prefix count as one image, and the
                                    // first spelling is kept.
                                    if (seen.Add(resimUrl))
                                    {
                                        images.Add(resimUrl);
                                    }
                                }
                            };
                            XElement urunKoduElement = null;
                            // Every field lookup follows this pattern. An empty mapping name skips
                            // the lookup, and Element searches only direct children of the product
                            // by a name with no XML namespace, so deeper tags or tags in a
                            // namespace are not matched.
                            if (!string.IsNullOrEmpty(xmlAlan.UrunKodu))
                            {
                                urunKoduElement = urunElement.Element(xmlAlan.UrunKodu);
                            }
                            // The code is taken only when the element exists and holds non-blank
                            // text. Otherwise UrunKodu is not assigned, which also leaves the
                            // barcode fallback further down without a value.
                            if (urunKoduElement != null && !string.IsNullOrEmpty(urunKoduElement.Value.Trim()))
                            {
                                string urunKodu = urunKoduElement.Value.Trim();
                                // Everything except ASCII letters, digits, dot, hyphen and
                                // underscore is removed, including spaces and accented letters.
                                // "AB 12/x" becomes "AB12x" and "ŞAL-01" becomes "AL-01".
                                urunKodu = Regex.Replace(urunKodu, "[^a-zA-Z0-9.\\-_]", "");
                                urunKodu = Regex.Replace(urunKodu, "\\s+", "");
                                productDto.UrunKodu = urunKodu;
                            }
                            XElement urunAdiElement = null;
                            if (!string.IsNullOrEmpty(xmlAlan.UrunAdi))
                            {
                                urunAdiElement = urunElement.Element(xmlAlan.UrunAdi);
                            }
                            // The same rule as for the code applies: the trimmed name is stored
                            // only when it is non-blank. The name is also the fallback for the
                            // description further down.
                            if (urunAdiElement != null && !string.IsNullOrEmpty(urunAdiElement.Value.Trim()))
                            {
                                productDto.UrunAdi = urunAdiElement.Value.Trim();
                            }
                            // The currency text is copied without parsing. When a currency field
                            // is mapped but missing from the product, DovizDegeri becomes an empty
                            // string; when none is mapped, it is not touched.
                            if (!string.IsNullOrEmpty(xmlAlan.DovizAlani))
                            {
                                productDto.DovizDegeri = urunElement.Element(xmlAlan.DovizAlani)?.Value.Trim() ?? string.Empty;
                            }
                            string stokMetni = null;
                            // Stock is decided in strict priority. A fixed StokSabit value
                            // overrides everything. An unmapped stock field falls back to
                            // StokVarsayilan or "0", and so does a missing or blank element; only
                            // a real value goes through the cleanup steps below.
                            if (!string.IsNullOrEmpty(xmlAlan.StokSabit))
                            {
                                productDto.Stok = xmlAlan.StokSabit.Trim();
                            }
                            else if (string.IsNullOrEmpty(xmlAlan.Stok))
                            {
                                // StokVarsayilan is trimmed but otherwise taken as written. It is
                                // not checked for digits or against StokMinimum.
                                productDto.Stok = (string.IsNullOrEmpty(xmlAlan.StokVarsayilan) ? "0" : xmlAlan.StokVarsayilan.Trim());
                            }
                            else
                            {
                                XElement stokElement = urunElement.Element(xmlAlan.Stok);
                                // A stock element that is present but holds only whitespace counts
                                // as missing and gets the same default as an unmapped field.
                                if (stokElement == null || string.IsNullOrEmpty(stokElement.Value.Trim()))
                                {
                                    productDto.Stok = (string.IsNullOrEmpty(xmlAlan.StokVarsayilan) ? "0" : xmlAlan.StokVarsayilan.Trim());
                                }
                                else
                                {
                                    stokMetni = stokElement.Value.Trim();
                                    // StokMetniEslesir sees the raw trimmed text, before any minus
                                    // or digit cleanup. When it matches, StokDuzeltildi is used
                                    // trimmed, or "0" if it is null, and none of the later steps
                                    // run.
                                    if (StokMetniEslesir(stokMetni, xmlAlan.StokDuzeltilecek))
                                    {
                                        productDto.Stok = xmlAlan.StokDuzeltildi?.Trim() ?? "0";
                                    }
                                    else if (stokMetni.Contains('-'))
                                    {
                                        // A minus anywhere in the text zeroes the stock, so both
                                        // "-3" and a range such as "5-10" give "0". This happens
                                        // before digit extraction, which would otherwise read
                                        // "5-10" as "510".
                                        stokMetni = "0";
                                        productDto.Stok = stokMetni;
                                    }
                                    else
                                    {
                                        // With a decimal separator configured, the text is cut at
                                        // its first occurrence before digits are kept, so "12,00"
                                        // with separator "," gives "12". Without one, every
                                        // non-digit is dropped, so "12,50" becomes "1250" and "12
                                        // adet" becomes "12".
                                        if (!string.IsNullOrEmpty(xmlAlan.OndalikAyracStok))
                                        {
                                            int ayracIndex = stokMetni.IndexOf(xmlAlan.OndalikAyracStok, StringComparison.Ordinal);
                                            if (ayracIndex >= 0)
                                            {
                                                stokMetni = stokMetni.Substring(0, ayracIndex);
                                            }
                                            stokMetni = new string(stokMetni.Where(char.IsDigit).ToArray());
                                        }
                                        else
                                        {
                                            stokMetni = new string(stokMetni.Where(char.IsDigit).ToArray());
                                        }
                                        // Text with no digits at all, such as "Yok", ends up empty
                                        // and is turned into "0".
                                        if (string.IsNullOrEmpty(stokMetni))
                                        {
                                            stokMetni = "0";
                                        }
                                        productDto.Stok = stokMetni;
                                        bool stokMinimumAltinda = false;
                                        // When a minimum is set, both values are parsed as int,
                                        // and a parse failure counts as 0. A stock at or below the
                                        // minimum becomes "0": with StokMinimum "2", "2" gives "0"
                                        // and "3" stays "3". A digit run too long for an int also
                                        // fails to parse and is treated as 0.
                                        if (!string.IsNullOrEmpty(xmlAlan.StokMinimum))
                                        {
                                            int stokDegeri = 0;
                                            int stokMinimum = 0;
                                            int.TryParse(productDto.Stok, out stokDegeri);
                                            int.TryParse(xmlAlan.StokMinimum, out stokMinimum);
                                            if (stokDegeri <= stokMinimum)
                                            {
                                                productDto.Stok = "0";
                                                stokMinimumAltinda = true;
                                            }
                                        }
                                        // This step is reached only when the stock stayed above
                                        // the minimum. With StokDuzeltilecek set, the cleaned
                                        // stock must equal it exactly. With "5" and StokDuzeltildi
                                        // "50", stock "5" becomes "50" and any other value, such
                                        // as "7", becomes "0". StokDuzeltildi is used here
                                        // untrimmed and may be null.
                                        if (!stokMinimumAltinda && !string.IsNullOrEmpty(xmlAlan.StokDuzeltilecek))
                                        {
                                            if (productDto.Stok == xmlAlan.StokDuzeltilecek)
                                            {
                                                productDto.Stok = xmlAlan.StokDuzeltildi;
                                            }
                                            else
                                            {
                                                productDto.Stok = "0";
                                            }
                                        }
                                    }
                                }
                            }
                            // VAT comes from the feed when mapped and present, otherwise from the
                            // manual KdvOraniElle value. It is kept as text and parsed only where
                            // prices are computed.
                            XElement kdvElement = null;
                            string duzeltilmisKdv;
                            if (!string.IsNullOrEmpty(xmlAlan.KdvOraniXml))
                            {
                                kdvElement = urunElement.Element(xmlAlan.KdvOraniXml);
                            }
                            if (kdvElement != null && !string.IsNullOrEmpty(kdvElement.Value.Trim()))
                            {
                                productDto.KdvOrani = kdvElement.Value.Trim();
                                // Corrections apply only to a value read from the feed, looked up
                                // by its trimmed text with the dictionary's own comparer. If
                                // kdvCorrections maps "18" to "20", a feed value of 18 is stored
                                // as 20. A manual rate is never corrected.
                                if (kdvCorrections.TryGetValue(productDto.KdvOrani, out duzeltilmisKdv))
                                {
                                    productDto.KdvOrani = duzeltilmisKdv;
                                }
                            }
                            else
                            {
                                // KdvOraniElle is used as written and may be null or non-numeric.
                                // In that case the VAT multiplication below is skipped, because
                                // the rate fails to parse.
                                productDto.KdvOrani = xmlAlan.KdvOraniElle;
                            }
                            string fiyatMetni = null;
                            XElement fiyatElement = null;
                            if (!string.IsNullOrEmpty(xmlAlan.Fiyat))
                            {
                                fiyatElement = urunElement.Element(xmlAlan.Fiyat);
                            }
                            // A missing, unmapped or blank price gives "0.00". Fiyat is therefore
                            // set on every path, and the market price and variant prices can rely
                            // on it.
                            if (fiyatElement == null || string.IsNullOrWhiteSpace(fiyatElement.Value))
                            {
                                productDto.Fiyat = "0.00";
                            }
                            else
                            {
                                fiyatMetni = fiyatElement.Value.Trim();
                                // A minus sign anywhere zeroes the price, whatever else the text
                                // holds.
                                if (fiyatMetni.Contains('-'))
                                {
                                    productDto.Fiyat = "0.00";
                                }
                                else
                                {
                                    // Only digits, dots and commas survive, so currency codes and
                                    // symbols disappear: "TRY 1.299,90" becomes "1.299,90".
                                    string temizFiyat = new string(fiyatMetni.Where((char c) => char.IsDigit(c) || c == '.' || c == ',').ToArray());
                                    char? ondalikAyrac = null;
                                    char? binlikAyrac = null;
                                    bool noktaVar = temizFiyat.Contains('.');
                                    bool virgulVar = temizFiyat.Contains(',');
                                    // When both separators appear, the one that occurs last is
                                    // taken as the decimal separator and the other as the
                                    // thousands separator. In "1.299,90" the last comma comes
                                    // after the last dot, so comma is decimal and the result is
                                    // 1299.90; "1,299.90" resolves the other way to the same
                                    // number.
                                    if (noktaVar && virgulVar)
                                    {
                                        if (temizFiyat.LastIndexOf('.') > temizFiyat.LastIndexOf(','))
                                        {
                                            ondalikAyrac = '.';
                                            binlikAyrac = ',';
                                        }
                                        else
                                        {
                                            ondalikAyrac = ',';
                                            binlikAyrac = '.';
                                        }
                                    }
                                    else if (virgulVar)
                                    {
                                        // With only one kind of separator, that separator is
                                        // treated as decimal. "1,5" is 1.5, and "1.234" is 1.234,
                                        // not one thousand two hundred thirty-four.
                                        ondalikAyrac = ',';
                                    }
                                    else if (noktaVar)
                                    {
                                        ondalikAyrac = '.';
                                    }
                                    if (binlikAyrac.HasValue)
                                    {
                                        // Replace removes every occurrence of the thousands
                                        // separator, so "1.234.567,89" becomes "1234567,89" before
                                        // the comma is turned into a dot.
                                        temizFiyat = temizFiyat.Replace(binlikAyrac.Value.ToString(), "");
                                    }
                                    if (ondalikAyrac.HasValue && ondalikAyrac != '.')
                                    {
                                        // After this step the only separator left, if any, is a
                                        // dot, which is what the invariant culture parse expects.
                                        temizFiyat = temizFiyat.Replace(ondalikAyrac.Value.ToString(), ".");
                                    }
                                    // Text that still does not parse, such as an empty string or
                                    // "1.2.3" with several decimal dots, yields 0 rather than an
                                    // error.
                                    if (!decimal.TryParse(temizFiyat, NumberStyles.Number, CultureInfo.InvariantCulture, out var fiyat))
                                    {
                                        fiyat = 0m;
                                    }
                                    // VAT is added only when KdvDahilMi is exactly "Hayır" under
                                    // ordinal comparison and the rate parses. A price of 100 with
                                    // rate "20" becomes 100 × 1.20 = 120. A rate written as "%20"
                                    // does not parse, so no VAT is added.
                                    if (xmlAlan.KdvDahilMi == "Hayır" && decimal.TryParse(productDto.KdvOrani, NumberStyles.Number, CultureInfo.InvariantCulture, out var kdvOrani))
                                    {
                                        fiyat *= 1m + kdvOrani / 100m;
                                    }
                                    // The stored price always has two decimals and a dot, such as
                                    // "120.00". Later steps parse this string back, so changing
                                    // the format would affect the market price and the variant
                                    // prices.
                                    productDto.Fiyat = fiyat.ToString("F2", CultureInfo.InvariantCulture);
                                }
                            }
                            XElement piyasaFiyatiElement = null;
                            if (!string.IsNullOrEmpty(xmlAlan.PiyasaFiyati))
                            {
                                piyasaFiyatiElement = urunElement.Element(xmlAlan.PiyasaFiyati);
                            }
                            // Without a market price the sale price is copied, and that price
                            // already includes any VAT added above.
                            if (piyasaFiyatiElement == null || string.IsNullOrWhiteSpace(piyasaFiyatiElement.Value))
                            {
                                productDto.PiyasaFiyati = productDto.Fiyat;
                            }
                            else
                            {
                                string piyasaFiyatiMetni = piyasaFiyatiElement.Value.Trim();
                                decimal piyasaFiyati;
                                if (piyasaFiyatiMetni.Contains('-'))
                                {
                                    // A minus sign makes the market price fall back to the final
                                    // sale price, which skips the VAT step below.
                                    decimal.TryParse(productDto.Fiyat, NumberStyles.Number, CultureInfo.InvariantCulture, out piyasaFiyati);
                                }
                                else
                                {
                                    // The market price is cleaned with the same separator rules as
                                    // the sale price, in a separate copy of that code, so changing
                                    // one copy does not change the other.
                                    string temizPiyasaFiyati = new string(piyasaFiyatiMetni.Where((char c) => char.IsDigit(c) || c == '.' || c == ',').ToArray());
                                    char? ondalikAyrac = null;
                                    char? binlikAyrac = null;
                                    bool noktaVar = temizPiyasaFiyati.Contains('.');
                                    bool virgulVar = temizPiyasaFiyati.Contains(',');
                                    if (noktaVar && virgulVar)
                                    {
                                        if (temizPiyasaFiyati.LastIndexOf('.') > temizPiyasaFiyati.LastIndexOf(','))
                                        {
                                            ondalikAyrac = '.';
                                            binlikAyrac = ',';
                                        }
                                        else
                                        {
                                            ondalikAyrac = ',';
                                            binlikAyrac = '.';
                                        }
                                    }
                                    else if (virgulVar)
                                    {
                                        ondalikAyrac = ',';
                                    }
                                    else if (noktaVar)
                                    {
                                        ondalikAyrac = '.';
                                    }
                                    if (binlikAyrac.HasValue)
                                    {
                                        temizPiyasaFiyati = temizPiyasaFiyati.Replace(binlikAyrac.Value.ToString(), "");
                                    }
                                    if (ondalikAyrac.HasValue && ondalikAyrac != '.')
                                    {
                                        temizPiyasaFiyati = temizPiyasaFiyati.Replace(ondalikAyrac.Value.ToString(), ".");
                                    }
                                    // As for the sale price, text that cannot be parsed becomes 0,
                                    // giving a market price of 0.00.
                                    if (!decimal.TryParse(temizPiyasaFiyati, NumberStyles.Number, CultureInfo.InvariantCulture, out piyasaFiyati))
                                    {
                                        piyasaFiyati = 0m;
                                    }
                                }
                                // For the market price, VAT is added only when KdvDahilMi is
                                // exactly "Hayır", the same setting the sale price uses above.
                                if (!piyasaFiyatiMetni.Contains('-') && xmlAlan.KdvDahilMi == "Hayır" && decimal.TryParse(productDto.KdvOrani, NumberStyles.Number, CultureInfo.InvariantCulture, out var kdvOrani))
                                {
                                    // A market price of "150,00" with rate "20" and KdvDahilMi
                                    // "Hayır" becomes 180.00.
                                    piyasaFiyati *= 1m + kdvOrani / 100m;
                                }
                                // The market price is formatted like the sale price, so
                                // PiyasaFiyati is set on every path through this block.
                                productDto.PiyasaFiyati = piyasaFiyati.ToString("F2", CultureInfo.InvariantCulture);
                            }
                            if (string.IsNullOrEmpty(productDto.PiyasaFiyati))
                            {
                                productDto.PiyasaFiyati = productDto.Fiyat;
                            }
                            // With no barcode field mapped, the product code doubles as the
                            // barcode. If the code was missing too, the barcode gets no value.
                            if (string.IsNullOrEmpty(xmlAlan.Barkod))
                            {
                                productDto.Barkod = productDto.UrunKodu;
                            }
                            else
                            {
                                XElement barkodElement = urunElement.Element(xmlAlan.Barkod);
                                if (barkodElement != null && !string.IsNullOrEmpty(barkodElement.Value.Trim()))
                                {
                                    string barkod = barkodElement.Value.Trim();
                                    // The barcode gets the same character filter as the product
                                    // code. If every character is removed, the barcode becomes an
                                    // empty string and does not fall back to the code.
                                    barkod = Regex.Replace(barkod, "[^a-zA-Z0-9.\\-_]", "");
                                    productDto.Barkod = barkod;
                                }
                                else
                                {
                                    productDto.Barkod = productDto.UrunKodu;
                                }
                            }
                            // Colour, size, the three dimensions and the two warranty fields are
                            // copied as trimmed text when present. None of them is parsed or given
                            // a default, so a missing element leaves the property unassigned.
                            XElement renkElement = null;
                            if (!string.IsNullOrEmpty(xmlAlan.Renk))
                            {
                                renkElement = urunElement.Element(xmlAlan.Renk);
                            }
                            if (renkElement != null && !string.IsNullOrEmpty(renkElement.Value.Trim()))
                            {
                                productDto.Renk = renkElement.Value.Trim();
                            }
                            XElement bedenElement = null;
                            if (!string.IsNullOrEmpty(xmlAlan.Beden))
                            {
                                bedenElement = urunElement.Element(xmlAlan.Beden);
                            }
                            if (bedenElement != null && !string.IsNullOrEmpty(bedenElement.Value.Trim()))
                            {
                                productDto.Beden = bedenElement.Value.Trim();
                            }
                            // Width, length and height stay text, so a value with a unit, such as
                            // "30 cm", is stored as written.
                            XElement enElement = null;
                            if (!string.IsNullOrEmpty(xmlAlan.En))
                            {
                                enElement = urunElement.Element(xmlAlan.En);
                            }
                            if (enElement != null && !string.IsNullOrEmpty(enElement.Value.Trim()))
                            {
                                productDto.En = enElement.Value.Trim();
                            }
                            XElement boyElement = null;
                            if (!string.IsNullOrEmpty(xmlAlan.Boy))
                            {
                                boyElement = urunElement.Element(xmlAlan.Boy);
                            }
                            if (boyElement != null && !string.IsNullOrEmpty(boyElement.Value.Trim()))
                            {
                                productDto.Boy = boyElement.Value.Trim();
                            }
                            XElement yukseklikElement = null;
                            if (!string.IsNullOrEmpty(xmlAlan.Yukseklik))
                            {
                                yukseklikElement = urunElement.Element(xmlAlan.Yukseklik);
                            }
                            if (yukseklikElement != null && !string.IsNullOrEmpty(yukseklikElement.Value.Trim()))
                            {
                                productDto.Yukseklik = yukseklikElement.Value.Trim();
                            }
                            XElement garantiSuresiElement = null;
                            if (!string.IsNullOrEmpty(xmlAlan.GarantiSuresi))
                            {
                                garantiSuresiElement = urunElement.Element(xmlAlan.GarantiSuresi);
                            }
                            if (garantiSuresiElement != null && !string.IsNullOrEmpty(garantiSuresiElement.Value.Trim()))
                            {
                                productDto.GarantiSuresi = garantiSuresiElement.Value.Trim();
                            }
                            XElement garantiTipiElement = null;
                            if (!string.IsNullOrEmpty(xmlAlan.GarantiTipi))
                            {
                                garantiTipiElement = urunElement.Element(xmlAlan.GarantiTipi);
                            }
                            if (garantiTipiElement != null && !string.IsNullOrEmpty(garantiTipiElement.Value.Trim()))
                            {
                                productDto.GarantiTipi = garantiTipiElement.Value.Trim();
                            }
                            // Images are searched within the first element named UrunResimDugum at
                            // any depth. When that name is unmapped or not found, the whole
                            // product is searched.
                            XElement resimKapsami = urunElement;
                            if (!string.IsNullOrWhiteSpace(xmlAlan.UrunResimDugum))
                            {
                                XElement resimDugumu = urunElement.Descendants(xmlAlan.UrunResimDugum).FirstOrDefault();
                                if (resimDugumu != null)
                                {
                                    resimKapsami = resimDugumu;
                                }
                            }
                            // The array order sets the order in which configured image names are
                            // searched, and therefore the order of the stored images.
                            string[] resimAlanlari = new string[10] { xmlAlan.Resim1, xmlAlan.Resim2, xmlAlan.Resim3, xmlAlan.Resim4, xmlAlan.Resim5, xmlAlan.Resim6, xmlAlan.Resim7, xmlAlan.Resim8, xmlAlan.Resim9, xmlAlan.Resim10 };
                            // These flags tell whether only the first image name is configured.
                            // The loop starts at index 1, so it checks Resim2 to Resim10.
                            bool resim1Var = !string.IsNullOrWhiteSpace(xmlAlan.Resim1);
                            bool digerResimVar = false;
                            for (int i = 1; i < resimAlanlari.Length; i++)
                            {
                                if (!string.IsNullOrWhiteSpace(resimAlanlari[i]))
                                {
                                    digerResimVar = true;
                                    break;
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(xmlAlan.UrunResimDugum))
                            {
                                if (resim1Var && !digerResimVar)
                                {
                                    // With a single image name, every descendant with that name is
                                    // collected. This fits feeds that repeat one tag for all
                                    // images, where two such elements under the image node give
                                    // two images.
                                    foreach (XElement resimElement in resimKapsami.Descendants(xmlAlan.Resim1))
                                    {
                                        resimEkle(resimElement.Value);
                                    }
                                }
                                else
                                {
                                    // With several names, each configured name is taken in slot
                                    // order and every matching descendant is collected. With
                                    // Resim1 "a" and Resim2 "b", two a elements and one b element
                                    // give a1, a2, b1. Blank slots are skipped.
                                    foreach (string resimAlani in resimAlanlari)
                                    {
                                        if (string.IsNullOrWhiteSpace(resimAlani))
                                        {
                                            continue;
                                        }
                                        foreach (XElement resimElement in resimKapsami.Descendants(resimAlani))
                                        {
                                            resimEkle(resimElement.Value);
                                        }
                                    }
                                }
                            }
                            else if (resim1Var && !digerResimVar)
                            {
                                // The same two collection modes apply when no image node is
                                // configured, with the search running over the whole product.
                                foreach (XElement resimElement in resimKapsami.Descendants(xmlAlan.Resim1))
                                {
                                    resimEkle(resimElement.Value);
                                }
                            }
                            else
                            {
                                foreach (string resimAlani in resimAlanlari)
                                {
                                    if (string.IsNullOrWhiteSpace(resimAlani))
                                    {
                                        continue;
                                    }
                                    foreach (XElement resimElement in resimKapsami.Descendants(resimAlani))
                                    {
                                        resimEkle(resimElement.Value);
                                    }
                                }
                            }
                            // Only the first ten unique images are kept, and ElementAtOrDefault
                            // returns null past the end. Three images leave Resim4 to Resim10
                            // null, and twelve images lose the last two.
                            productDto.Resim1 = images.ElementAtOrDefault(0);
                            productDto.Resim2 = images.ElementAtOrDefault(1);
                            productDto.Resim3 = images.ElementAtOrDefault(2);
                            productDto.Resim4 = images.ElementAtOrDefault(3);
                            productDto.Resim5 = images.ElementAtOrDefault(4);
                            productDto.Resim6 = images.ElementAtOrDefault(5);
                            productDto.Resim7 = images.ElementAtOrDefault(6);
                            productDto.Resim8 = images.ElementAtOrDefault(7);
                            productDto.Resim9 = images.ElementAtOrDefault(8);
                            productDto.Resim10 = images.ElementAtOrDefault(9);
                            // The category levels are tied together: levels two to ten are read
                            // only when level one was found.
                            bool kategori1Bulundu = false;
                            XElement kategori1Element = null;
                            if (!string.IsNullOrEmpty(xmlAlan.Kategori1))
                            {
                                kategori1Element = urunElement.Element(xmlAlan.Kategori1);
                            }
                            if (kategori1Element != null && !string.IsNullOrEmpty(kategori1Element.Value.Trim()))
                            {
                                productDto.Kategori1 = kategori1Element.Value.Trim();
                                kategori1Bulundu = true;
                            }
                            else
                            {
                                // The default category is used as written, without trimming.
                                // Levels two to ten are cleared explicitly, so a product never
                                // carries deeper levels under a default first level.
                                productDto.Kategori1 = (string.IsNullOrEmpty(xmlAlan.KategoriVarsayilan) ? "Kategorisiz" : xmlAlan.KategoriVarsayilan);
                                productDto.Kategori2 = null;
                                productDto.Kategori3 = null;
                                productDto.Kategori4 = null;
                                productDto.Kategori5 = null;
                                productDto.Kategori6 = null;
                                productDto.Kategori7 = null;
                                productDto.Kategori8 = null;
                                productDto.Kategori9 = null;
                                productDto.Kategori10 = null;
                            }
                            if (kategori1Bulundu)
                            {
                                // Each deeper level is filled on its own, with no shifting. If
                                // Kategori3 is missing while Kategori4 is present, Kategori3 is
                                // not assigned and Kategori4 keeps its value.
                                XElement kategori2Element = null;
                                if (!string.IsNullOrEmpty(xmlAlan.Kategori2))
                                {
                                    kategori2Element = urunElement.Element(xmlAlan.Kategori2);
                                }
                                if (kategori2Element != null && !string.IsNullOrEmpty(kategori2Element.Value.Trim()))
                                {
                                    productDto.Kategori2 = kategori2Element.Value.Trim();
                                }
                                XElement kategori3Element = null;
                                if (!string.IsNullOrEmpty(xmlAlan.Kategori3))
                                {
                                    kategori3Element = urunElement.Element(xmlAlan.Kategori3);
                                }
                                if (kategori3Element != null && !string.IsNullOrEmpty(kategori3Element.Value.Trim()))
                                {
                                    productDto.Kategori3 = kategori3Element.Value.Trim();
                                }
                                XElement kategori4Element = null;
                                if (!string.IsNullOrEmpty(xmlAlan.Kategori4))
                                {
                                    kategori4Element = urunElement.Element(xmlAlan.Kategori4);
                                }
                                if (kategori4Element != null && !string.IsNullOrEmpty(kategori4Element.Value.Trim()))
                                {
                                    productDto.Kategori4 = kategori4Element.Value.Trim();
                                }
                                XElement kategori5Element = null;
                                if (!string.IsNullOrEmpty(xmlAlan.Kategori5))
                                {
                                    kategori5Element = urunElement.Element(xmlAlan.Kategori5);
                                }
                                if (kategori5Element != null && !string.IsNullOrEmpty(kategori5Element.Value.Trim()))
                                {
                                    productDto.Kategori5 = kategori5Element.Value.Trim();
                                }
                                XElement kategori6Element = null;
                                if (!string.IsNullOrEmpty(xmlAlan.Kategori6))
                                {
                                    kategori6Element = urunElement.Element(xmlAlan.Kategori6);
                                }
                                if (kategori6Element != null && !string.IsNullOrEmpty(kategori6Element.Value.Trim()))
                                {
                                    productDto.Kategori6 = kategori6Element.Value.Trim();
                                }
                                XElement kategori7Element = null;
                                if (!string.IsNullOrEmpty(xmlAlan.Kategori7))
                                {
                                    kategori7Element = urunElement.Element(xmlAlan.Kategori7);
                                }
                                if (kategori7Element != null && !string.IsNullOrEmpty(kategori7Element.Value.Trim()))
                                {
                                    productDto.Kategori7 = kategori7Element.Value.Trim();
                                }
                                XElement kategori8Element = null;
                                if (!string.IsNullOrEmpty(xmlAlan.Kategori8))
                                {
                                    kategori8Element = urunElement.Element(xmlAlan.Kategori8);
                                }
                                if (kategori8Element != null && !string.IsNullOrEmpty(kategori8Element.Value.Trim()))
                                {
                                    productDto.Kategori8 = kategori8Element.Value.Trim();
                                }
                                XElement kategori9Element = null;
                                if (!string.IsNullOrEmpty(xmlAlan.Kategori9))
                                {
                                    kategori9Element = urunElement.Element(xmlAlan.Kategori9);
                                }
                                if (kategori9Element != null && !string.IsNullOrEmpty(kategori9Element.Value.Trim()))
                                {
                                    productDto.Kategori9 = kategori9Element.Value.Trim();
                                }
                                XElement kategori10Element = null;
                                if (!string.IsNullOrEmpty(xmlAlan.Kategori10))
                                {
                                    kategori10Element = urunElement.Element(xmlAlan.Kategori10);
                                }
                                if (kategori10Element != null && !string.IsNullOrEmpty(kategori10Element.Value.Trim()))
                                {
                                    productDto.Kategori10 = kategori10Element.Value.Trim();
                                }
                            }
                            XElement aciklamaElement = null;
                            if (!string.IsNullOrEmpty(xmlAlan.Aciklama))
                            {
                                aciklamaElement = urunElement.Element(xmlAlan.Aciklama);
                            }
                            // When there is no description, the product name is reused, and that
                            // name may itself be unassigned.
                            if (aciklamaElement != null && !string.IsNullOrEmpty(aciklamaElement.Value.Trim()))
                            {
                                productDto.UrunAciklama = aciklamaElement.Value.Trim();
                            }
                            else
                            {
                                productDto.UrunAciklama = productDto.UrunAdi;
                            }
                            // Brand falls back in two steps, to MarkaVarsayilan when it is set and
                            // otherwise to "Markasız". This applies both to an unmapped field and
                            // to a missing or blank element.
                            if (string.IsNullOrEmpty(xmlAlan.Marka))
                            {
                                productDto.Marka = (string.IsNullOrEmpty(xmlAlan.MarkaVarsayilan) ? "Markasız" : xmlAlan.MarkaVarsayilan);
                            }
                            else
                            {
                                XElement markaElement = urunElement.Element(xmlAlan.Marka);
                                if (markaElement != null && !string.IsNullOrEmpty(markaElement.Value.Trim()))
                                {
                                    productDto.Marka = markaElement.Value.Trim();
                                }
                                else
                                {
                                    productDto.Marka = (string.IsNullOrEmpty(xmlAlan.MarkaVarsayilan) ? "Markasız" : xmlAlan.MarkaVarsayilan);
                                }
                            }
                            // With no desi field mapped, DesiElle or "1" is stored as written.
                            // Only a value from the feed is parsed and rounded.
                            if (string.IsNullOrEmpty(xmlAlan.DesiXml))
                            {
                                productDto.Desi = (string.IsNullOrEmpty(xmlAlan.DesiElle) ? "1" : xmlAlan.DesiElle);
                            }
                            else
                            {
                                XElement desiElement = urunElement.Element(xmlAlan.DesiXml);
                                if (desiElement != null && !string.IsNullOrWhiteSpace(desiElement.Value))
                                {
                                    // Desi is cleaned with the same separator rules as prices, so
                                    // "2,5" and "2.5" both give 2.5. No VAT or sign handling
                                    // applies here.
                                    string temizDesi = new string(desiElement.Value.Trim().Where((char c) => char.IsDigit(c) || c == '.' || c == ',').ToArray());
                                    char? ondalikAyrac = null;
                                    char? binlikAyrac = null;
                                    bool noktaVar = temizDesi.Contains('.');
                                    bool virgulVar = temizDesi.Contains(',');
                                    if (noktaVar && virgulVar)
                                    {
                                        if (temizDesi.LastIndexOf('.') > temizDesi.LastIndexOf(','))
                                        {
                                            ondalikAyrac = '.';
                                            binlikAyrac = ',';
                                        }
                                        else
                                        {
                                            ondalikAyrac = ',';
                                            binlikAyrac = '.';
                                        }
                                    }
                                    else if (virgulVar)
                                    {
                                        ondalikAyrac = ',';
                                    }
                                    else if (noktaVar)
                                    {
                                        ondalikAyrac = '.';
                                    }
                                    if (binlikAyrac.HasValue)
                                    {
                                        temizDesi = temizDesi.Replace(binlikAyrac.Value.ToString(), "");
                                    }
                                    if (ondalikAyrac.HasValue && ondalikAyrac != '.')
                                    {
                                        temizDesi = temizDesi.Replace(ondalikAyrac.Value.ToString(), ".");
                                    }
                                    if (!decimal.TryParse(temizDesi, NumberStyles.Number, CultureInfo.InvariantCulture, out var desi))
                                    {
                                        desi = 0m;
                                    }
                                    // The value is rounded down to a whole number, with a minimum
                                    // of 1. "2,7" gives 2, "0,5" gives 0 and becomes 1, and
                                    // unparsable text gives 0 and also becomes 1.
                                    int desiTamSayi = (int)Math.Floor(desi);
                                    if (desiTamSayi < 1)
                                    {
                                        desiTamSayi = 1;
                                    }
                                    productDto.Desi = desiTamSayi.ToString();
                                }
                                else
                                {
                                    // A missing or blank desi element uses the manual value
                                    // unchanged, so that value is neither rounded nor checked.
                                    productDto.Desi = (string.IsNullOrEmpty(xmlAlan.DesiElle) ? "1" : xmlAlan.DesiElle);
                                }
                            }
                            // Variants are read only when a variant element name is mapped. Each
                            // matching element at any depth under the product becomes one
                            // VaryantDto added to the product.
                            if (!string.IsNullOrEmpty(xmlAlan.VaryantDugum))
                            {
                                IEnumerable<XElement> varyantElementleri = urunElement.Descendants(xmlAlan.VaryantDugum).ToList();
                                foreach (XElement varyantElement in varyantElementleri)
                                {
                                    Ana_form.VaryantDto varyantDto = new Ana_form.VaryantDto();
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantBarkod))
                                    {
                                        // The barcode is set whenever the element exists, and a
                                        // blank element gives an empty string. It never falls back
                                        // to the product barcode or code.
                                        XElement varyantBarkodElement = varyantElement.Element(xmlAlan.VaryantBarkod);
                                        if (varyantBarkodElement != null)
                                        {
                                            string varyantBarkod = varyantBarkodElement.Value.Trim();
                                            varyantBarkod = Regex.Replace(varyantBarkod, "[^a-zA-Z0-9.\\-_]", "");
                                            varyantDto.VaryantBarkod = varyantBarkod;
                                        }
                                    }
                                    string varyantStokMetni = null;
                                    // Variant stock runs the same chain as product stock and
                                    // shares StokSabit, StokVarsayilan, OndalikAyracStok,
                                    // StokMinimum and the correction values with it. Only the
                                    // source differs: the element named by VaryantStok, read from
                                    // the variant.
                                    if (!string.IsNullOrEmpty(xmlAlan.StokSabit))
                                    {
                                        varyantDto.VaryantStok = xmlAlan.StokSabit.Trim();
                                    }
                                    else if (string.IsNullOrEmpty(xmlAlan.VaryantStok))
                                    {
                                        varyantDto.VaryantStok = (string.IsNullOrEmpty(xmlAlan.StokVarsayilan) ? "0" : xmlAlan.StokVarsayilan.Trim());
                                    }
                                    else
                                    {
                                        XElement varyantStokElement = varyantElement.Element(xmlAlan.VaryantStok);
                                        if (varyantStokElement == null || string.IsNullOrEmpty(varyantStokElement.Value.Trim()))
                                        {
                                            varyantDto.VaryantStok = (string.IsNullOrEmpty(xmlAlan.StokVarsayilan) ? "0" : xmlAlan.StokVarsayilan.Trim());
                                        }
                                        else
                                        {
                                            varyantStokMetni = varyantStokElement.Value.Trim();
                                            // As for the product stock, the match check sees the
                                            // raw text, and a minus anywhere zeroes the value
                                            // before digits are extracted.
                                            if (StokMetniEslesir(varyantStokMetni, xmlAlan.StokDuzeltilecek))
                                            {
                                                varyantDto.VaryantStok = xmlAlan.StokDuzeltildi?.Trim() ?? "0";
                                            }
                                            else if (varyantStokMetni.Contains('-'))
                                            {
                                                varyantStokMetni = "0";
                                                varyantDto.VaryantStok = varyantStokMetni;
                                            }
                                            else
                                            {
                                                if (!string.IsNullOrEmpty(xmlAlan.OndalikAyracStok))
                                                {
                                                    int ayracIndex = varyantStokMetni.IndexOf(xmlAlan.OndalikAyracStok, StringComparison.Ordinal);
                                                    if (ayracIndex >= 0)
                                                    {
                                                        varyantStokMetni = varyantStokMetni.Substring(0, ayracIndex);
                                                    }
                                                    varyantStokMetni = new string(varyantStokMetni.Where(char.IsDigit).ToArray());
                                                }
                                                else
                                                {
                                                    varyantStokMetni = new string(varyantStokMetni.Where(char.IsDigit).ToArray());
                                                }
                                                if (string.IsNullOrEmpty(varyantStokMetni))
                                                {
                                                    varyantStokMetni = "0";
                                                }
                                                varyantDto.VaryantStok = varyantStokMetni;
                                                bool stokMinimumAltinda = false;
                                                // Minimum and correction work as for products. With
                                                // StokMinimum "2", a variant stock of "1" becomes
                                                // "0". With StokDuzeltilecek set, any stock other
                                                // than that exact value becomes "0".
                                                if (!string.IsNullOrEmpty(xmlAlan.StokMinimum))
                                                {
                                                    int stokDegeri = 0;
                                                    int stokMinimum = 0;
                                                    int.TryParse(varyantDto.VaryantStok, out stokDegeri);
                                                    int.TryParse(xmlAlan.StokMinimum, out stokMinimum);
                                                    if (stokDegeri <= stokMinimum)
                                                    {
                                                        varyantDto.VaryantStok = "0";
                                                        stokMinimumAltinda = true;
                                                    }
                                                }
                                                if (!stokMinimumAltinda && !string.IsNullOrEmpty(xmlAlan.StokDuzeltilecek))
                                                {
                                                    if (varyantDto.VaryantStok == xmlAlan.StokDuzeltilecek)
                                                    {
                                                        varyantDto.VaryantStok = xmlAlan.StokDuzeltildi;
                                                    }
                                                    else
                                                    {
                                                        varyantDto.VaryantStok = "0";
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    XElement varyantFiyatElement = null;
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantFiyat))
                                    {
                                        varyantFiyatElement = varyantElement.Element(xmlAlan.VaryantFiyat);
                                    }
                                    // Without its own price, a variant inherits the product's
                                    // final sale price, VAT included.
                                    if (varyantFiyatElement == null || string.IsNullOrWhiteSpace(varyantFiyatElement.Value))
                                    {
                                        varyantDto.VaryantFiyat = productDto.Fiyat;
                                    }
                                    else
                                    {
                                        string varyantFiyatMetni = varyantFiyatElement.Value.Trim();
                                        // Only a leading minus marks the variant price as
                                        // negative. A minus in the middle is dropped by the
                                        // filter, so "10-5" is read as 105.
                                        bool negatifMi = varyantFiyatMetni.StartsWith("-");
                                        string temizVaryantFiyat = new string(varyantFiyatMetni.Where((char c) => char.IsDigit(c) || c == '.' || c == ',').ToArray());
                                        char? ondalikAyrac = null;
                                        char? binlikAyrac = null;
                                        bool noktaVar = temizVaryantFiyat.Contains('.');
                                        bool virgulVar = temizVaryantFiyat.Contains(',');
                                        if (noktaVar && virgulVar)
                                        {
                                            if (temizVaryantFiyat.LastIndexOf('.') > temizVaryantFiyat.LastIndexOf(','))
                                            {
                                                ondalikAyrac = '.';
                                                binlikAyrac = ',';
                                            }
                                            else
                                            {
                                                ondalikAyrac = ',';
                                                binlikAyrac = '.';
                                            }
                                        }
                                        else if (virgulVar)
                                        {
                                            ondalikAyrac = ',';
                                        }
                                        else if (noktaVar)
                                        {
                                            ondalikAyrac = '.';
                                        }
                                        if (binlikAyrac.HasValue)
                                        {
                                            temizVaryantFiyat = temizVaryantFiyat.Replace(binlikAyrac.Value.ToString(), "");
                                        }
                                        if (ondalikAyrac.HasValue && ondalikAyrac != '.')
                                        {
                                            temizVaryantFiyat = temizVaryantFiyat.Replace(ondalikAyrac.Value.ToString(), ".");
                                        }
                                        // The sign is restored after cleanup, so "-1.250,00"
                                        // becomes "1250.00" and then "-1250.00". No VAT is applied
                                        // to a price read for a variant.
                                        if (negatifMi)
                                        {
                                            temizVaryantFiyat = "-" + temizVaryantFiyat;
                                        }
                                        try
                                        {
                                            // Unparsable text becomes 0 here rather than falling
                                            // back to the product price.
                                            if (!decimal.TryParse(temizVaryantFiyat, NumberStyles.Number, CultureInfo.InvariantCulture, out var varyantFiyat))
                                            {
                                                varyantFiyat = 0m;
                                            }
                                            // VaryantFiyatKontrol decides how the value is used
                                            // and is compared without regard to case. "Evet" keeps
                                            // it as an absolute price but raises negatives to 0.
                                            // "Hayır" treats it as a difference added to the
                                            // product price, so product 100.00 and variant "-15"
                                            // give 85.00. Any other value keeps the price as read,
                                            // negatives included.
                                            if (!string.IsNullOrEmpty(xmlAlan.VaryantFiyatKontrol))
                                            {
                                                // Fiyat was written with the F2 invariant format
                                                // above, and this parse reads it with the invariant
                                                // culture.
                                                decimal urunFiyati = decimal.Parse(productDto.Fiyat, CultureInfo.InvariantCulture);
                                                if (xmlAlan.VaryantFiyatKontrol.Equals("Evet", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    if (varyantFiyat < 0m)
                                                    {
                                                        varyantFiyat = 0m;
                                                    }
                                                }
                                                else if (xmlAlan.VaryantFiyatKontrol.Equals("Hayır", StringComparison.OrdinalIgnoreCase))
                                                {
                                                    varyantFiyat = urunFiyati + varyantFiyat;
                                                }
                                            }
                                            varyantDto.VaryantFiyat = varyantFiyat.ToString("F2", CultureInfo.InvariantCulture);
                                        }
                                        catch
                                        {
                                            // Any exception inside the block, for instance from
                                            // parsing the product price, makes the variant use the
                                            // product price.
                                            varyantDto.VaryantFiyat = productDto.Fiyat;
                                        }
                                    }
                                    // Variant images are searched inside the first element named
                                    // VaryantResimDugum within the variant. When that name is
                                    // unmapped or not found, the variant itself is searched.
                                    XElement varyantResimKapsami;
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantResimDugum))
                                    {
                                        varyantResimKapsami = varyantElement.Descendants(xmlAlan.VaryantResimDugum).FirstOrDefault();
                                        if (varyantResimKapsami == null)
                                        {
                                            varyantResimKapsami = varyantElement;
                                        }
                                    }
                                    else
                                    {
                                        varyantResimKapsami = varyantElement;
                                    }
                                    // Each slot reads only the first direct child with its name,
                                    // unlike product images. There is no scheme rewrite and no
                                    // deduplication, but the shared ResimOnEki prefix is still
                                    // added.
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantResim1))
                                    {
                                        XElement varyantResimElement = varyantResimKapsami.Element(xmlAlan.VaryantResim1);
                                        if (varyantResimElement != null)
                                        {
                                            string varyantResim = varyantResimElement.Value?.Trim();
                                            if (!string.IsNullOrEmpty(varyantResim))
                                            {
                                                varyantDto.VaryantResim1 = ((!string.IsNullOrEmpty(xmlAlan.ResimOnEki)) ? (xmlAlan.ResimOnEki + varyantResim) : varyantResim);
                                            }
                                        }
                                    }
                                    // Slots two to ten repeat the same lookup. A slot with no
                                    // value is left unassigned, and later images are not moved
                                    // down to fill it.
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantResim2))
                                    {
                                        XElement varyantResimElement = varyantResimKapsami.Element(xmlAlan.VaryantResim2);
                                        if (varyantResimElement != null)
                                        {
                                            string varyantResim = varyantResimElement.Value?.Trim();
                                            if (!string.IsNullOrEmpty(varyantResim))
                                            {
                                                varyantDto.VaryantResim2 = ((!string.IsNullOrEmpty(xmlAlan.ResimOnEki)) ? (xmlAlan.ResimOnEki + varyantResim) : varyantResim);
                                            }
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantResim3))
                                    {
                                        XElement varyantResimElement = varyantResimKapsami.Element(xmlAlan.VaryantResim3);
                                        if (varyantResimElement != null)
                                        {
                                            string varyantResim = varyantResimElement.Value?.Trim();
                                            if (!string.IsNullOrEmpty(varyantResim))
                                            {
                                                varyantDto.VaryantResim3 = ((!string.IsNullOrEmpty(xmlAlan.ResimOnEki)) ? (xmlAlan.ResimOnEki + varyantResim) : varyantResim);
                                            }
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantResim4))
                                    {
                                        XElement varyantResimElement = varyantResimKapsami.Element(xmlAlan.VaryantResim4);
                                        if (varyantResimElement != null)
                                        {
                                            string varyantResim = varyantResimElement.Value?.Trim();
                                            if (!string.IsNullOrEmpty(varyantResim))
                                            {
                                                varyantDto.VaryantResim4 = ((!string.IsNullOrEmpty(xmlAlan.ResimOnEki)) ? (xmlAlan.ResimOnEki + varyantResim) : varyantResim);
                                            }
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantResim5))
                                    {
                                        XElement varyantResimElement = varyantResimKapsami.Element(xmlAlan.VaryantResim5);
                                        if (varyantResimElement != null)
                                        {
                                            string varyantResim = varyantResimElement.Value?.Trim();
                                            if (!string.IsNullOrEmpty(varyantResim))
                                            {
                                                varyantDto.VaryantResim5 = ((!string.IsNullOrEmpty(xmlAlan.ResimOnEki)) ? (xmlAlan.ResimOnEki + varyantResim) : varyantResim);
                                            }
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantResim6))
                                    {
                                        XElement varyantResimElement = varyantResimKapsami.Element(xmlAlan.VaryantResim6);
                                        if (varyantResimElement != null)
                                        {
                                            string varyantResim = varyantResimElement.Value?.Trim();
                                            if (!string.IsNullOrEmpty(varyantResim))
                                            {
                                                varyantDto.VaryantResim6 = ((!string.IsNullOrEmpty(xmlAlan.ResimOnEki)) ? (xmlAlan.ResimOnEki + varyantResim) : varyantResim);
                                            }
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantResim7))
                                    {
                                        XElement varyantResimElement = varyantResimKapsami.Element(xmlAlan.VaryantResim7);
                                        if (varyantResimElement != null)
                                        {
                                            string varyantResim = varyantResimElement.Value?.Trim();
                                            if (!string.IsNullOrEmpty(varyantResim))
                                            {
                                                varyantDto.VaryantResim7 = ((!string.IsNullOrEmpty(xmlAlan.ResimOnEki)) ? (xmlAlan.ResimOnEki + varyantResim) : varyantResim);
                                            }
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantResim8))
                                    {
                                        XElement varyantResimElement = varyantResimKapsami.Element(xmlAlan.VaryantResim8);
                                        if (varyantResimElement != null)
                                        {
                                            string varyantResim = varyantResimElement.Value?.Trim();
                                            if (!string.IsNullOrEmpty(varyantResim))
                                            {
                                                varyantDto.VaryantResim8 = ((!string.IsNullOrEmpty(xmlAlan.ResimOnEki)) ? (xmlAlan.ResimOnEki + varyantResim) : varyantResim);
                                            }
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantResim9))
                                    {
                                        XElement varyantResimElement = varyantResimKapsami.Element(xmlAlan.VaryantResim9);
                                        if (varyantResimElement != null)
                                        {
                                            string varyantResim = varyantResimElement.Value?.Trim();
                                            if (!string.IsNullOrEmpty(varyantResim))
                                            {
                                                varyantDto.VaryantResim9 = ((!string.IsNullOrEmpty(xmlAlan.ResimOnEki)) ? (xmlAlan.ResimOnEki + varyantResim) : varyantResim);
                                            }
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantResim10))
                                    {
                                        XElement varyantResimElement = varyantResimKapsami.Element(xmlAlan.VaryantResim10);
                                        if (varyantResimElement != null)
                                        {
                                            string varyantResim = varyantResimElement.Value?.Trim();
                                            if (!string.IsNullOrEmpty(varyantResim))
                                            {
                                                varyantDto.VaryantResim10 = ((!string.IsNullOrEmpty(xmlAlan.ResimOnEki)) ? (xmlAlan.ResimOnEki + varyantResim) : varyantResim);
                                            }
                                        }
                                    }
                                    // The first option pair is looked up first as direct child
                                    // elements of the variant, and these four values are used when
                                    // a first title is found.
                                    string baslik1 = null;
                                    string deger1 = null;
                                    string baslik2 = null;
                                    string deger2 = null;
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantBasligi1))
                                    {
                                        XElement secenekElement = varyantElement.Element(xmlAlan.VaryantBasligi1);
                                        if (secenekElement != null && !string.IsNullOrEmpty(secenekElement.Value.Trim()))
                                        {
                                            baslik1 = secenekElement.Value.Trim();
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantDegeri1))
                                    {
                                        XElement secenekElement = varyantElement.Element(xmlAlan.VaryantDegeri1);
                                        if (secenekElement != null && !string.IsNullOrEmpty(secenekElement.Value.Trim()))
                                        {
                                            deger1 = secenekElement.Value.Trim();
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantBasligi2))
                                    {
                                        XElement secenekElement = varyantElement.Element(xmlAlan.VaryantBasligi2);
                                        if (secenekElement != null && !string.IsNullOrEmpty(secenekElement.Value.Trim()))
                                        {
                                            baslik2 = secenekElement.Value.Trim();
                                        }
                                    }
                                    if (!string.IsNullOrEmpty(xmlAlan.VaryantDegeri2))
                                    {
                                        XElement secenekElement = varyantElement.Element(xmlAlan.VaryantDegeri2);
                                        if (secenekElement != null && !string.IsNullOrEmpty(secenekElement.Value.Trim()))
                                        {
                                            deger2 = secenekElement.Value.Trim();
                                        }
                                    }
                                    // When the variant has no first option title of its own,
                                    // options are read from separate option elements instead. The
                                    // check looks only at baslik1, so in that case a value, second
                                    // title or second value found directly on the variant is not
                                    // used.
                                    if (string.IsNullOrEmpty(baslik1))
                                    {
                                        // Option elements are read only when their name is mapped
                                        // and differs from the variant element name. Otherwise a
                                        // variant without a direct title gets no options.
                                        if (!string.IsNullOrEmpty(xmlAlan.VaryantSecenekleri) && xmlAlan.VaryantSecenekleri != xmlAlan.VaryantDugum)
                                        {
                                            // Every descendant option element becomes one
                                            // SecenekDto, including an element whose four values
                                            // are all empty.
                                            foreach (XElement secenek in varyantElement.Descendants(xmlAlan.VaryantSecenekleri).ToList())
                                            {
                                                // For each title and value the attribute is tried
                                                // first and the child element second. Attribute
                                                // values are used untrimmed, while element values
                                                // are trimmed.
                                                string secenekBaslik1 = secenek.Attribute(xmlAlan.VaryantBasligi1)?.Value;
                                                if (string.IsNullOrEmpty(secenekBaslik1))
                                                {
                                                    XElement alanElement = secenek.Element(xmlAlan.VaryantBasligi1);
                                                    if (alanElement != null)
                                                    {
                                                        secenekBaslik1 = alanElement.Value.Trim();
                                                    }
                                                }
                                                string secenekDeger1 = secenek.Attribute(xmlAlan.VaryantDegeri1)?.Value;
                                                if (string.IsNullOrEmpty(secenekDeger1))
                                                {
                                                    XElement alanElement = secenek.Element(xmlAlan.VaryantDegeri1);
                                                    if (alanElement != null)
                                                    {
                                                        secenekDeger1 = alanElement.Value.Trim();
                                                    }
                                                }
                                                // The first value falls back to the option's whole
                                                // text. With VaryantBasligi1 "name" and
                                                // VaryantDegeri1 "value", an option element with
                                                // attribute name="Color" and text Red gives title
                                                // Color and value Red.
                                                if (string.IsNullOrEmpty(secenekDeger1))
                                                {
                                                    secenekDeger1 = secenek.Value.Trim();
                                                }
                                                // The second title and value have no text fallback.
                                                // They stay null or empty when neither an attribute
                                                // nor a child element supplies them.
                                                string secenekBaslik2 = secenek.Attribute(xmlAlan.VaryantBasligi2)?.Value;
                                                if (string.IsNullOrEmpty(secenekBaslik2))
                                                {
                                                    XElement alanElement = secenek.Element(xmlAlan.VaryantBasligi2);
                                                    if (alanElement != null)
                                                    {
                                                        secenekBaslik2 = alanElement.Value.Trim();
                                                    }
                                                }
                                                string secenekDeger2 = secenek.Attribute(xmlAlan.VaryantDegeri2)?.Value;
                                                if (string.IsNullOrEmpty(secenekDeger2))
                                                {
                                                    XElement alanElement = secenek.Element(xmlAlan.VaryantDegeri2);
                                                    if (alanElement != null)
                                                    {
                                                        secenekDeger2 = alanElement.Value.Trim();
                                                    }
                                                }
                                                Ana_form.SecenekDto secenekDto = new Ana_form.SecenekDto
                                                {
                                                    Baslik1 = secenekBaslik1,
                                                    Deger1 = secenekDeger1,
                                                    Baslik2 = secenekBaslik2,
                                                    Deger2 = secenekDeger2
                                                };
                                                varyantDto.Secenekler.Add(secenekDto);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // With a direct title, exactly one option is built from
                                        // the four direct values, even if the value is null, and
                                        // any option elements inside the variant are ignored.
                                        Ana_form.SecenekDto secenekDto = new Ana_form.SecenekDto
                                        {
                                            Baslik1 = baslik1,
                                            Deger1 = deger1,
                                            Baslik2 = baslik2,
                                            Deger2 = deger2
                                        };
                                        varyantDto.Secenekler.Add(secenekDto);
                                    }
                                    // The variant is added only after its options are complete, so
                                    // variants appear in document order.
                                    productDto.Varyants.Add(varyantDto);
                                }
                            }
                            // Every product element is added, even one without a code, name or
                            // price; no product is filtered out here.
                            urunler.Add(productDto);
                        }
                        while (reader.Read());
                    }
                }
                // This line is reached only after the scan finishes without an exception, so the
                // flag and the returned list are set together.
                okumaTamamlandi = true;
                // The completion message carries kaynakAdi, the only use of that parameter.
                UIThreadHelper.AppendTextSafe(_richTextBox, "[" + kaynakAdi + "] => XML okuma tamamlandı.\r\n");
                return urunler;
            }
            catch (Exception ex)
            {
                // Any exception ends the whole read, whether from the download, malformed XML or a
                // failed conversion. Products collected so far are discarded, the message is
                // logged, and null is returned with the flag still false.
                UIThreadHelper.AppendTextSafe(_richTextBox, "Xml Okunurken Hata Oluştu. Detay : " + ex.Message + Environment.NewLine);
                return null;
            }
            finally
            {
                // The client exists only on the HTTP path. For a file it is null, and the
                // conditional call does nothing.
                httpClient?.Dispose();
            }
        }
    }
}
