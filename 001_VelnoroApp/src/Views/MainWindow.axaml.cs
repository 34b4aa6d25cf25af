using Avalonia.Controls;
using Velnoro.App.ViewModels;

namespace Velnoro.App.Views;

public partial class MainWindow : Window
{
}
