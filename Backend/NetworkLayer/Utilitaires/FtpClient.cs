using System;
using System.IO;
using System.Net;
using Renci.SshNet;
using TemplateObjet;

namespace NetworkLayer.Utilitaires
{
    /// <summary>
    /// Sends files to the server of URL: ftp, ftps (over TLS), pftp and pftps (passive mode)
    /// through the proxy, when one is given; sftp over SSH. A remote name without a leading '/'
    /// is taken in the folder of URL.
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

        private SftpClient _Sftp;

        public VNWURL URL { get; set; }

        /// <summary>
        /// A file is sent under a temporary name, then renamed, so that no reader sees it half
        /// written.
        /// </summary>
        public bool TmpCSV { get; set; }

        private string RemotePath(string path)
        {
            return path.StartsWith("/") ? path : URL.Path.TrimEnd('/') + "/" + path;
        }

        private FtpWebRequest Request(string path, string method)
        {
            var uri = new UriBuilder("ftp", URL.Host, URL.Port > 0 ? URL.Port : 21, RemotePath(path)).Uri;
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
        private void Send(FtpWebRequest request)
        {
            using (request.GetResponse())
            {
            }
        }

        public void Login(ProgressTraitment traitment)
        {
            traitment.CancelCheck();
            if (URL.Protocol == "sftp")
            {
                _Sftp = new SftpClient(URL.Host, URL.Port > 0 ? URL.Port : 22, URL.User, URL.Password);
                _Sftp.Connect();
                _Sftp.ChangeDirectory(URL.Path);
            }
            else
                Send(Request(URL.Path, WebRequestMethods.Ftp.ListDirectory));
        }

        public void DeleteRemoteFile(ProgressTraitment traitment, string remotePath)
        {
            traitment.CancelCheck();
            if (_Sftp != null)
                _Sftp.DeleteFile(RemotePath(remotePath));
            else
                Send(Request(remotePath, WebRequestMethods.Ftp.DeleteFile));
        }

        public void Upload(ProgressTraitment traitment, string localPath, string remotePath)
        {
            var target = TmpCSV ? remotePath + ".tmp" : remotePath;
            using (var source = File.OpenRead(localPath))
            {
                Action<long> progress = sent => UploadProgress?.Invoke(this, new UploadProgressEventArgs() { PercentProgress = (int)(sent * 100 / Math.Max(1, source.Length)), RemoteFileName = remotePath });
                if (_Sftp != null)
                    _Sftp.UploadFile(source, RemotePath(target), sent => { traitment.CancelCheck(); progress((long)sent); });
                else
                {
                    var request = Request(target, WebRequestMethods.Ftp.UploadFile);
                    request.ContentLength = source.Length;
                    using (var stream = request.GetRequestStream())
                    {
                        var buffer = new byte[65536];
                        int read;
                        long sent = 0;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            traitment.CancelCheck();
                            stream.Write(buffer, 0, read);
                            sent += read;
                            progress(sent);
                        }
                    }
                    Send(request);
                }
            }
            if (TmpCSV)
            {
                if (_Sftp != null)
                    _Sftp.RenameFile(RemotePath(target), RemotePath(remotePath));
                else
                {
                    var rename = Request(target, WebRequestMethods.Ftp.Rename);
                    rename.RenameTo = Path.GetFileName(remotePath);
                    Send(rename);
                }
            }
        }

        /// <summary>
        /// Closes the connections the client kept open.
        /// </summary>
        public void Close()
        {
            if (_Sftp != null)
                _Sftp.Dispose();
            else if (URL != null)
                ServicePointManager.FindServicePoint(new UriBuilder("ftp", URL.Host, URL.Port > 0 ? URL.Port : 21).Uri).CloseConnectionGroup(_Group);
        }
    }
}
