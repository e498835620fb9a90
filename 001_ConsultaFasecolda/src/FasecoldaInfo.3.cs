using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace ConsultaFasecolda
{
    public partial class FasecoldaInfo
    {
      
    }
}
