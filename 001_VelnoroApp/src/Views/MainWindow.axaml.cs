using Avalonia.Controls;
using Velnoro.App.Editor;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

public partial class MainWindow : Window
{
}
