/*
 * Loads a model from a path asynchronously and returns an IntPtr.
 */
using System.Threading.Tasks;

namespace DallaNo.ViewModels
{
    interface iMainWindowVM
    {
        Task<System.IntPtr> loadModel(string path);
    }
}
