/*
 * Data holds a single integer id and nothing else.
 */
namespace api.Models;

public class Data
{
   public int id { get; set; }
}
