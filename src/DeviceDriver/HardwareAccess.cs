/*
 * Keeps the outside systems, read as a JSON array from the settings, and gives each one HTTP
 * client for plain posts and one for web service calls; callers find a system by name and post
 * through its clients. ProgramDataInit must run before ArchivesInit, and until ArchivesInit runs
 * the client properties are null. Every post goes through HttpPost: UTF-8 body, 10-second timeout,
 * reply read as UTF-8, and no exception is caught there, so errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Bridedex.obroMex.Common;
using Bridedex.obroMex.JalbeTix;
using Newtonsoft.Json;

namespace Bridedex.obroMex.DeviceDriver
{
    /// <summary>
    /// The outside systems the plant talks to (settings element HardwareAccess), by name.
    /// </summary>
    public class HardwareAccessHelper
    {
        private static readonly HardwareAccessHelper instance = new HardwareAccessHelper();
        private List<HardwareAccessObject> objects = new List<HardwareAccessObject>();

        public static HardwareAccessHelper Instance
        {
            get { return instance; }
        }

        public void Initialize()
        {
            objects = new List<HardwareAccessObject>();
        }

        /// <summary>
        /// Reads the hardware access objects from the settings.
        /// </summary>
        public void ProgramDataInit()
        {
            string json = XmlHelper.GetElementValue("HardwareAccess");
            // A missing or empty element gives an empty list rather than a parse error.
            objects = string.IsNullOrEmpty(json) ? new List<HardwareAccessObject>() : JsonConvert.DeserializeObject<List<HardwareAccessObject>>(json);
        }

        /// <summary>
        /// Gives each object its clients.
        /// </summary>
        public void ArchivesInit()
        {
            foreach (var hao in objects)
            {
                // Calling this again replaces the clients; they hold only an address, no open
                // connection.
                hao._WebApiClientInstance = new WebApiClient { WebApiUrl = hao.WebApiUrl };
                hao._WebServiceInstance = new WebServiceClient { Url = hao.WebUrl };
            }
            CMMLog.Info("hardware access objects: " + string.Join(",", objects.Select(a => a.Name)));
        }

        public HardwareAccessObject GetEquipmentsHAO(string name)
        {
            // Exact, case-sensitive name; null when none matches, which TSHelper checks; the first
            // one wins on duplicates.
            return objects.FirstOrDefault(a => a.Name == name);
        }
    }

    public class HardwareAccessObject
    {
        public string Name { get; set; }
        public string WebUrl { get; set; }
        public string WebApiUrl { get; set; }
        /// <summary>
        /// Kept out of JSON so the settings text cannot set the clients.
        /// </summary>
        [JsonIgnore]
        public WebApiClient _WebApiClientInstance { get; set; }
        [JsonIgnore]
        public WebServiceClient _WebServiceInstance { get; set; }
    }

    public class WebApiClient
    {
        public string WebApiUrl { get; set; }

        public string GetWebRequest(string url, string contentType)
        {
            // Sends a POST with an empty body.
            return GetWebRequest(url, "", contentType);
        }

        /// <summary>
        /// Posts data and returns the reply text.
        /// </summary>
        public string GetWebRequest(string url, string data, string contentType)
        {
            // Posts to url as given; the caller builds the full address.
            return HttpPost.Send(url, data, contentType);
        }
    }

    /// <summary>
    /// Calls a method of a web service over HTTP: POST {Url}{method} with the arguments as a
    /// JSON array; the reply text is returned.
    /// </summary>
    public class WebServiceClient
    {
        public string Url { get; set; }

        public object Invoke(string methodName, object[] args)
        {
            // The method name is appended to Url with no separator, so Url must end with whatever
            // the service expects; args become a JSON array, e.g. ["T1_1",2,1] for GoToAGV.
            return HttpPost.Send(Url + methodName, JsonConvert.SerializeObject(args), "application/json");
        }
    }

    internal static class HttpPost
    {
        internal static string Send(string url, string data, string contentType)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Timeout = 10000;
            byte[] body = Encoding.UTF8.GetBytes(data ?? "");
            // The length counts UTF-8 bytes, not characters, and null data is sent as an empty
            // body.
            request.ContentLength = body.Length;
            using (var stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
