/*
 * Names the three layouts a list can take: vertical, horizontal or grid.
 */
namespace PelnoFen.App.Ui.Controls;

public enum ListKind { Vertical, Horizontal, Grid }
