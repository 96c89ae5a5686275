// Stand-in for the Google.Apis.Drive.v3 package (not served here): the Drive API v3 service and the
// files.list / files.create / files.update calls Cloud/Drive.cs makes, on the served Google.Apis
// request and resumable-upload classes, which do the HTTP work.
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;

namespace Google.Apis.Drive.v3
{
    public class DriveService : BaseClientService
    {
        public DriveService(BaseClientService.Initializer initializer) : base(initializer)
        {
            Files = new FilesResource(this);
        }

        public override IList<string> Features => Array.Empty<string>();

        public override string Name => "drive";

        public override string BaseUri => GetEffectiveUri(BaseUriOverride, "https://www.googleapis.com/drive/v3/");

        public override string BasePath => "drive/v3/";

        public override string BatchUri => GetEffectiveUri(null, "https://www.googleapis.com/batch/drive/v3");

        public override string BatchPath => "batch/drive/v3";

        /// <summary>OAuth 2.0 scopes of the Drive API.</summary>
        public class Scope
        {
            /// <summary>Files this app created or opened.</summary>
            public static string DriveFile = "https://www.googleapis.com/auth/drive.file";
        }

        public virtual FilesResource Files { get; }
    }

    /// <summary>A Drive request with the "fields" parameter every method takes.</summary>
    public abstract class DriveBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected DriveBaseServiceRequest(IClientService service) : base(service)
        {
        }

        /// <summary>Selects the fields of the response, e.g. "files(id,name)".</summary>
        [RequestParameter("fields", RequestParameterType.Query)]
        public virtual string Fields { get; set; }

        protected override void InitParameters()
        {
            base.InitParameters();
            AddQueryParameter("fields");
        }

        protected void AddQueryParameter(string name)
        {
            RequestParameters.Add(name, new Parameter { Name = name, IsRequired = false, ParameterType = "query" });
        }
    }

    public class FilesResource
    {
        private readonly IClientService _service;

        public FilesResource(IClientService service)
        {
            _service = service;
        }

        /// <summary>files.list: GET files.</summary>
        public virtual ListRequest List() => new ListRequest(_service);

        /// <summary>files.create without content (e.g. a folder): POST files.</summary>
        public virtual CreateRequest Create(Data.File body) => new CreateRequest(_service, body);

        /// <summary>files.create with content: resumable POST upload/drive/v3/files.</summary>
        public virtual CreateMediaUpload Create(Data.File body, Stream stream, string contentType) =>
            new CreateMediaUpload(_service, body, stream, contentType);

        /// <summary>files.update with new content: resumable PATCH upload/drive/v3/files/{fileId}.</summary>
        public virtual UpdateMediaUpload Update(Data.File body, string fileId, Stream stream, string contentType) =>
            new UpdateMediaUpload(_service, body, fileId, stream, contentType);

        public class ListRequest : DriveBaseServiceRequest<Data.FileList>
        {
            public ListRequest(IClientService service) : base(service)
            {
                InitParameters();
            }

            /// <summary>Search query, e.g. "name = 'x' and 'root' in parents and trashed = false".</summary>
            [RequestParameter("q", RequestParameterType.Query)]
            public virtual string Q { get; set; }

            /// <summary>Spaces to search: "drive", "appDataFolder".</summary>
            [RequestParameter("spaces", RequestParameterType.Query)]
            public virtual string Spaces { get; set; }

            public override string MethodName => "list";

            public override string HttpMethod => "GET";

            public override string RestPath => "files";

            protected override void InitParameters()
            {
                base.InitParameters();
                AddQueryParameter("q");
                AddQueryParameter("spaces");
            }
        }

        public class CreateRequest : DriveBaseServiceRequest<Data.File>
        {
            public CreateRequest(IClientService service, Data.File body) : base(service)
            {
                Body = body;
                InitParameters();
            }

            private Data.File Body { get; }

            protected override object GetBody() => Body;

            public override string MethodName => "create";

            public override string HttpMethod => "POST";

            public override string RestPath => "files";
        }

        public class CreateMediaUpload : ResumableUpload<Data.File, Data.File>
        {
            public CreateMediaUpload(IClientService service, Data.File body, Stream stream, string contentType)
                : base(service, "/upload/" + service.BasePath + "files", "POST", stream, contentType)
            {
                Body = body;
            }
        }

        public class UpdateMediaUpload : ResumableUpload<Data.File, Data.File>
        {
            public UpdateMediaUpload(IClientService service, Data.File body, string fileId, Stream stream, string contentType)
                : base(service, "/upload/" + service.BasePath + "files/{fileId}", "PATCH", stream, contentType)
            {
                Body = body;
                FileId = fileId;
            }

            [RequestParameter("fileId", RequestParameterType.Path)]
            public virtual string FileId { get; }
        }
    }
}
