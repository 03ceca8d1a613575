/*
 * Chart types, plus the layouts for split, compared and multi-series data.
 */
using System;
namespace WoTFileReader.Statistics;
public enum ChartKind
{
    Bars,
    Columns,
    Line,
    Pie,
    Radar,
    Scatter,
    Grid,
}
public enum SplitLayout { Stacked, Stacked100, Grouped }
public enum CompareLayout { Combined, SideBySide }
public enum SeriesLayout { Single, Stacked, Grouped }
