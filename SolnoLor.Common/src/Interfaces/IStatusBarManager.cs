/*
 * Hides or shows the status bar.
 */
namespace SolnoLor.Common.Interfaces
{
    public interface IStatusBarManager
    {
        void HideStatusBar();

        void ShowStatusBar();
    }
}
