/*
 * Empty class whose only member is a public constructor that does nothing.
 */
namespace melvania.sc.SurphBridge
{
  public class ScanWriterNBase
  {
    public ScanWriterNBase()
    {
    }
  }
}
