/*
 * Contract for app actions: shutdown, elevated relaunch, opening URLs, launching installers.
 */
namespace Tellario.Core.UI;

public interface IAppControl
{
    void Shutdown();
    bool RelaunchElevated(string arguments);
    bool IsAdministrator { get; }
    void OpenUrl(string url);
    void LaunchInstaller(string path);
}
