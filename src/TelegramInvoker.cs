using System.Collections.Generic;
using System.Net.Http;

namespace psClickNative
{
    /// <summary>
    /// Sends Bot API requests over HTTP and returns the server's answer as text, an error answer
    /// too.
    /// </summary>
    public static class TelegramInvoker
    {
        /// <summary>
        /// Address of the Bot API server; requests go to BaseUrl/bot&lt;token&gt;/&lt;method&gt;.
        /// </summary>
        public static string BaseUrl = "https://api.telegram.org";

        public static string SendTgMessage(Dictionary<string, string> body, string token)
        {
            return Post("sendMessage", new FormUrlEncodedContent(body), token);
        }

        /// <summary>
        /// Adds the body's fields to the content that already holds the file part, and posts it
        /// to send&lt;Type&gt;: "photo" goes to sendPhoto.
        /// </summary>
        public static string SendTgFile(MultipartFormDataContent content, Dictionary<string, string> body, string type, string token)
        {
            foreach (var field in body)
                content.Add(new StringContent(field.Value), field.Key);
            return Post("send" + char.ToUpperInvariant(type[0]) + type.Substring(1), content, token);
        }

        private static string Post(string method, HttpContent content, string token)
        {
            using (var client = new HttpClient())
            using (content)
            using (var response = client.PostAsync(BaseUrl + "/bot" + token + "/" + method, content).Result)
                return response.Content.ReadAsStringAsync().Result;
        }
    }
}
