// Stand-in for the Amazon SES client (AWSSDK.SimpleEmail is not served here; AWSSDK.Core gives
// RegionEndpoint). It delivers each raw message by writing its bytes to <MessageId>.eml in the
// folder named by the setting SES_OUTBOX, or in a folder under the temp folder when that is unset.
using Amazon.SimpleEmail.Model;

namespace Amazon.SimpleEmail
{
    public class AmazonSimpleEmailServiceConfig
    {
        public RegionEndpoint? RegionEndpoint { get; set; }
    }

    public class AmazonSimpleEmailServiceClient : IDisposable
    {
        public AmazonSimpleEmailServiceClient(string awsAccessKeyId, string awsSecretAccessKey, AmazonSimpleEmailServiceConfig config)
        {
        }

        public async Task<SendRawEmailResponse> SendRawEmailAsync(SendRawEmailRequest request, CancellationToken cancellationToken = default)
        {
            string? outbox = Environment.GetEnvironmentVariable("SES_OUTBOX");
            if (string.IsNullOrEmpty(outbox))
            {
                outbox = Path.Combine(Path.GetTempPath(), "ses-outbox");
            }
            Directory.CreateDirectory(outbox);

            var response = new SendRawEmailResponse { MessageId = Guid.NewGuid().ToString() };
            await File.WriteAllBytesAsync(Path.Combine(outbox, response.MessageId + ".eml"), request.RawMessage.Data.ToArray(), cancellationToken);
            return response;
        }

        public void Dispose()
        {
        }
    }
}

namespace Amazon.SimpleEmail.Model
{
    public class SendRawEmailRequest
    {
        public RawMessage RawMessage { get; set; } = new();
    }

    public class RawMessage
    {
        public MemoryStream Data { get; set; } = new();
    }

    public class SendRawEmailResponse
    {
        public string MessageId { get; set; } = string.Empty;
    }
}
