using Tellario.Core.Quarantine;
using Tellario.Core.Scanning;

namespace Tellario.Core.UI.ViewModels;

public enum HistoryFilter { All, Scans, Detections }
