/*
 * User menu contract with a single Arrange method.
 */
namespace ObdeTec
{
    public interface IUserMenu
    {
        void Arrange();
    }
}
