// Stand-in for the CDF Logger Service client (Obrotro.Xaxd.CdfCapture.LoggerService.Client), the
// product's separate service that authorizes ETL capture and uploads the zipped files. Here the
// token is appSetting "LoggerService.Token" ("LOCAL" = keep files locally; none = not
// authorized), and "uploading" moves the files matching the pattern into the folder named by
// appSetting "LoggerService.UploadFolder".
using System;
using System.Configuration;
using System.IO;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.LoggerService.Client
{
    public sealed class LoggerServiceClient
    {
        private readonly string _folder;
        private readonly string _pattern;
        private readonly TraceModule _traceModule;

        public LoggerServiceClient(string folder, string pattern, TraceModule traceModule)
        {
            _folder = folder;
            _pattern = pattern;
            _traceModule = traceModule;
        }

        public static string ReadToken()
        {
            var token = ConfigurationManager.AppSettings["LoggerService.Token"];
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }

        /// <summary>
        /// The capture configuration the service hands out (its token), "LOCAL", or null.
        /// </summary>
        public string IsAuthorized()
        {
            return ReadToken();
        }

        /// <summary>
        /// Hands every finished file over for upload; false when nothing takes them.
        /// </summary>
        public bool NotifyNewFileForUpload()
        {
            var upload = ConfigurationManager.AppSettings["LoggerService.UploadFolder"];
            if (ReadToken() == null || string.IsNullOrEmpty(upload))
                return false;
            Directory.CreateDirectory(upload);
            foreach (var file in Directory.GetFiles(_folder, _pattern))
            {
                File.Move(file, Path.Combine(upload, Path.GetFileName(file)));
                _traceModule?.TraceInformation("LoggerServiceClient - Uploaded \"{0}\"", file);
            }
            return true;
        }
    }
}
