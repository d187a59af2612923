using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using DiskToolkit.Models;
using DiskToolkit.Services;

namespace DiskToolkit.Views;

/// <summary>
/// Results window listing matches grouped per containing folder.
/// </summary>
public partial class VersionResultsWindow : Window
{
}
