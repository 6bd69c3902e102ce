using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using BrineLix.Data;

namespace BrineLix.Tests
{
    /// <summary>
    /// Starts a stand-in of stubs/ (python3) on a free loopback port for one test class and points
    /// the program's settings at it through Db.SaveSetting, as a user would on the settings page.
    /// </summary>
    public class StubProcess : IDisposable
    {
        readonly Process proc;
        public readonly int Port;
        public string Base { get { return "http://127.0.0.1:" + Port; } }

        public StubProcess(string script, string args)
        {
            Port = FreePort();
            proc = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(RepoRoot, script) + "\" --port " + Port + " " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            proc.OutputDataReceived += (s, e) => { }; proc.ErrorDataReceived += (s, e) => { };
            proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception(script + " did not start");
        }

        public static string RepoRoot
        {
            get
            {
                var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (d != null && !File.Exists(Path.Combine(d.FullName, "BrineLix.csproj"))) d = d.Parent;
                return d.FullName;
            }
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }

        /// <summary>Calls a control route of the stand-in and returns its JSON answer.</summary>
        public Dictionary<string, object> Control(string path, string json = null)
        {
            using (var w = new WebClient { Encoding = Encoding.UTF8 })
            {
                w.Headers[HttpRequestHeader.ContentType] = "application/json";
                string r = json == null ? w.DownloadString(Base + path) : w.UploadString(Base + path, json);
                return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(r);
            }
        }

        /// <summary>What the stand-in has received (each message as its JSON object).</summary>
        public List<Dictionary<string, object>> Messages()
        {
            return ((object[])Control("/_control/messages")["messages"]).Cast<Dictionary<string, object>>().ToList();
        }

        public void Dispose() { try { proc.Kill(); } catch { } }
    }

    /// <summary>The WhatsApp gateway stand-in, set as the program's gateway.</summary>
    public class Gateway : StubProcess
    {
        public const string Key = "test-key";

        public Gateway() : base("stubs/gateway/gateway.py", "--key " + Key + " --refuse 9647700000009")
        {
            new TestDb();
            Db.SaveSetting("SendUrl", Base + "/send");
            Db.SaveSetting("ImageUrl", "");
            Db.SaveSetting("StatusUrl", Base + "/status");
            Db.SaveSetting("QrUrl", Base + "/qr");
            Db.SaveSetting("LogoutUrl", Base + "/logout");
            Db.SaveSetting("ApiKey", Key);
            Db.ReloadSettings();
        }
    }

    /// <summary>The SMS phone app stand-in, set as the program's SMS device.</summary>
    public class SmsPhone : StubProcess
    {
        public SmsPhone() : base("stubs/sms/sms.py", "--code 1234")
        {
            new TestDb();
            Db.SaveSetting("SmsHost", "127.0.0.1:" + Port);
            Db.SaveSetting("SmsCode", "1234");
            Db.ReloadSettings();
        }
    }
}
