using Newtonsoft.Json;
using System.Net.Http;
using System.Windows.Forms;

namespace Opencart_Pazaryeri_Entegrasyonu
{
    public partial class Ana_form : Form
    {
         
    }
}
