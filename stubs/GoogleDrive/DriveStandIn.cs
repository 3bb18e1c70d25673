// Stand-in for the Google Drive v3 client (Google.Apis.Drive.v3 is not served on NuGet).
// Only the members the app calls. Files are kept in a local folder: $DRIVE_STANDIN_DIR,
// else %APPDATA%/GoogleDriveStandIn. Each file is <id>.json (metadata) + <id>.bin (content).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Services;
using Google.Apis.Upload;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string MimeType { get; set; }
        public IList<string> Parents { get; set; }
        public DateTimeOffset? CreatedTimeDateTimeOffset { get; set; }
        public long? Size { get; set; }
    }

    public class FileList
    {
        public IList<File> Files { get; set; }
    }
}

namespace Google.Apis.Drive.v3
{
    using File = Google.Apis.Drive.v3.Data.File;

    public class DriveService
    {
        public DriveService() : this(new BaseClientService.Initializer()) { }
        /// <summary>
        /// The initializer is ignored here, so credentials and the application name have no effect;
        /// the real DriveService uses it to authenticate and send HTTP requests.
        /// </summary>
        public DriveService(BaseClientService.Initializer initializer)
        {
            Files = new FilesResource();
        }
        public FilesResource Files { get; }

        internal static string Klasor
        {
            get
            {
                var k = Environment.GetEnvironmentVariable("DRIVE_STANDIN_DIR");
                if (string.IsNullOrEmpty(k))
                    k = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GoogleDriveStandIn");
                Directory.CreateDirectory(k);
                return k;
            }
        }
    }

    public class FilesResource
    {
        public ListRequest List() => new ListRequest();
        public CreateRequest Create(File body) => new CreateRequest(body);
        public CreateMediaUpload Create(File body, Stream stream, string contentType) => new CreateMediaUpload(body, stream, contentType);
        public DeleteRequest Delete(string fileId) => new DeleteRequest(fileId);

        internal static File Kaydet(File body, Stream icerik)
        {
            var f = JsonConvert.DeserializeObject<File>(JsonConvert.SerializeObject(body));
            f.Id = Guid.NewGuid().ToString("N");
            f.CreatedTimeDateTimeOffset = f.CreatedTimeDateTimeOffset ?? DateTimeOffset.Now;
            using (var hedef = System.IO.File.Create(Path.Combine(DriveService.Klasor, f.Id + ".bin")))
                icerik?.CopyTo(hedef);
            f.Size = new FileInfo(Path.Combine(DriveService.Klasor, f.Id + ".bin")).Length;
            System.IO.File.WriteAllText(Path.Combine(DriveService.Klasor, f.Id + ".json"), JsonConvert.SerializeObject(f));
            return f;
        }

        public class ListRequest
        {
            public string Q { get; set; }
            public string Fields { get; set; }

            public Task<Data.FileList> ExecuteAsync(CancellationToken cancellationToken = default) => Task.FromResult(Execute());

            public Data.FileList Execute()
            {
                var hepsi = Directory.GetFiles(DriveService.Klasor, "*.json")
                    .Select(p => JsonConvert.DeserializeObject<File>(System.IO.File.ReadAllText(p)));
                // Supports the query terms the app sends: 'id' in parents, name='x', mimeType='x', trashed=false.
                foreach (var kosul in (Q ?? "").Split(new[] { " and " }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()))
                {
                    if (kosul.EndsWith(" in parents"))
                    {
                        var ebeveyn = kosul.Substring(0, kosul.Length - " in parents".Length).Trim('\'');
                        hepsi = hepsi.Where(f => f.Parents != null && f.Parents.Contains(ebeveyn));
                    }
                    else if (kosul.StartsWith("name="))
                        hepsi = hepsi.Where(f => f.Name == kosul.Substring(5).Trim('\''));
                    else if (kosul.StartsWith("mimeType="))
                        hepsi = hepsi.Where(f => f.MimeType == kosul.Substring(9).Trim('\''));
                }
                return new Data.FileList { Files = hepsi.ToList() };
            }
        }

        public class CreateRequest
        {
            private readonly File _body;
            internal CreateRequest(File body) { _body = body; }
            public string Fields { get; set; }
            public Task<File> ExecuteAsync(CancellationToken cancellationToken = default) => Task.FromResult(Kaydet(_body, null));
        }

        public class CreateMediaUpload
        {
            private readonly File _body;
            private readonly Stream _stream;
            /// <summary>
            /// The contentType argument is dropped here; the real upload sends it as the file's
            /// media type.
            /// </summary>
            internal CreateMediaUpload(File body, Stream stream, string contentType) { _body = body; _stream = stream; }
            public string Fields { get; set; }
            public File ResponseBody { get; private set; }

            public Task<IUploadProgress> UploadAsync(CancellationToken cancellationToken = default)
            {
                try
                {
                    ResponseBody = Kaydet(_body, _stream);
                    return Task.FromResult<IUploadProgress>(new Ilerleme(UploadStatus.Completed, null, ResponseBody.Size ?? 0));
                }
                catch (Exception ex)
                {
                    return Task.FromResult<IUploadProgress>(new Ilerleme(UploadStatus.Failed, ex, 0));
                }
            }
        }

        public class DeleteRequest
        {
            private readonly string _id;
            internal DeleteRequest(string id) { _id = id; }
            public Task<string> ExecuteAsync(CancellationToken cancellationToken = default)
            {
                var meta = Path.Combine(DriveService.Klasor, _id + ".json");
                // A missing id throws FileNotFoundException here, whereas the real client throws
                // GoogleApiException with a 404 status.
                if (!System.IO.File.Exists(meta)) throw new FileNotFoundException("File not found: " + _id);
                System.IO.File.Delete(meta);
                System.IO.File.Delete(Path.Combine(DriveService.Klasor, _id + ".bin"));
                return Task.FromResult("");
            }
        }

        private sealed class Ilerleme : IUploadProgress
        {
            public Ilerleme(UploadStatus durum, Exception hata, long gonderilen) { Status = durum; Exception = hata; BytesSent = gonderilen; }
            public UploadStatus Status { get; }
            public Exception Exception { get; }
            public long BytesSent { get; }
        }
    }
}
