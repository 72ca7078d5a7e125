/*
 * Three history filter choices; All, the first, is the default.
 */
namespace Tellario.Core.UI.ViewModels;

public enum HistoryFilter { All, Scans, Detections }
