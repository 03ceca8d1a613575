/*
 * Declares the choices for the filter editor's input kind, the vehicle list's sort order and the
 * armor view's display mode.
 */
using Avalonia.Controls.Converters;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

namespace WoTFileReader.App.ViewModels;

public enum FilterEditorMode
{
    List,
    Range,
    Single,
    Dates
}

public enum VehicleSort
{
    Played,
    Tier,
    Name
}

public enum ArmorViewMode
{
    Thickness,
    Penetration,
    Visual
}
