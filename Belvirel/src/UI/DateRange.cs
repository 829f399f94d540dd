using Belvirel.Printing;

namespace Belvirel.UI;

/// <summary>
/// A period chooser for tool bars: a preset list (Today, This Month, All Time...) followed by
/// From and To date pickers. The pickers show the preset's days; changing one of them switches to
/// "Custom Range". The caller places <see cref="Controls"/> in a bar, listens to
/// <see cref="Changed"/>, and calls <see cref="Refresh"/> before reading the period so that a
/// relative preset follows the calendar (a view left open past midnight moves to the new day).
/// </summary>
internal sealed class DateRange
{
    public const string Custom = "Custom Range";
    private const string AllTime = "All Time";

    private static readonly string[] Presets =
    [
        "Today", "Yesterday", "Last 7 Days", "This Week", "This Month", "Last Month", "Last 30 Days", "This Year",
        AllTime, Custom,
    ];

    /// <summary>"All Time" starts here; no laboratory record is older.</summary>
    private static readonly DateTime Epoch = new(2000, 1, 1);

    private readonly ComboBox _preset;
    private readonly DateTimePicker _from;
    private readonly DateTimePicker _to;
    private bool _syncing;

    /// <summary>
    /// Starts on the named preset (compared ignoring case); an unknown name starts on This Month.
    /// </summary>
    public DateRange(string preset = "This Month")
    {
        var start = Presets.FirstOrDefault(p => string.Equals(p, preset?.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? "This Month";
        _preset = Ui.Combo(Presets, start, 130);
        _from = Picker();
        _to = Picker();
        Controls = [_preset, Ui.BarLabel("From:"), _from, Ui.BarLabel("To:"), _to];
        Refresh();

        _preset.SelectedIndexChanged += (_, _) =>
        {
            if (_syncing)
                return;
            Refresh();
            Changed?.Invoke();
        };
        _from.ValueChanged += (_, _) => PickerChanged();
        _to.ValueChanged += (_, _) => PickerChanged();
    }

    /// <summary>Raised when the user picks another preset or date.</summary>
    public event Action? Changed;

    /// <summary>The preset list, two captions and the two pickers, in tool bar order.</summary>
    public IReadOnlyList<Control> Controls { get; }

    /// <summary>The first day of the period, at midnight.</summary>
    public DateTime Start { get; private set; }

    /// <summary>Midnight after the last day of the period (the upper bound is exclusive).</summary>
    public DateTime EndExclusive { get; private set; }

    /// <summary>
    /// The preset's name ("This Month", "All Time"), or for a custom range its days, for example
    /// "01-May-2025 to 15-May-2025".
    /// </summary>
    public string Description { get; private set; } = "";

    /// <summary>Recomputes the period from the preset and today's date, or from the pickers for a custom range.</summary>
    public void Refresh()
    {
        var preset = _preset.SelectedItem as string ?? "This Month";
        var today = DateTime.Today;
        DateTime start, end;
        switch (preset)
        {
            case "Today": start = today; end = today.AddDays(1); break;
            case "Yesterday": start = today.AddDays(-1); end = today; break;
            case "Last 7 Days": start = today.AddDays(-6); end = today.AddDays(1); break;
            case "This Week":
                // Weeks start on Monday.
                start = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                end = start.AddDays(7);
                break;
            case "Last Month":
                end = new DateTime(today.Year, today.Month, 1);
                start = end.AddMonths(-1);
                break;
            case "Last 30 Days": start = today.AddDays(-29); end = today.AddDays(1); break;
            case "This Year": start = new DateTime(today.Year, 1, 1); end = start.AddYears(1); break;
            case AllTime: start = Epoch; end = today.AddDays(1); break;
            case Custom:
                start = _from.Value.Date;
                // A To day before the From day gives the single From day.
                end = (_to.Value.Date < start ? start : _to.Value.Date).AddDays(1);
                break;
            default:
                start = new DateTime(today.Year, today.Month, 1);
                end = start.AddMonths(1);
                break;
        }
        Start = start;
        EndExclusive = end;
        var last = end.AddDays(-1);
        Description = preset != Custom
            ? preset
            : last == start ? Formats.Day(start) : Formats.Day(start) + " to " + Formats.Day(last);

        if (preset != Custom)
        {
            _syncing = true;
            try
            {
                _from.Value = start;
                _to.Value = last;
            }
            finally
            {
                _syncing = false;
            }
        }
    }

    private void PickerChanged()
    {
        if (_syncing)
            return;
        _syncing = true;
        try
        {
            _preset.SelectedItem = Custom;
        }
        finally
        {
            _syncing = false;
        }
        Refresh();
        Changed?.Invoke();
    }

    private static DateTimePicker Picker() => new()
    {
        Format = DateTimePickerFormat.Custom,
        CustomFormat = "dd-MMM-yyyy",
        Width = 112,
        Font = Theme.Regular,
        Margin = new Padding(2, 5, 4, 0),
    };
}
