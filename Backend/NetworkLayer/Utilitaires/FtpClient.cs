using System;
using System.IO;
using System.Net;
using TemplateObjet;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Sends files to the FTP server of URL: ftp, ftps (over TLS), pftp and pftps (passive
    /// mode); through the proxy, when one is given.
    /// </summary>
    public class FtpClient
    {
        public class UploadProgressEventArgs : EventArgs
        {
            public int PercentProgress;
            public string RemoteFileName;
        }

        public delegate void UploadProgressEventHandler(FtpClient client, UploadProgressEventArgs args);

        public event UploadProgressEventHandler UploadProgress;

        private readonly IWebProxy _Proxy;
        private readonly string _Group = Guid.NewGuid().ToString();

        public FtpClient(string proxy)
        {
            _Proxy = string.IsNullOrEmpty(proxy) ? null : new WebProxy(proxy);
        }

        public VNWURL URL { get; set; }

        private FtpWebRequest Request(string path, string method)
        {
            var uri = new UriBuilder("ftp", URL.Host, URL.Port > 0 ? URL.Port : 21, path.StartsWith("/") ? path : "/" + path).Uri;
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Credentials = new NetworkCredential(URL.User == "" ? "anonymous" : URL.User, URL.Password);
            request.EnableSsl = URL.Protocol.EndsWith("s");
            request.UsePassive = URL.Protocol.StartsWith("p");
            request.Proxy = _Proxy;
            request.ConnectionGroupName = _Group;
            return request;
        }

        /// <summary>
        /// Logs in and opens the folder of the URL; fails on wrong credentials or a missing folder.
        /// </summary>
        public void Login(ProgressTraitment traitment)
        {
            traitment.CancelCheck();
            using (Request(URL.Path, WebRequestMethods.Ftp.ListDirectory).GetResponse())
            {
            }
        }

        public void DeleteRemoteFile(ProgressTraitment traitment, string remotePath)
        {
            traitment.CancelCheck();
            using (Request(remotePath, WebRequestMethods.Ftp.DeleteFile).GetResponse())
            {
            }
        }

        public void Upload(ProgressTraitment traitment, string localPath, string remotePath)
        {
            var request = Request(remotePath, WebRequestMethods.Ftp.UploadFile);
            using (var source = File.OpenRead(localPath))
            {
                request.ContentLength = source.Length;
                using (var target = request.GetRequestStream())
                {
                    var buffer = new byte[65536];
                    int read;
                    long sent = 0;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        traitment.CancelCheck();
                        target.Write(buffer, 0, read);
                        sent += read;
                        UploadProgress?.Invoke(this, new UploadProgressEventArgs() { PercentProgress = (int)(sent * 100 / Math.Max(1, source.Length)), RemoteFileName = remotePath });
                    }
                }
            }
            using (request.GetResponse())
            {
            }
        }

        /// <summary>
        /// Closes the connections the client kept open.
        /// </summary>
        public void Close()
        {
            if (URL != null)
                ServicePointManager.FindServicePoint(new UriBuilder("ftp", URL.Host, URL.Port > 0 ? URL.Port : 21).Uri).CloseConnectionGroup(_Group);
        }
    }
}
