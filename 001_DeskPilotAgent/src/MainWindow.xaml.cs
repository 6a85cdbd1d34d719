using System.Windows;

namespace DeskPilot.Agent;

/// <summary>
/// The agent's window; its DataContext is the MainViewModel that App hands it.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
