// Replacement for ProtoParserDotNet.FtpClient (outside code served nowhere): a plain FTP client that really uploads,
// over System.Net.FtpWebRequest. Folder names may use '\' or '/'.
using System;
using System.IO;
using System.Net;

namespace ProtoParserDotNet
{
    public class FtpClient
    {
        readonly string _host;
        readonly NetworkCredential _credentials;
        string _dir = "";

        public FtpClient(string host, string user, string password)
        {
            _host = host.Contains("://") ? host.TrimEnd('/') : "ftp://" + host.TrimEnd('/');
            _credentials = new NetworkCredential(user, password);
        }

        FtpWebRequest Request(string path, string method)
        {
            FtpWebRequest r = (FtpWebRequest)WebRequest.Create(_host + "/" + path);
            r.Method = method;
            r.Credentials = _credentials;
            r.UsePassive = true;
            return r;
        }

        static void Run(FtpWebRequest r) { using (r.GetResponse()) { } }

        static string Normalize(string dir) { return dir.Replace('\\', '/').Trim('/'); }

        string Combine(string dir) { return _dir.Length == 0 ? Normalize(dir) : _dir + "/" + Normalize(dir); }

        /// <summary>Checks the credentials by listing the root folder.</summary>
        public void Login() { Run(Request("", WebRequestMethods.Ftp.ListDirectory)); }

        /// <summary>Moves into a folder; throws when it does not exist.</summary>
        public void ChangeDir(string dir)
        {
            string path = Combine(dir);
            Run(Request(path + "/", WebRequestMethods.Ftp.ListDirectory));
            _dir = path;
        }

        /// <summary>Creates the folder and every missing folder above it.</summary>
        public void MakeDir(string dir)
        {
            string path = _dir;
            foreach (string part in Normalize(dir).Split('/'))
            {
                path = path.Length == 0 ? part : path + "/" + part;
                try { Run(Request(path, WebRequestMethods.Ftp.MakeDirectory)); }
                catch (WebException) { Run(Request(path + "/", WebRequestMethods.Ftp.ListDirectory)); }
            }
        }

        public void Upload(string localPath)
        {
            string name = Path.GetFileName(localPath.Replace('\\', '/'));
            FtpWebRequest r = Request(_dir.Length == 0 ? name : _dir + "/" + name, WebRequestMethods.Ftp.UploadFile);
            byte[] data = File.ReadAllBytes(localPath);
            r.ContentLength = data.Length;
            using (Stream s = r.GetRequestStream()) s.Write(data, 0, data.Length);
            Run(r);
        }

        public void Close() { _dir = ""; }
    }
}
