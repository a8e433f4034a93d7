/*
 * FileRequest carries one string, Value, which defaults to empty when omitted.
 */
namespace api.Models;

public class FileRequest
{
   public string Value { get; set; } = string.Empty;
}
