/*
 * Builds and maintains a WPF tree of rooms, groups and lamps and reacts to selections made in it.
 * RefreshHierarchyTree computes a text signature of everything the tree depends on and rebuilds
 * only when that signature changes or a rebuild is forced. Before rebuilding it records which
 * nodes are expanded and which node is selected, using key strings kept in each item's ToolTip,
 * and restores both afterwards. Each item carries a HierarchyNodeInfo in its Tag, which the
 * selection handler reads to sync the lamp list and group box, refresh the detail and control
 * displays, and possibly auto-connect to the chosen lamp or group.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxnoRen.Models;
using System.Linq;

namespace IxnoRen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Joins with '#' one part for demo mode, the room list and the connection state, then one part
    /// per group and per lamp. Groups and lamps are sorted first, so the enumeration order does not
    /// change the result. For example, a group Küche in room EG with lamps B and A and master A
    /// yields "G:EG:Küche:A,B:MASTER=A". Lamp type and power are included even though the tree does
    /// not show them, so changes to them also force a rebuild.
    /// </summary>
    private string BuildHierarchySignature()
    {
        // Runs first so that _hierarchyState is only read after EnsureHierarchyState has run.
        EnsureHierarchyState();

        var parts = new List<string>
        {
            _demoMode ? "DEMO" : "REAL",
            string.Join("|", _hierarchyState.Rooms),
            "CONNECTED:" + NormalizeAddress(_connectedLampAddress ?? string.Empty),
            "MULTI_CONNECTED:" + string.Join(",", _multiConnectedLampAddresses.OrderBy(a => a, StringComparer.OrdinalIgnoreCase))
        };

        foreach (var group in GetActiveGroups().OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Reads GroupRooms directly, so an unmapped group contributes an empty room here
            // rather than GetRoomForGroup's first-room fallback.
            var room = _hierarchyState.GroupRooms.TryGetValue(group.Name, out var currentRoom)
                ? currentRoom
                : string.Empty;

            var lampAddresses = string.Join(",", group.LampAddresses
                .Select(NormalizeAddress)
                .OrderBy(a => a, StringComparer.OrdinalIgnoreCase));

            var masterAddress = GetMasterLampAddress(group) ?? string.Empty;

            parts.Add($"G:{room}:{group.Name}:{lampAddresses}:MASTER={masterAddress}");
        }

        // RSSI is part of each lamp entry, so any signal-strength change alone causes a full
        // rebuild.
        foreach (var lamp in _lamps.OrderBy(l => NormalizeAddress(l.Address), StringComparer.OrdinalIgnoreCase))
        {
            var address = NormalizeAddress(lamp.Address);

            var operatingMode = GetLampOperatingMode(address);

            var lampType = GetDetectedLampType(address);
            var power = GetDetectedLampPowerWatts(address);

            parts.Add($"L:{address}:{lamp.DisplayName}:{lamp.Rssi}:MODE={operatingMode}:TYPE={lampType}:POWER={power}");
        }

        return string.Join("#", parts);
    }

    private void RefreshHierarchyTree(bool force = false)
    {
        if (HierarchyTreeView is null)
            return;

        var signature = BuildHierarchySignature();
        // Skipping a rebuild when nothing changed avoids clearing the items, so the user's scroll
        // position and live expansion state are kept.
        if (!force && string.Equals(signature, _lastHierarchySignature, StringComparison.Ordinal))
            return;

        // Must run before Items.Clear, because it reads IsExpanded from the items that are about
        // to be discarded.
        RememberExpandedHierarchyNodes();

        if (HierarchyTreeView.SelectedItem is TreeViewItem selectedItemBeforeUpdate)
        {
            // The ToolTip holds the node key, for example "GROUP:Küche", which
            // RestoreSelectedHierarchyNode later matches.
            _selectedHierarchyKey = selectedItemBeforeUpdate.ToolTip?.ToString();
        }

        _lastHierarchySignature = signature;

        HierarchyTreeView.Items.Clear();

        foreach (var roomName in _hierarchyState.Rooms)
        {
            var roomInfo = new HierarchyNodeInfo
            {
                Kind = HierarchyNodeKind.Room,
                RoomName = roomName
            };

            var roomItem = CreateHierarchyItem(
                "Raum: " + roomName,
                roomInfo,
                "ROOM:" + roomName,
                defaultExpanded: true);

            // Groups are placed by GetRoomForGroup, so an unmapped group appears under the first
            // room. A group mapped to a room that is not in Rooms gets no node, and if Rooms is
            // empty no group nodes are built at all.
            foreach (var group in GetActiveGroups()
                         .Where(g => string.Equals(GetRoomForGroup(g), roomName, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Counts distinct normalized addresses, so entries that differ only in case are
                // counted once, for example "(2/MaxGroupLamps)" for three entries where two match.
                var lampCount = group.LampAddresses
                    .Select(NormalizeAddress)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                var groupInfo = new HierarchyNodeInfo
                {
                    Kind = HierarchyNodeKind.Group,
                    RoomName = roomName,
                    Group = group
                };

                var groupItem = CreateHierarchyItem(
                    $"Gruppe: {group.Name} ({lampCount}/{MaxGroupLamps})",
                    groupInfo,
                    "GROUP:" + group.Name,
                    defaultExpanded: true);

                // Uses the same de-duplication as the count, so the number of child nodes matches
                // the number shown in the header.
                foreach (var address in group.LampAddresses
                             .Select(NormalizeAddress)
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .OrderBy(GetLampDisplayNameForAddress, StringComparer.CurrentCultureIgnoreCase))
                {
                    groupItem.Items.Add(CreateLampTreeItem(address));
                }

                roomItem.Items.Add(groupItem);
            }

            HierarchyTreeView.Items.Add(roomItem);
        }

        // Built from every active group, not only the groups that got a node, so lamps of a group
        // without a visible room also stay out of the unassigned list.
        var assignedAddresses = GetActiveGroups()
            .SelectMany(g => g.LampAddresses)
            .Select(NormalizeAddress)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Only lamps present in _lamps can appear here. A group address missing from _lamps
        // appears only under its group, marked "(nicht gefunden)".
        var unassigned = _lamps
            .Where(l => !assignedAddresses.Contains(NormalizeAddress(l.Address)))
            .OrderBy(l => l.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var unassignedInfo = new HierarchyNodeInfo
        {
            Kind = HierarchyNodeKind.Unassigned
        };

        var unassignedItem = CreateHierarchyItem(
            $"Nicht zugeordnet ({unassigned.Count})",
            unassignedInfo,
            "UNASSIGNED",
            defaultExpanded: true);

        foreach (var lamp in unassigned)
        {
            unassignedItem.Items.Add(CreateLampTreeItem(NormalizeAddress(lamp.Address)));
        }

        HierarchyTreeView.Items.Add(unassignedItem);
        // Runs after every root item is in place so the saved key can be found anywhere in the new
        // tree.
        RestoreSelectedHierarchyNode();
    }

    private void RestoreSelectedHierarchyNode()
    {
        if (HierarchyTreeView is null || string.IsNullOrWhiteSpace(_selectedHierarchyKey))
            return;

        // While this flag is set, the selection handler skips auto-connecting. The finally block
        // clears it even if selection throws.
        _restoringHierarchySelection = true;
        try
        {
            foreach (var rootItem in HierarchyTreeView.Items.OfType<TreeViewItem>())
            {
                // Stops at the first root whose subtree contains the key, so only one node is
                // selected.
                if (TrySelectHierarchyItemByKey(rootItem, _selectedHierarchyKey))
                    break;
            }
        }
        finally
        {
            _restoringHierarchySelection = false;
        }
    }

    /// <summary>
    /// Depth-first, pre-order search comparing keys case-insensitively. It selects and scrolls to
    /// the first matching item and returns true, or returns false if no item in the subtree
    /// matches.
    /// </summary>
    private static bool TrySelectHierarchyItemByKey(TreeViewItem item, string key)
    {
        var itemKey = item.ToolTip?.ToString();

        if (string.Equals(itemKey, key, StringComparison.OrdinalIgnoreCase))
        {
            item.IsSelected = true;
            item.BringIntoView();
            return true;
        }

        foreach (var child in item.Items.OfType<TreeViewItem>())
        {
            if (TrySelectHierarchyItemByKey(child, key))
                return true;
        }

        return false;
    }


    private TreeViewItem CreateLampTreeItem(string address)
    {
        // "Online" means the address is in _lamps. Connection state comes from the single and
        // multi connection fields, and the name is bold when the lamp is its group's master.
        var normalized = NormalizeAddress(address);
        var lampName = GetLampDisplayNameForAddress(normalized);
        var isOnline = _lamps.Any(l => string.Equals(NormalizeAddress(l.Address), normalized, StringComparison.OrdinalIgnoreCase));
        var isConnected = IsLampCurrentlyConnected(normalized);
        var group = FindGroupForLamp(normalized);
        var isMaster = group is not null && IsMasterLamp(group, normalized);

        var info = new HierarchyNodeInfo
        {
            Kind = HierarchyNodeKind.Lamp,
            LampAddress = normalized
        };

        var operatingMode = GetLampOperatingMode(normalized);
        var operatingModeSymbol = GetOperatingModeSymbol(operatingMode);
        var operatingModeToolTip = GetOperatingModeToolTip(operatingMode);

        // Three columns hold the status dot (15 px), the mode badge (25 px) and the auto-sized
        // name text.
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(15) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(25) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var statusDot = new System.Windows.Shapes.Ellipse
        {
            Width = 9,
            Height = 9,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = isConnected ? Brushes.SeaGreen : Brushes.IndianRed,
            ToolTip = isConnected ? "Verbunden" : "Nicht verbunden"
        };

        Grid.SetColumn(statusDot, 0);
        panel.Children.Add(statusDot);

        var modeBadge = new TextBlock
        {
            Text = operatingModeSymbol,
            Width = 22,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            ToolTip = operatingModeToolTip
        };

        Grid.SetColumn(modeBadge, 1);
        panel.Children.Add(modeBadge);

        var text = new TextBlock
        {
            Text = "Lampe: " + lampName + (isOnline ? string.Empty : " (nicht gefunden)"),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = isMaster ? FontWeights.Bold : FontWeights.Normal
        };

        Grid.SetColumn(text, 2);
        panel.Children.Add(text);

        return CreateHierarchyItem(panel, info, "LAMP:" + normalized, defaultExpanded: false);
    }

    /// <summary>
    /// A node opens if its key was remembered as expanded. defaultExpanded applies only while the
    /// remembered set is empty, so on the first build rooms, groups and the unassigned node open.
    /// Once any key is remembered, new nodes start collapsed.
    /// </summary>
    private TreeViewItem CreateHierarchyItem(object header, HierarchyNodeInfo info, string key, bool defaultExpanded)
    {
        var item = new TreeViewItem
        {
            Header = header,
            Tag = info,
            IsExpanded = _expandedHierarchyKeys.Contains(key) || (_expandedHierarchyKeys.Count == 0 && defaultExpanded)
        };

        // The ToolTip doubles as the node key. Selection restore and expansion memory both read it
        // back from here.
        item.ToolTip = key;

        // These handlers keep _expandedHierarchyKeys current between rebuilds, in addition to the
        // full sweep done before each rebuild.
        item.Expanded += (_, _) => _expandedHierarchyKeys.Add(key);
        item.Collapsed += (_, _) => _expandedHierarchyKeys.Remove(key);

        return item;
    }

    private void RememberExpandedHierarchyNodes()
    {
        if (HierarchyTreeView is null)
            return;

        foreach (var item in HierarchyTreeView.Items.OfType<TreeViewItem>())
            RememberExpandedHierarchyNode(item);
    }

    /// <summary>
    /// Adds or removes the key for each node it visits. Keys of nodes that no longer exist stay in
    /// the set, so those nodes reopen if they return.
    /// </summary>
    private void RememberExpandedHierarchyNode(TreeViewItem item)
    {
        if (item.ToolTip is string key)
        {
            if (item.IsExpanded)
                _expandedHierarchyKeys.Add(key);
            else
                _expandedHierarchyKeys.Remove(key);
        }

        foreach (var child in item.Items.OfType<TreeViewItem>())
            RememberExpandedHierarchyNode(child);
    }

    /// <summary>
    /// Falls back to the first room for groups without a mapping, or an empty string when there are
    /// no rooms.
    /// </summary>
    private string GetRoomForGroup(LampGroup group)
    {
        EnsureHierarchyState();

        if (_hierarchyState.GroupRooms.TryGetValue(group.Name, out var room))
            return room;

        return _hierarchyState.Rooms.Count > 0 ? _hierarchyState.Rooms[0] : string.Empty;
    }

    /// <summary>
    /// Returns null when the group has no entry or the stored address is blank. Otherwise it
    /// returns the normalized address.
    /// </summary>
    private string? GetMasterLampAddress(LampGroup group)
    {
        if (!_hierarchyState.MasterLampAddresses.TryGetValue(group.Name, out var address) ||
            string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        return NormalizeAddress(address);
    }

    private bool IsMasterLamp(LampGroup group, string address)
    {
        var master = GetMasterLampAddress(group);

        return master is not null &&
               string.Equals(master, NormalizeAddress(address), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A lamp counts as connected if it is in the multi-connection set or equals the single
    /// connected address after normalization.
    /// </summary>
    private bool IsLampCurrentlyConnected(string address)
    {
        var normalized = NormalizeAddress(address);

        if (_multiConnectedLampAddresses.Contains(normalized))
            return true;

        return !string.IsNullOrWhiteSpace(_connectedLampAddress) &&
               string.Equals(NormalizeAddress(_connectedLampAddress), normalized, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Missing or blank modes become "Unbekannt", which the symbol and tooltip helpers map to their
    /// fallback values.
    /// </summary>
    private string GetLampOperatingMode(string address)
    {
        var normalized = NormalizeAddress(address);

        if (!_knownOperatingModes.TryGetValue(normalized, out var mode) ||
            string.IsNullOrWhiteSpace(mode))
        {
            return "Unbekannt";
        }

        return mode;
    }

    /// <summary>
    /// Only "Timer" and "Manuell" get their own symbols. Any other value, including "Unbekannt",
    /// shows "?".
    /// </summary>
    private static string GetOperatingModeSymbol(string mode)
    {
        return mode.Equals("Timer", StringComparison.OrdinalIgnoreCase)
            ? "🕒"
            : mode.Equals("Manuell", StringComparison.OrdinalIgnoreCase)
                ? "✋"
                : "?";
    }

    /// <summary>
    /// "Timer" is shown to the user as "Auto". Any unrecognized mode reads as unknown.
    /// </summary>
    private static string GetOperatingModeToolTip(string mode)
    {
        return mode.Equals("Timer", StringComparison.OrdinalIgnoreCase)
            ? "Betriebsmodus: Auto"
            : mode.Equals("Manuell", StringComparison.OrdinalIgnoreCase)
                ? "Betriebsmodus: Manuell"
                : "Betriebsmodus: unbekannt";
    }

    /// <summary>
    /// Lookup order is the online lamp's DisplayName, then a non-blank alias (outside demo mode
    /// only), then the normalized address itself.
    /// </summary>
    private string GetLampDisplayNameForAddress(string address)
    {
        var normalized = NormalizeAddress(address);
        var online = _lamps.FirstOrDefault(l => string.Equals(NormalizeAddress(l.Address), normalized, StringComparison.OrdinalIgnoreCase));

        if (online is not null)
        {
            return online.DisplayName;
        }

        if (!_demoMode && _settings.LampAliases.TryGetValue(normalized, out var alias) && !string.IsNullOrWhiteSpace(alias))
        {
            return alias;
        }

        return normalized;
    }
    /// <summary>
    /// async void because it is an event handler. The selection key is stored and the UI is synced
    /// before any awaited connection work begins.
    /// </summary>
    private async void HierarchyTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (HierarchyTreeView.SelectedItem is not TreeViewItem selectedItem ||
            selectedItem.Tag is not HierarchyNodeInfo info)
        {
            return;
        }

        _selectedHierarchyKey = selectedItem.ToolTip?.ToString();

        SynchronizeLampAndGroupSelection(info);
        UpdateHierarchyDetails(info);
        UpdateLampControlState();
        UpdateOperatingModeDisplay();

        // Programmatic reselection after a rebuild must not start a connection.
        if (!_restoringHierarchySelection)
        {
            await AutoConnectSelectedHierarchyTargetAsync(info);
        }
    }

    private async Task AutoConnectSelectedHierarchyTargetAsync(HierarchyNodeInfo info)
    {
        // Does nothing while another auto-connect is running, while busy, or in real mode when the
        // command port is closed.
        if (_automaticSelectionConnectionInProgress || _isBusy || (!_demoMode && !_commandPort.IsOpen))
            return;

        // Set before the first await, so a second selection arriving while this one is awaiting
        // returns at the guard above.
        _automaticSelectionConnectionInProgress = true;

        try
        {
            if (info.Kind == HierarchyNodeKind.Group && info.Group is not null)
            {
                var alreadyOnSameGroup =
                    !string.IsNullOrWhiteSpace(_multiConnectedGroupName) &&
                    _multiConnectedLampAddresses.Count > 0 &&
                    string.Equals(_multiConnectedGroupName, info.Group.Name, StringComparison.OrdinalIgnoreCase);

                if (alreadyOnSameGroup)
                    return;

                // An existing single-lamp connection is torn down before connecting a group. In
                // real mode a failed disconnect is logged and the group connect is abandoned.
                if (!string.IsNullOrWhiteSpace(_connectedLampAddress) && _multiConnectedLampAddresses.Count == 0)
                {
                    if (_demoMode)
                    {
                        DisconnectDemoLamp();
                    }
                    else
                    {
                        if (!await DisconnectAndWaitAsync(5000))
                        {
                            AppendOutput("AUTO-VERBINDUNG: Vorherige Einzelverbindung konnte nicht vollständig getrennt werden.");
                            return;
                        }

                        _connectedLampAddress = null;
                        _connectedLampName = null;
                        // Waits 250 ms after disconnecting before starting the group connection.
                        await Task.Delay(250);
                    }
                }

                await ConnectGroupFromTreeAsync(info.Group);
                // Time synchronization runs only after the group connect call has completed.
                await SynchronizeConnectedGroupTimeIfNeededAsync(info.Group);
                return;
            }

            if (info.Kind != HierarchyNodeKind.Lamp || string.IsNullOrWhiteSpace(info.LampAddress))
                return;

            var normalizedLampAddress = NormalizeAddress(info.LampAddress);

            // Reselecting the lamp that is already singly connected does nothing.
            if (!string.IsNullOrWhiteSpace(_connectedLampAddress) &&
                _multiConnectedLampAddresses.Count == 0 &&
                string.Equals(NormalizeAddress(_connectedLampAddress), normalizedLampAddress, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Lamps missing from _lamps cannot be connected, so selecting a "nicht gefunden" node
            // does nothing here.
            var lamp = FindOnlineLamp(normalizedLampAddress);
            if (lamp is null)
                return;

            // An active group connection is dropped first. If dropping it throws, the error is
            // logged and the connection fields are left unchanged.
            if (_multiConnectedLampAddresses.Count > 0)
            {
                try
                {
                    await DisconnectMultiGroupAsync();
                }
                catch (Exception ex)
                {
                    AppendOutput("AUTO-VERBINDUNG: Gruppenverbindung konnte nicht getrennt werden: " + ex.Message);
                    return;
                }

                _multiConnectedLampAddresses.Clear();
                _multiConnectedGroupName = null;
                _connectedLampAddress = null;
                _connectedLampName = null;

                if (!_demoMode)
                {
                    await Task.Delay(250);
                }
            }

            // LampListBox selection is set first, then LampConnect_Click is called directly with a
            // new RoutedEventArgs.
            LampListBox.SelectedItem = lamp;
            LampConnect_Click(this, new RoutedEventArgs());
        }
        finally
        {
            // Cleared on every exit path, including the early returns inside the try block.
            _automaticSelectionConnectionInProgress = false;
        }
    }

    private HierarchyNodeInfo? GetSelectedHierarchyNodeInfo()
    {
        if (HierarchyTreeView?.SelectedItem is not TreeViewItem item)
            return null;

        return item.Tag as HierarchyNodeInfo;
    }

    /// <summary>
    /// True only when the selected lamp node's address equals the single connected address,
    /// compared after normalization and ignoring case.
    /// </summary>
    private bool IsSelectedConnectedSingleLampTarget()
    {
        var info = GetSelectedHierarchyNodeInfo();

        return info?.Kind == HierarchyNodeKind.Lamp &&
               info.LampAddress is not null &&
               !string.IsNullOrWhiteSpace(_connectedLampAddress) &&
               string.Equals(NormalizeAddress(info.LampAddress), NormalizeAddress(_connectedLampAddress), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when a group node is selected and it is the group named in the active
    /// multi-connection, which must have at least one address.
    /// </summary>
    private bool IsSelectedConnectedMultiGroupTarget()
    {
        var info = GetSelectedHierarchyNodeInfo();

        return info?.Kind == HierarchyNodeKind.Group &&
               info.Group is not null &&
               !string.IsNullOrWhiteSpace(_multiConnectedGroupName) &&
               _multiConnectedLampAddresses.Count > 0 &&
               string.Equals(info.Group.Name, _multiConnectedGroupName, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsSelectedLampPartOfActiveMultiGroup()
    {
        var info = GetSelectedHierarchyNodeInfo();
        return info?.Kind == HierarchyNodeKind.Lamp &&
               info.LampAddress is not null &&
               _multiConnectedLampAddresses.Contains(NormalizeAddress(info.LampAddress));
    }

    private string GetSelectedHierarchyTargetDescription()
    {
        var info = GetSelectedHierarchyNodeInfo();

        // Returns a short German label for the selected node, falling back to "keine Auswahl" when
        // nothing is selected or a required field is null.
        return info is null
            ? "keine Auswahl"
            : info.Kind switch
            {
                HierarchyNodeKind.Lamp when info.LampAddress is not null => GetLampDisplayNameForAddress(info.LampAddress),
                HierarchyNodeKind.Group when info.Group is not null => $"Gruppe {info.Group.Name}",
                HierarchyNodeKind.Room when info.RoomName is not null => $"Raum {info.RoomName}",
                HierarchyNodeKind.Unassigned => "Nicht zugeordnet",
                _ => "keine Auswahl"
            };
    }


    private void SynchronizeLampAndGroupSelection(HierarchyNodeInfo info)
    {
        // A lamp selects its list entry (null if offline) and its group. A group selects itself
        // and clears the lamp list. Rooms and the unassigned node clear both.
        switch (info.Kind)
        {
            case HierarchyNodeKind.Lamp:
                var lamp = FindOnlineLamp(info.LampAddress);
                LampListBox.SelectedItem = lamp;
                var group = info.LampAddress is null ? null : FindGroupForLamp(info.LampAddress);
                GroupComboBox.SelectedItem = group;
                break;

            case HierarchyNodeKind.Group:
                GroupComboBox.SelectedItem = info.Group;
                LampListBox.SelectedItem = null;
                break;

            default:
                GroupComboBox.SelectedItem = null;
                LampListBox.SelectedItem = null;
                break;
        }
    }
}
