/*
 * Declares one operation: opening a script from a path, with a boolean result.
 */
namespace PSUI.ViewModels
{
    public interface IScriptHolder
    {
        bool OpenScript(string path);
    }
}
