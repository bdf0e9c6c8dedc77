using System.Threading.Tasks;

namespace FaxAssistManager.Interfaces
{
    /// <summary>
    /// A view model that FaxWindow asks before it closes.
    /// </summary>
    public interface IViewModel
    {
        Task<bool> CanCloseWindow();
    }
}
