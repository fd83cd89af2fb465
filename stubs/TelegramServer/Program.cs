// Stand-in for the Telegram Bot API server, which can't be reached from these machines. It listens on
// 127.0.0.1 on the port given on its command line, takes sendMessage (form-encoded) and sendDocument,
// sendPhoto, sendVideo and sendAudio (multipart), prints each message it takes, and answers JSON as
// the Bot API does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace TelegramServer
{
    class Program
    {
        static readonly Dictionary<string, int> lastMessageId = new Dictionary<string, int>();

        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                int status = 200;
                string answer;
                try
                {
                    answer = Handle(context.Request, ref status);
                }
                catch (Exception e)
                {
                    answer = BadRequest(ref status, e.Message);
                }
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static string Handle(HttpListenerRequest request, ref int status)
        {
            // Any text counts as the token here, whereas the Bot API answers 401 Unauthorized for
            // a token it does not know.
            var route = Regex.Match(request.RawUrl, "^/bot([^/]+)/send(Message|Document|Photo|Video|Audio)$");
            // Only POST with this exact method casing is routed here. The Bot API also takes GET
            // and matches method names case-insensitively.
            if (request.HttpMethod != "POST" || !route.Success)
            {
                status = 404;
                return "{\"ok\":false,\"error_code\":404,\"description\":\"Not Found\"}";
            }
            byte[] body;
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            string type = route.Groups[2].Value.ToLowerInvariant();
            var fields = new Dictionary<string, string>();
            string content;
            if (type == "message")
            {
                // Only a form-encoded body is read for sendMessage, whereas the Bot API also takes
                // the query string, JSON and multipart.
                var form = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body));
                foreach (string key in form.AllKeys)
                    if (key != null) fields[key] = form[key];
                if (!fields.TryGetValue("text", out var text) || text.Length == 0)
                    return BadRequest(ref status, "message text is empty");
                content = "\"text\":" + Quote(text);
            }
            else
            {
                // The file must be uploaded as a part here. The Bot API also accepts a file_id or
                // an HTTP URL as plain text in that field.
                var file = ReadMultipart(body, request.ContentType, type, fields);
                if (file == null)
                    return BadRequest(ref status, "there is no " + type + " in the request");
                content = "\"" + type + "\":{\"file_name\":" + Quote(file.Item1) + ",\"file_size\":" + file.Item2 + "}";
            }
            if (!fields.TryGetValue("chat_id", out var chat) || chat.Length == 0)
                return BadRequest(ref status, "chat_id is empty");

            int id;
            lock (lastMessageId)
            {
                lastMessageId.TryGetValue(chat, out id);
                lastMessageId[chat] = ++id;
            }
            string message = "{\"message_id\":" + id + ",\"chat\":{\"id\":" + (long.TryParse(chat, out _) ? chat : Quote(chat)) +
                "},\"date\":" + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "," + content + "}";
            Console.WriteLine("bot " + Uri.UnescapeDataString(route.Groups[1].Value) + " took " + message);
            return "{\"ok\":true,\"result\":" + message + "}";
        }

        /// <summary>
        /// Reads the fields of a multipart/form-data body and returns the name and size of the file
        /// part called fileField, or null when there is none.
        /// </summary>
        static Tuple<string, int> ReadMultipart(byte[] body, string contentType, string fileField, Dictionary<string, string> fields)
        {
            var boundary = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?");
            if (!boundary.Success) return null;
            var latin = Encoding.GetEncoding("ISO-8859-1");
            string text = latin.GetString(body);
            Tuple<string, int> file = null;
            foreach (string part in text.Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None))
            {
                int headersEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headersEnd < 0) continue;
                string headers = part.Substring(0, headersEnd);
                string value = part.Substring(headersEnd + 4);
                if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
                var name = Regex.Match(headers, "name=\"?([^\";\r\n]+)\"?");
                if (!name.Success) continue;
                var fileName = Regex.Match(headers, "filename=\"?([^\";\r\n]+)\"?");
                if (fileName.Success)
                {
                    if (name.Groups[1].Value == fileField)
                        file = Tuple.Create(Encoding.UTF8.GetString(latin.GetBytes(fileName.Groups[1].Value)), value.Length);
                }
                else
                    fields[name.Groups[1].Value] = Encoding.UTF8.GetString(latin.GetBytes(value));
            }
            return file;
        }

        static string BadRequest(ref int status, string description)
        {
            status = 400;
            return "{\"ok\":false,\"error_code\":400,\"description\":" + Quote("Bad Request: " + description) + "}";
        }

        static string Quote(string value)
        {
            var quoted = new StringBuilder("\"");
            foreach (char c in value)
            {
                if (c == '"' || c == '\\') quoted.Append('\\').Append(c);
                else if (c < ' ') quoted.AppendFormat("\\u{0:x4}", (int)c);
                else quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }
    }
}
