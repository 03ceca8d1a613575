using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using WoTFileReader.App.Controls;
using WoTFileReader.App.ViewModels;

namespace WoTFileReader.App.Views;

public partial class BattleWindow : Window
{
    // Row → map + winrate carousel. Kurze Delays: nahe Charts (Tankstamina, Schaden)
    // stören sonst; trotzdem leicht verzögert, wenn der Zeiger auf der Zeile vorbeizieht.
    const int RowHoverShowDelayMs = 125;
    /// <summary>
    /// Hiding waits 60 ms longer than showing.
    /// </summary>
    const int RowHoverHideDelayMs = 185;

    /// <summary>
    /// The event argument, including null, reaches the map unchanged.
    /// </summary>
    void VehicleListHost_MapHoverChanged(object? sender, ReplayMapView.MapHoverEventArgs? e)
        => mapReplayMap.ApplyHover(e);

    void VehicleListHost_ReplaySectionClicked(object? sender, EventArgs e)
    {
        mapReplayMap.RequestCaptureZoomToMin();
        // Map facts are synced only when the DataContext is a ReplayViewModel; otherwise just the
        // zoom request runs.
        if (DataContext is ReplayViewModel rvm)
            rvm.SyncReplayMapFacts();
    }
}
