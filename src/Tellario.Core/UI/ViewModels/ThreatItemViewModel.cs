/*
 * Wraps a scan result for the threat list, deriving display text from its verdict and detection
 * kind. It holds two change-notifying values: the action text, given at construction, and a
 * selection flag that starts true. Because CanQuarantine is computed from Action, changing Action
 * also raises a change for CanQuarantine.
 */
using Tellario.Core.Engine;

namespace Tellario.Core.UI.ViewModels;

/// <summary>One detection shown in the Scan page's threat list.</summary>
public sealed class ThreatItemViewModel : ObservableObject
{
    private string _action;
    private bool _isSelected = true;

    public ThreatItemViewModel(ScanResult result, string action)
    {
        Result = result;
        _action = action;
    }

    public ScanResult Result { get; }

    public string Path => Result.Path;

    /// <summary>The file, plus the entry inside an archive when there is one.</summary>
    public string DisplayPath =>
        Result.Inner.Length > 0 ? Result.Path + "  ->  " + Result.Inner : Result.Path;

    public string FileName => System.IO.Path.GetFileName(Result.Path);

    public string ThreatName => Result.ThreatName;

    /// <summary>
    /// Every verdict other than Malware is labelled "Suspicious".
    /// </summary>
    public string VerdictText => Result.Verdict == Verdict.Malware ? "Malware" : "Suspicious";

    public bool IsMalware => Result.Verdict == Verdict.Malware;

    public int Score => Result.Score;

    /// <summary>
    /// Detection kinds not listed here give an empty label.
    /// </summary>
    public string DetectionText => Result.Detection switch
    {
        DetectionKind.Signature => "Known threat (signature)",
        DetectionKind.Yara => "YARA rule",
        DetectionKind.Heuristic => "Behaviour analysis",
        _ => string.Empty,
    };

    /// <summary>
    /// Each reason goes on its own line.
    /// </summary>
    public string ReasonsText => string.Join(Environment.NewLine, Result.Reasons);

    public string Action
    {
        get => _action;
        set
        {
            // CanQuarantine is notified only when SetProperty reports that the action changed.
            if (SetProperty(ref _action, value))
            {
                OnPropertyChanged(nameof(CanQuarantine));
            }
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Any action that starts with "quarantined", in any letter case, turns this off. Action must
    /// not be null here.
    /// </summary>
    public bool CanQuarantine => !Action.StartsWith("quarantined", StringComparison.OrdinalIgnoreCase);
}
