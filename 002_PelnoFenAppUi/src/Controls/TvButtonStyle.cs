/*
 * Lists the four visual styles a TV button can take.
 */
namespace PelnoFen.App.Ui.Controls;

public enum TvButtonStyle { Primary, Secondary, Ghost, Danger }
