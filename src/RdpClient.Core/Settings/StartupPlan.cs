/*
 * Decides which stored connections open as tabs at startup and which tab is activated, based on
 * the startup behavior in the settings. Any behavior other than the two handled opens nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RdpClient.Core.Models;
using RdpClient.Core.Storage;

namespace RdpClient.Core.Settings;

/// <summary>Which tabs open on startup and which one ends up active.</summary>
public static class StartupPlan
{
    /// <summary>
    /// Returns the stored connections to open and the id of the one to activate, if any.
    /// </summary>
    public static (IReadOnlyList<ConnectionEntry> Tabs, Guid? Active) Resolve(
        AppSettings settings,
        ConnectionStore store)
    {
        switch (settings.Startup)
        {
            case StartupBehavior.ReopenLast:
            {
                // Saved tab ids are looked up in the store. Ids whose lookup yields null are
                // dropped by OfType, and the saved order is kept.
                var tabs = settings.LastOpenTabs.Select(store.Find).OfType<ConnectionEntry>().ToList();
                // The saved active id counts only if its connection survived that lookup. For
                // example, tabs A and B saved with a deleted C as active gives tabs A and B and no
                // active tab.
                var active = settings.LastActiveTab is { } id && tabs.Any(c => c.Id == id)
                    ? (Guid?)id
                    : null;
                return (tabs, active);
            }

            case StartupBehavior.OpenSelected:
            {
                var chosen = settings.StartupConnections.ToHashSet();
                // The tab order follows the connection tree, not the order of StartupConnections,
                // so the first chosen connection in tree order becomes active. Chosen ids absent
                // from the store are skipped.
                var tabs = Flatten(ConnectionTreeNode.Build(
                        store.Items, null, store.ExplicitFolders, store.FolderOrder))
                    .Where(c => chosen.Contains(c.Id))
                    .ToList();
                return (tabs, tabs.FirstOrDefault()?.Id);
            }

            default:
                return (Array.Empty<ConnectionEntry>(), null);
        }
    }

    /// <summary>
    /// Depth-first pre-order walk: a node's own connection is yielded before its children's,
    /// recursively.
    /// </summary>
    private static IEnumerable<ConnectionEntry> Flatten(IEnumerable<ConnectionTreeNode> nodes)
    {
        foreach (var node in nodes)
        {
            if (node.Connection is { } connection)
            {
                yield return connection;
            }

            foreach (var child in Flatten(node.Children))
            {
                yield return child;
            }
        }
    }
}
