/*
 * Holds one pending update as three strings: a product code, the value to apply, and a supplier.
 */
using Google.Apis.Drive.v3;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Opencart_Pazaryeri_Entegrasyonu.Services;
using System.Net.Http;
using System.Windows.Forms;


namespace Opencart_Pazaryeri_Entegrasyonu
{
    class UpdateRecord
    {
        public string urun_kodu { get; set; }
        public string guncellenecek_deger { get; set; }
        public string tedarikci { get; set; }
    }
}
