using IxnoRen.Models;
using IxnoRen.Protocol;
using IxnoRen.Services;
using System.Windows;
using System.Windows.Controls;

namespace IxnoRen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Kinds of node in the room, group and lamp tree; Unassigned holds lamps outside any group.
    /// </summary>
    private enum HierarchyNodeKind
    {
        Room,
        Group,
        Lamp,
        Unassigned
    }
}
