using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace psClick.Tests
{
    /// <summary>
    /// Starts the stand-in Bot API server (stubs/TelegramServer) on a free port and points the
    /// library at it.
    /// </summary>
    public sealed class BotServer : IDisposable
    {
        readonly Process process;

        public BotServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelegramServer.exe"), port.ToString())
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            process.StandardOutput.ReadLine();
            psClickNative.TelegramInvoker.BaseUrl = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    public class TelegramTests : IClassFixture<BotServer>
    {
        [Fact]
        public void SendMessageDeliversTheText()
        {
            var answer = Telegram.SendMessage(new Dictionary<string, string> { ["chat_id"] = "1001", ["text"] = "Hello, bot" });

            Assert.StartsWith("{\"ok\":true,\"result\":{\"message_id\":", answer);
            Assert.Contains("\"chat\":{\"id\":1001}", answer);
            Assert.Contains("\"text\":\"Hello, bot\"", answer);
        }

        [Fact]
        public void SendMessageGivesBackTheErrorAnswer()
        {
            var answer = Telegram.SendMessage(new Dictionary<string, string> { ["chat_id"] = "1001", ["text"] = "" });

            Assert.Equal("{\"ok\":false,\"error_code\":400,\"description\":\"Bad Request: message text is empty\"}", answer);
        }

        [Fact]
        public void SendFileDeliversTheFileUnderItsType()
        {
            var body = new Dictionary<string, string> { ["chat_id"] = "2002" };

            var document = Telegram.SendFile(body, new MemoryStream(Encoding.UTF8.GetBytes("twelve bytes")), "notes.txt", Telegram.FileType.Document);
            var photo = Telegram.SendFile(body, new MemoryStream(new byte[300]), "shot.png", Telegram.FileType.Photo);

            Assert.Contains("\"chat\":{\"id\":2002}", document);
            Assert.Contains("\"document\":{\"file_name\":\"notes.txt\",\"file_size\":12}", document);
            Assert.Contains("\"photo\":{\"file_name\":\"shot.png\",\"file_size\":300}", photo);
        }
    }
}
