/*
 * Holds a cloud region, an access key pair and a sender address, each empty by default.
 */
namespace api.Models;

public class EmailSettings
{
   public string AwsRegion { get; set; } = string.Empty;
   public string AwsAccessKeyId { get; set; } = string.Empty;
   public string AwsSecretAccessKey { get; set; } = string.Empty;
   public string FromEmail { get; set; } = string.Empty;
}
