using System;

namespace ElreRo.Desktop.Views;

/// <summary>
/// A view that asks the shell to navigate somewhere.
/// </summary>
public interface INavigationSource
{
    /// <summary>
    /// The string argument names the navigation target the shell should go to.
    /// </summary>
    event Action<string> NavigationRequested;
}
