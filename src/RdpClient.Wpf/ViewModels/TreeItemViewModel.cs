using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RdpClient.Core.Models;

namespace RdpClient.Wpf.ViewModels;

/// <summary>
/// One row of the connection tree, made from a <see cref="ConnectionTreeNode"/>. The tree is rebuilt from the store on every
/// change, so rows are thrown away often: the main window keeps expansion and selection by path and id and sets them again.
/// </summary>
public sealed class TreeItemViewModel : INotifyPropertyChanged
{
    private bool _isExpanded;
    private bool _isSelected;
    private string _insertMark = "";

    public TreeItemViewModel(ConnectionTreeNode node)
    {
        Name = node.Name;
        Path = node.Path;
        Connection = node.Connection;
        Children = new(node.Children.Select(child => new TreeItemViewModel(child)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The folder's name, or the connection's display name.</summary>
    public string Name { get; }

    /// <summary>A folder's full path ("Clients/Contoso"); for a connection, the folder it is in.</summary>
    public string Path { get; }

    public ConnectionEntry? Connection { get; }

    public bool IsFolder => Connection is null;

    public bool IsConnection => Connection is not null;

    public ObservableCollection<TreeItemViewModel> Children { get; }

    /// <summary>The row's icon: a folder, a remote desktop or a terminal.</summary>
    public string Glyph => Connection is null ? "\uE8B7" : Connection.Protocol == ConnectionProtocol.Ssh ? "\uE756" : "\uE7F4";

    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }

    /// <summary>Kept here rather than read from the TreeView, because a row inside a collapsed folder has no container.</summary>
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>Where a drag would drop: "" (nowhere), "Before", "After" or "Into"; the row style draws the line from it.</summary>
    public string InsertMark { get => _insertMark; set => Set(ref _insertMark, value); }

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
