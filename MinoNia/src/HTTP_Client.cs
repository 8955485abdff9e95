/*
 * Asks a remote API for a numeric access value tied to a serial number. MakeAccess sends a GET to
 * "api/MakeAccess/{sn}" under SemiConstants.RemoteAPIRoot, reads the JSON body into
 * MakeAccessResponse and parses its rtval string as UInt32.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TorvevanLib;

namespace MinoNia
{
    public class HTTP_Client
    {
        public class MakeAccessResponse
        {
            public string rtval { get; set; }
        }

        /// <summary>
        /// One HttpClient is reused for every call made through this instance.
        /// </summary>
        HttpClient myHttpClient = new HttpClient();

        public HTTP_Client()
        {
        }

        public async Task<UInt32> MakeAccess(string sn)
        {
            string url = SemiConstants.RemoteAPIRoot;

            // The base address is set only on the first call, while it is still null.
            if (myHttpClient.BaseAddress == null)
                myHttpClient.BaseAddress = new Uri(url);
            HttpResponseMessage response = await myHttpClient.GetAsync("api/MakeAccess/" + sn);
            if (response.IsSuccessStatusCode)
            {
                var resp = await response.Content.ReadAsStringAsync();
                MakeAccessResponse res = JsonConvert.DeserializeObject<MakeAccessResponse>(resp);

                // UInt32.Parse throws if rtval is missing, negative or not a number.
                return UInt32.Parse(res.rtval);
            }
            else
            {
                // Any non-success status code becomes a generic exception for the caller to
                // handle.
                throw new Exception("Error while MakeAccess();");
            }
        }

    }
}
