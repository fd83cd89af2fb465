/*
 * Sends Telegram messages and files through psClickNative.TelegramInvoker, passing the class-wide
 * bot_token with every call. SendFile wraps the stream in one multipart form-data part whose field
 * name is the type argument, normally a FileType string, and passes the body dictionary
 * separately.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;

namespace psClick
{
    public class Telegram
    {
        /// <summary>
        /// Shared by both send methods, so every request goes out under this one token.
        /// </summary>
        private static readonly string bot_token = "<BOT_TOKEN>";

        public static string SendMessage(Dictionary<string, string> body)
        {
            return psClickNative.TelegramInvoker.SendTgMessage(body, bot_token);
        }

        public static string SendFile(Dictionary<string, string> body, Stream fileStream, string fileName, string type)
        {
            var fileContent = new ContentDispositionHeaderValue("form-data")
            {
                Name = type,
                FileName = fileName
            };

            var stream = new StreamContent(fileStream);
            stream.Headers.ContentDisposition = fileContent;

            // Only the file part goes into the multipart content; the other fields travel in body.
            var content = new MultipartFormDataContent();
            content.Add(stream);

            return psClickNative.TelegramInvoker.SendTgFile(content, body, type, bot_token);
        }

        public class FileType
        {
            public static string Document = "document";
            public static string Photo = "photo";
            public static string Video = "video";
            public static string Audio = "audio";
        }
    }
}
