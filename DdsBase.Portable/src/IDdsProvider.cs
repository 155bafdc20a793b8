/*
 * Declares the factory interface DdsProvider implements to hand out IDdsBase instances.
 */
namespace DdsBase.Portable
{
  public interface IDdsProvider
  {
    IDdsBase GetDdsBase();
  }
}
