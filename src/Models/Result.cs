/*
 * One scan match: the matched file's name and its full path.
 */
namespace api.Models;

public class Result
{
   public string FileName { get; set; } = string.Empty;
   public string FilePath { get; set; } = string.Empty;
}
