using Newtonsoft.Json;
using static albeBex.Net.Http.albeBexWebRequest;

namespace albeBex.Net.Http
{
}
