/*
 * Single-method contract. Each implementation decides what Reload does.
 */
namespace Models
{
    public interface IReloadable
    {
        void Reload();
    }
}
