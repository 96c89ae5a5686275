/*
 * Uploads files to Amazon S3 or an S3-compatible service, using the settings in
 * Statics.Conf.Cloud. UploadAsync checks the configuration, the source file and the destination,
 * then takes the Amazon path when the configured URL is empty or an amazonaws host, and the
 * generic path otherwise. Both paths build a new client per call, upload through TransferUtility,
 * set Failed, and turn AmazonS3Exception status codes into permanent or transient results through
 * IsPermanent. Authorise does a real upload of a small test file and saves the outcome in S3Valid,
 * which Configured reads and Reset clears.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using AlmeLio;
using AlmeLio.Utilities;
using CloudProvider = AlmeLio.Cloud.CloudBase;

namespace AlmeLio.Cloud
{
    public class S3 : CloudProvider, ICloudProviderAsync
    {
        /// <summary>
        /// Set true when an upload throws AmazonS3Exception and false after a successful upload;
        /// other exceptions leave it unchanged.
        /// </summary>
        public bool Failed { get; set; }

        public S3() : base("S3") { }
        public void Stop() { }

        public string AuthURL => "";

        /// <summary>
        /// Validates the stored settings by uploading a test file to "Agent/s3test.txt", blocking
        /// until the upload finishes; the three arguments are not read.
        /// </summary>
        public bool Authorise(string code, string username, string password)
        {
            var filePath = Statics.AppDataPath + "s3test.txt";
            if (!File.Exists(filePath)) File.WriteAllText(filePath, "Test upload");

            // CheckConfiguration is false because S3Valid may still be "no" before this test, and
            // UploadAsync would otherwise refuse at once.
            var res = UploadAsync(new UploadEntry { Provider = "s3", DestinationPath = "Agent", SourceFilename = filePath, DestinationFilename = "s3test.txt",
                CheckConfiguration = false }, CancellationToken.None).GetAwaiter().GetResult();
            Statics.Conf.Cloud.S3Valid = res.Success ? "yes" : "no";
            return res.Success;
        }

        public bool Configured => Statics.Conf.Cloud.S3Valid == "yes";

        public void Reset()
        {
            Statics.Conf.Cloud.S3Valid = "no";
        }

        /// <summary>True for failures that would fail the same way on every
        /// retry: bad credentials, missing bucket, malformed request.
        /// Throttles, timeouts and 5xx stay transient.</summary>
        public bool IsPermanent(Exception ex)
        {
            if (ex is AmazonS3Exception s3)
            {
                var sc = s3.StatusCode;
                return sc == System.Net.HttpStatusCode.BadRequest ||
                       sc == System.Net.HttpStatusCode.Forbidden ||
                       System.Net.HttpStatusCode.Unauthorized == sc ||
                       sc == System.Net.HttpStatusCode.NotFound ||
                       sc == System.Net.HttpStatusCode.MethodNotAllowed;
            }
            return false;
        }

        public async Task<UploadResult> UploadAsync(UploadEntry ue, CancellationToken ct)
        {
            // The configuration check comes before the try, so an unconfigured provider returns a
            // permanent result without touching the file system.
            if (!Configured && ue.CheckConfiguration)
            {
                return UploadResult.Permanent("cloudaddsettings");
            }

            try
            {
                if (!File.Exists(ue.SourceFilename))
                    return UploadResult.Permanent("filemissing");

                if (!TryNormalizeDestination(ue, out var destinationPath, out var destinationFilename, out var destError))
                    return UploadResult.Permanent(destError);

                // AddScheme runs first, so an empty URL stays empty and ClientIsAmazon sends it to
                // the Amazon path.
                var url = AddScheme(Statics.Conf.Cloud.S3URL);

                if (ClientIsAmazon(url))
                {
                    return await UploadAmazonAsync(ue, destinationPath, destinationFilename, ct).ConfigureAwait(false);
                }

                return await UploadGenericAsync(ue, url, destinationPath, destinationFilename, ct).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                // A non-S3 exception, such as an IO error or timeout, is always treated as
                // transient.
                return IsPermanent(e) ? UploadResult.Permanent(e.Message) : UploadResult.Transient(e.Message);
            }
        }

        private static bool ClientIsAmazon(string url) => string.IsNullOrEmpty(url) || url.IndexOf(".amazonaws.", StringComparison.OrdinalIgnoreCase) >= 0;

        private static string AddScheme(string url) => !string.IsNullOrWhiteSpace(url) && !url.Contains("://") ? "https://" + url : url;

        private async Task<UploadResult> UploadAmazonAsync(UploadEntry ue, string destinationPath, string destinationFilename, CancellationToken ct)
        {
            // The secret key is stored encrypted and is decrypted with the install's UniqueID for
            // each upload.
            var key = EncDec.DecryptData(Statics.Conf.Cloud.S3SecretKey, Statics.Conf.UniqueID);
            // Matches on SystemName such as "eu-west-1"; a blank or unknown name yields null,
            // which is reported as a permanent failure.
            var region = RegionEndpoint.EnumerableAllRegions
                .FirstOrDefault(p => p.SystemName == Statics.Conf.Cloud.S3Region);

            if (region == null)
            {
                return UploadResult.Permanent("Region " + Statics.Conf.Cloud.S3Region + " not found");
            }

            // Statics.Conf.Cloud.S3 is passed in the access key ID position of the client
            // constructor.
            using var s3Client = new AmazonS3Client(Statics.Conf.Cloud.S3, key, region);
            using var tu = new TransferUtility(s3Client);

            // Example: path "/Agent/" and file "a.mp4" give "Agent/a.mp4"; an empty path gives
            // "/a.mp4", and the outer Trim cuts it to "a.mp4".
            var destinationFullPath = (destinationPath.Trim('/') + "/" + destinationFilename).Trim('/');

            var metadata = new TransferUtilityUploadRequest
            {
                BucketName = Statics.Conf.Cloud.S3BucketName,
                FilePath = ue.SourceFilename,
                Key = destinationFullPath
            };

            try
            {
                await tu.UploadAsync(metadata, ct).ConfigureAwait(false);
                Logger.LogMessage("File uploaded to Amazon S3: " + destinationFullPath);
                Failed = false;
                return UploadResult.Ok();
            }
            catch (AmazonS3Exception ex)
            {
                Logger.LogException(ex);
                Failed = true;
                return IsPermanent(ex) ? UploadResult.Permanent(ex.Message) : UploadResult.Transient(ex.Message);
            }
        }

        private async Task<UploadResult> UploadGenericAsync(UploadEntry ue, string serviceUrl, string destinationPath, string destinationFilename, CancellationToken ct)
        {
            string secret = EncDec.DecryptData(Statics.Conf.Cloud.S3SecretKey, Statics.Conf.UniqueID);
            // The region is only used for signing here, so a blank setting falls back to
            // "us-east-1" instead of failing.
            string region = string.IsNullOrWhiteSpace(Statics.Conf.Cloud.S3Region) ? "us-east-1" : Statics.Conf.Cloud.S3Region;

            var cfg = new AmazonS3Config
            {
                ServiceURL = serviceUrl,
                AuthenticationRegion = region,
                // The default "virtual-hosted" addressing breaks localhost and many custom
                // providers, so we force path-style.
                ForcePathStyle = true,
                UseHttp = serviceUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase),
                ThrottleRetries = true,
            };

            // The first attempt, held in unsigned, signs the payload (unsignedPayload is false).
            var unsigned = await DoGenericAttemptAsync(cfg, false, ct).ConfigureAwait(false);

            if (unsigned.Success) return unsigned;

            // Phantom-content-hash signature mismatch. Retry once with unsigned payload
            // as a recovery path.
            if (string.Equals(unsigned.Error, "signature-mismatch", StringComparison.OrdinalIgnoreCase))
            {
                // Only one retry, with DisablePayloadSigning on; its result is returned as is,
                // even if it reports "signature-mismatch" again.
                return await DoGenericAttemptAsync(cfg, true, ct).ConfigureAwait(false);
            }

            return unsigned;

            // A local function, so it can reuse the decrypted secret, the destination and ue from
            // the enclosing call without passing them in.
            async Task<UploadResult> DoGenericAttemptAsync(AmazonS3Config config, bool unsignedPayload, CancellationToken token)
            {
                using var client = new AmazonS3Client(Statics.Conf.Cloud.S3, secret, config);
                using var transfer = new TransferUtility(client, new TransferUtilityConfig { ConcurrentServiceRequests = 4 });

                var destinationFullPath = (destinationPath.Trim('/') + "/" + destinationFilename).Trim('/');

                var request = new TransferUtilityUploadRequest
                {
                    BucketName = Statics.Conf.Cloud.S3BucketName,
                    FilePath = ue.SourceFilename,
                    Key = destinationFullPath,
                    DisablePayloadSigning = unsignedPayload
                };

                try
                {
                    await transfer.UploadAsync(request, token).ConfigureAwait(false);
                    Logger.LogMessage("File uploaded to S3: " + destinationFullPath);
                    Failed = false;
                    return UploadResult.Ok();
                }
                catch (AmazonS3Exception ex)
                {
                    Logger.LogException(ex);
                    Failed = true;
                    // A message that mentions the x-amz-content-sha256 header, or the
                    // SignatureDoesNotMatch error code, is turned into the "signature-mismatch"
                    // marker that the caller checks before retrying.
                    if ((ex.Message?.IndexOf("x-amz-content-sha256", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                        string.Equals(ex.ErrorCode, "SignatureDoesNotMatch", StringComparison.OrdinalIgnoreCase))
                    {
                        return UploadResult.Transient("signature-mismatch");
                    }
                    return IsPermanent(ex) ? UploadResult.Permanent(ex.Message) : UploadResult.Transient(ex.Message);
                }
            }
        }
    }
}
