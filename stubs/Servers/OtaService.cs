// Stand-in for the OTA service (OTAService.asmx), "Servers.exe ota=<folder>[,<port>]": the SOAP methods DeviceManagement calls, over HTTP on 127.0.0.1:<port>, backed
// by a folder of CAB files (<App>.ARM920.CAB, a zip of the files wceload puts under \UserData\<App>\; the version offered is the
// assembly version of its <App>.exe). Every GET serves the folder's file of the same name (the CABs, whatever folder the URL
// names, and DeviceManagementWSLocation.txt, the server list GET_SRV fetches over HTTPS on 443). Prints "ota: ..." per request.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using OTA;

namespace Servers
{
    public class OtaService : IServer
    {
        const string Ns = "https://conv-rp.fenvilia.it/";
        string _folder;
        readonly HttpListener _listener = new HttpListener();
        // Per device: the applications it reported (name -> version)
        readonly Dictionary<string, Dictionary<string, string>> _devices = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Each request, one line ("GetLatestVersion Sample Service_Convergence", "GET Sample.ARM920.CAB", ...).</summary>
        public event Action<string> Request;

        public OtaService() { }

        public OtaService(string folder, int port) { Listen(folder, port); }

        public string Word { get { return "ota"; } }

        /// <summary>Options: the CAB folder, then ",port" (default 8090).</summary>
        public void Start(string options)
        {
            string[] o = options.Split(',');
            Listen(o[0], o.Length > 1 ? int.Parse(o[1]) : 8090);
            Start();
        }

        void Listen(string folder, int port)
        {
            _folder = folder;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Prefixes.Add("https://*:443/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(delegate ()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); } catch (Exception) { continue; }
                    try { Serve(ctx); }
                    catch (Exception e) { Print("error " + e.Message); ctx.Response.StatusCode = 500; ctx.Response.Close(); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { _listener.Close(); }

        void Print(string text)
        {
            Console.WriteLine("ota: " + text);
            Action<string> h = Request;
            if (h != null) h(text);
        }

        void Serve(HttpListenerContext ctx)
        {
            byte[] body;
            if (ctx.Request.HttpMethod == "GET")
            {
                string file = Path.Combine(_folder, Path.GetFileName(ctx.Request.Url.AbsolutePath));
                Print("GET " + ctx.Request.Url.AbsolutePath);
                if (!File.Exists(file)) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
                body = File.ReadAllBytes(file);
            }
            else
            {
                XmlDocument request = new XmlDocument();
                request.Load(ctx.Request.InputStream);
                XmlElement call = (XmlElement)request.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].FirstChild;
                Dictionary<string, string> args = new Dictionary<string, string>();
                foreach (XmlNode n in call.ChildNodes) args[n.LocalName] = n.InnerText;
                string result = Call(call.LocalName, args, ctx.Request.Url.GetLeftPart(UriPartial.Path));
                body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
                    + call.LocalName + "Response xmlns=\"" + Ns + "\">" + (result == null ? "" : "<" + call.LocalName + "Result>" + result + "</" + call.LocalName + "Result>")
                    + "</" + call.LocalName + "Response></soap:Body></soap:Envelope>");
                ctx.Response.ContentType = "text/xml; charset=utf-8";
            }
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        /// <summary>One SOAP method: the inner XML of its result, null for a void one.</summary>
        string Call(string method, Dictionary<string, string> a, string serviceUrl)
        {
            string credential;
            CryptorAccount account = a.TryGetValue("privateEncryptedCredential", out credential) ? new CryptorAccount(credential) : null;
            Dictionary<string, string> apps = null;
            if (account != null)
                lock (_devices) if (!_devices.TryGetValue(account.DeviceID, out apps)) _devices[account.DeviceID] = apps = new Dictionary<string, string>();
            switch (method)
            {
                case "RegisterMe":
                    CryptorAccount device = new CryptorAccount(a["genericEncryptedCredential"]);
                    Print("RegisterMe " + device.DeviceID);
                    return new CryptorAccount(device.DeviceID, "dm" + device.DeviceID, Guid.NewGuid().ToString("N").Substring(0, 12)).EncryptedAccount;
                case "GetApplicationList":
                    Print("GetApplicationList " + account.DeviceID + " " + a["pServiceProviderID"]);
                    StringBuilder list = new StringBuilder();
                    foreach (string cab in Directory.GetFiles(_folder, "*.CAB")) list.Append("<string>" + Path.GetFileName(cab).Split('.')[0] + "</string>");
                    return list.ToString();
                case "GetLatestVersion":
                    string app = a["pApplicationName"];
                    string version = CabVersion(app);
                    Print("GetLatestVersion " + account.DeviceID + " " + app + " " + a["pServiceProvider"] + " -> " + (version ?? "none"));
                    if (version == null) return "";
                    return "<Version>" + version + "</Version><ApplicationName>" + app + "</ApplicationName><UrlCAB>"
                        + serviceUrl.Substring(0, serviceUrl.LastIndexOf('/') + 1) + "cabs/" + app + ".ARM920.CAB</UrlCAB>";
                case "ValidateApplication":
                    bool isNew = bool.Parse(a["IsNewApp"]);
                    bool known;
                    lock (apps) { known = apps.ContainsKey(a["ApplicationName"]); apps[a["ApplicationName"]] = a["Version"]; }
                    Print("ValidateApplication " + account.DeviceID + " " + a["ApplicationName"] + " " + a["Version"] + (isNew ? " new" : " update"));
                    return (isNew ? !known : known) ? "true" : "false";
                case "DeleteAllApplication":
                    lock (apps) apps.Clear();
                    Print("DeleteAllApplication " + account.DeviceID);
                    return "true";
                case "SetStatusNocredential":
                    string[] lines = a["Msg"].Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    Print("SetStatusNocredential " + a["MacAddress"] + " " + lines.Length + " lines");
                    foreach (string line in lines) Console.WriteLine("ota-log " + a["MacAddress"] + ": " + line);
                    return null;
            }
            throw new NotSupportedException(method);
        }

        /// <summary>The assembly version of &lt;App&gt;.exe in the folder's &lt;App&gt;.ARM920.CAB, null without one.</summary>
        string CabVersion(string app)
        {
            string cab = Path.Combine(_folder, app + ".ARM920.CAB");
            if (!File.Exists(cab)) return null;
            string exe = Path.GetTempFileName();
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(cab)) zip.GetEntry(app + ".exe").ExtractToFile(exe, true);
                return AssemblyName.GetAssemblyName(exe).Version.ToString();
            }
            finally { File.Delete(exe); }
        }
    }
}
