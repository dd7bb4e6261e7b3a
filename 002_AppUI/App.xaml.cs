using System.Windows;

namespace App.UI;

/// <summary>
/// The program's Application. It is not called App: a type named App inside namespace App.UI
/// would hide the App.* namespaces from every qualified name below App.UI (App.Annotation.…,
/// App.Core.…), including the generated Main.
/// </summary>
public partial class DesktopApp : Application
{
}
