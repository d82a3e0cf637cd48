/*
 * Builds the window from its XAML and binds it to a fresh MainViewModel.
 */
using System.Windows;
using PSUI.ViewModels;

namespace PSUI.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow() {
            InitializeComponent();
            DataContext = new MainViewModel();
        }
    }
}
