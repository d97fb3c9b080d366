namespace Seltator
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using Newtonsoft.Json.Linq;
    using Seltator.Properties;

    /// <summary>
    /// Plain HTTP calls to the LCA web service at the address in the settings (ServiceUrl). The
    /// endpoints and their replies are listed in the README under "The LCA service contract".
    /// An upload is known to the service by its file token, the name of the uploaded file.
    /// </summary>
    public static class Http
    {
        private static readonly HttpClient Client = new HttpClient();

        private static string securityToken = string.Empty;

        private static string originatingSystem = string.Empty;

        /// <summary>
        /// Keeps the security token and the originating system for the requests that follow.
        /// </summary>
        public static void SetSecurityToken(string token, string originatingsystem)
        {
            securityToken = token;
            originatingSystem = originatingsystem;
        }

        /// <summary>
        /// Returns the user with its access token and expiry, or null when the login is refused.
        /// </summary>
        public static User Login(string username, string password)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "username", username }, { "password", password } });
            var response = Client.PostAsync(Address("login"), form).Result;
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var reply = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            return new User { Token = (string)reply["token"], ExpiredDateTime = (DateTime)reply["expires"] };
        }

        /// <summary>
        /// Uploads the workbook at path under its file name. With wait, returns when the service
        /// has answered.
        /// </summary>
        public static void CallFileUpload(string path, bool wait, string pluginversion)
        {
            var upload = Client.PostAsync(Address("startCalculationRequest"), UploadForm(path, path, pluginversion));
            if (wait)
            {
                upload.Wait();
            }
        }

        /// <summary>
        /// Uploads the workbook at path under fileName and returns the service's reply.
        /// </summary>
        public static string startHttpTask(string path, string fileName, string revitversion, string pluginversion)
        {
            var response = Client.PostAsync(Address("startCalculationRequest"), UploadForm(path, fileName, pluginversion)).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// Returns the results workbook of the upload named fileName, or null when the service has
        /// none.
        /// </summary>
        public static Stream GetResultsHttpTask(string path, string fileName, string revitversion, string pluginversion)
        {
            var response = Client.GetAsync(Address("getCalculationResults?fileToken=" + Uri.EscapeDataString(NameOf(fileName)) + "&securityToken=" + Uri.EscapeDataString(securityToken))).Result;
            return response.IsSuccessStatusCode ? new MemoryStream(response.Content.ReadAsByteArrayAsync().Result) : null;
        }

        public static bool GetResourceLibrary(string filePath)
        {
            return Download("resourceLibrary", filePath);
        }

        public static bool RefreshMaterials(string filePath)
        {
            return Download("materials", filePath);
        }

        public static bool RefreshBenchmarks(string filePath)
        {
            return Download("benchmarks", filePath);
        }

        public static bool RefreshBenchmarks2(string filePath)
        {
            return Download("benchmarks2", filePath);
        }

        /// <summary>
        /// Returns the address of the material's LCA profile, or null for an unknown material.
        /// </summary>
        public static string GetMaterialLink(string matid, string pluginversion)
        {
            var response = Client.GetAsync(Address("materialLink?resourceId=" + Uri.EscapeDataString(matid))).Result;
            return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().Result : null;
        }

        private static string Address(string endpoint)
        {
            return Settings.Default.ServiceUrl.TrimEnd('/') + "/app/api/" + endpoint;
        }

        /// <summary>
        /// The file name of a path, whether its folders are separated by backslashes or slashes.
        /// </summary>
        private static string NameOf(string path)
        {
            return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        private static MultipartFormDataContent UploadForm(string path, string fileName, string pluginversion)
        {
            return new MultipartFormDataContent
            {
                { new ByteArrayContent(File.ReadAllBytes(path)), "importFile", NameOf(path) },
                { new StringContent(NameOf(fileName)), "fileToken" },
                { new StringContent(securityToken), "securityToken" },
                { new StringContent(originatingSystem), "originatingSystem" },
                { new StringContent(pluginversion), "pluginVersion" },
            };
        }

        private static bool Download(string name, string filePath)
        {
            var response = Client.GetAsync(Address("download/" + name + "?securityToken=" + Uri.EscapeDataString(securityToken))).Result;
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            File.WriteAllBytes(filePath, response.Content.ReadAsByteArrayAsync().Result);
            return true;
        }
    }
}
