using Avalonia.Controls;
using DiskToolkit.Helpers;
using DiskToolkit.Models;
using DiskToolkit.Services;
using DiskToolkit.ViewModels;

namespace DiskToolkit.Views
{
    public partial class VersionResultsWindow : Window
    {
        public VersionResultsWindow(VersionCheckResult result)
        {
            // The XAML's compiled bindings expect a VersionResultsViewModel as its data context. It is
            // set first, because InitializeComponent builds the matrix from it.
            DataContext = new VersionResultsViewModel(result);
            InitializeComponent();
        }
    }
}
