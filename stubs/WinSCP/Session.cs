// Stand-in for the WinSCP .NET library: no registry here serves it, and its engine is a Windows program.
// It holds only the members ExportInstacart calls and does the real transfer:
// FTP through .NET's FtpWebRequest, SFTP through SSH.NET. HostName may carry ":port".
// SshHostKeyFingerprint takes the SHA-256 form, "ssh-ed25519 255 <base64>"; a host with another key is refused.
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace WinSCP
{
    public enum Protocol { Sftp, Ftp }

    public class SessionOptions
    {
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public Protocol Protocol { get; set; }
        public string SshHostKeyFingerprint { get; set; }
    }

    public class TransferOperationResult
    {
        public List<Exception> Failures { get; } = new List<Exception>();
        public bool IsSuccess => Failures.Count == 0;
    }

    public class Session : IDisposable
    {
        private SessionOptions _options;
        private SftpClient _sftp;

        //connects and logs in; throws when it can't
        public void Open( SessionOptions options ) {
            _options = options;
            if( options.Protocol == Protocol.Sftp ) {
                var host = options.HostName.Split( ':' );
                _sftp = new SftpClient( host[ 0 ], host.Length > 1 ? int.Parse( host[ 1 ] ) : 22, options.UserName, options.Password );
                _sftp.HostKeyReceived += ( s, e ) => e.CanTrust = options.SshHostKeyFingerprint?.Split( ' ' ).Last().TrimEnd( '=' ) == e.FingerPrintSHA256;
                _sftp.Connect();
            } else
                Request( "", WebRequestMethods.Ftp.PrintWorkingDirectory ).GetResponse().Dispose();
        }

        //uploads a file; with remove, deletes the local file once it is uploaded
        public TransferOperationResult PutFiles( string localPath, string remotePath, bool remove ) {
            var result = new TransferOperationResult();
            try {
                using( var local = File.OpenRead( localPath ) ) {
                    if( _sftp != null )
                        _sftp.UploadFile( local, remotePath );
                    else {
                        var request = Request( remotePath, WebRequestMethods.Ftp.UploadFile );
                        using( var remote = request.GetRequestStream() )
                            local.CopyTo( remote );
                        request.GetResponse().Dispose();
                    }
                }
                if( remove )
                    File.Delete( localPath );
            } catch( Exception ex ) {
                result.Failures.Add( ex );
            }
            return result;
        }

        private FtpWebRequest Request( string path, string method ) {
            var request = (FtpWebRequest)WebRequest.Create( $"ftp://{_options.HostName}/{path.TrimStart( '/' )}" );
            request.Method = method;
            request.Credentials = new NetworkCredential( _options.UserName, _options.Password );
            return request;
        }

        public void Dispose() {
            _sftp?.Dispose();
        }
    }
}
