/*
 * The states that the window's main action button can show.
 */
namespace PriveRen.Launcher.GUI.Views;

public enum ActionOption
{
    Locked,
    Login,
    Install,
    Update,
    FileChecking,
    Downloading,
    Ready,
    Running,
    Resume
}
