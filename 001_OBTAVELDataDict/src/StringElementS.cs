/*
 * Value type pairing a name string with a description; both start as null.
 */
namespace OBTAVEL.DataDict {
  public struct StringElementS {
    public string Name;
    public string Desc;
  }
} // namespace OBTAVEL.DataDict
