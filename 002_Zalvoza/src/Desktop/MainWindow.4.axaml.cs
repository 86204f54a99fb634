/*
 * Forwards two click handlers to the parameterless FixTapped and LaunchTapped methods, ignoring
 * the sender and event arguments.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Zalvoza.Core;

namespace Zalvoza.Desktop;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    private void Fix_Click(object? s, RoutedEventArgs e) => FixTapped();
    /// <summary>
    /// Any control wired to this handler triggers LaunchTapped the same way.
    /// </summary>
    private void Launch_Click(object? s, RoutedEventArgs e) => LaunchTapped();
}
