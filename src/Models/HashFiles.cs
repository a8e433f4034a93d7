/*
 * HashFiles holds one integer Id property and nothing else.
 */
namespace api.Models;

public class HashFiles
{
   public int Id{ get; set; }
}
