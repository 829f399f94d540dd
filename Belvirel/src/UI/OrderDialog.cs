/*
 * Runs the dialog for creating a lab order, or for amending one when an existing order detail is
 * passed in. It has three areas: patient fields at the top, a searchable catalogue of tests and
 * packages on the left, and the order lines with billing totals on the right. Enter, double-click,
 * the Add button and drag-and-drop all end in AddItem, which adds only tests not yet on the order;
 * each change to the lines, discount or payment recomputes totals through ShowTotals. The doctor
 * box links to a registered doctor through _doctorChoices, with _selectedDoctorId,
 * _cleanDoctorName and _trackedDoctorText kept in step by SelectDoctor and the TextChanged
 * handler. Save either sends the kept line ids and new lines to UpdateOrder, or saves a new
 * patient if needed and then calls CreateOrder.
 */
using Belvirel.Data;

namespace Belvirel.UI;

/// <summary>New order form, or an existing (not yet reported) order when handed a detail to amend. For an
/// amendment the patient is fixed. The tests, the discount and the doctor who arranged the order can still be
/// changed.</summary>
internal sealed class OrderDialog : DialogBase
{
    private readonly Store _store;
    /// <summary>
    /// Null for a new order; when set, the patient is fixed, Find is disabled, and Save updates
    /// this order instead of creating one.
    /// </summary>
    private readonly OrderDetail? _existing;
    /// <summary>
    /// Built once in the constructor; each item carries the test ids it covers, which AddItem
    /// compares against the tests already on the order.
    /// </summary>
    private readonly List<CatalogItem> _catalog;
    /// <summary>
    /// Holds both loaded lines (non-zero LineId) and lines added here (LineId 0); Save splits them
    /// on that value.
    /// </summary>
    private readonly List<Line> _lines = [];

    /// <summary>
    /// Zero means no stored patient is selected, so Save first creates one from the patient fields.
    /// </summary>
    private long _patientId;
    /// <summary>
    /// _busy stops ShowTotals re-entering itself when lowering a NumericUpDown Maximum clamps its
    /// Value and raises ValueChanged; _dirty decides whether closing without saving asks for
    /// confirmation.
    /// </summary>
    private bool _busy, _dirty;

    /// <summary>Doctor arranging the order - null for Self/Direct.</summary>
    private long? _selectedDoctorId;

    /// <summary>The doctor's clean name, remembered when a known doctor is picked, so saving doesn't re-parse the
    /// textbox.</summary>
    private string? _cleanDoctorName;

    /// <summary>The doctor text last accounted for. Only a real edit of the visible text changes the link to a
    /// doctor record.</summary>
    private string _trackedDoctorText = "";

    /// <summary>
    /// Lookups use the default comparer, so typed text must match a key exactly, including letter
    /// case.
    /// </summary>
    private readonly Dictionary<string, DoctorChoice> _doctorChoices; // "Full Name" -> the doctor it refers to, for resolving the typed name

    // Patient.
    private readonly Button _docDropdownBtn;
    private readonly Label _patientInfo;
    private readonly Button _findPatient, _clearPatient;
    /// <summary>
    /// SelectPatient enables these only when no stored patient is selected, and Save reads them
    /// only in that case.
    /// </summary>
    private readonly TextBox _name, _mrNo, _phone;
    private readonly NumericUpDown _age;
    private readonly ComboBox _ageUnit, _gender;
    /// <summary>
    /// Docked Fill inside docBox next to the dropdown button; its text is saved as a plain name
    /// unless it resolves to a doctor record.
    /// </summary>
    private readonly TextBox _doctor;

    // Tests.
    private readonly TextBox _search;
    /// <summary>
    /// Shows the filtered part of _catalog; each entry displays its Label through
    /// CatalogItem.ToString.
    /// </summary>
    private readonly ListBox _list;
    private readonly DataGridView _grid;

    // Billing.
    private readonly Label _subtotal, _net, _balance;
    /// <summary>
    /// Their Maximum values are reset on each ShowTotals to the subtotal and the net, below the
    /// fixed caps set here.
    /// </summary>
    private readonly NumericUpDown _discount, _paid;
    private readonly ComboBox _method;

    /// <summary>
    /// Set by Save to the created or amended order's id, for the caller to read after OK.
    /// </summary>
    public long OrderId { get; private set; }
    /// <summary>
    /// True only when the dialog was closed through Save &amp; Bill.
    /// </summary>
    public bool PrintBillRequested { get; private set; }
    public long? SelectedDoctorId => _selectedDoctorId;

    /// <summary>Sets the doctor who arranged the order. A null id with no name means Self/Direct.</summary>
    public void SelectDoctor(long? doctorId, string? doctorName = null)
    {
        _selectedDoctorId = doctorId;
        _cleanDoctorName = doctorName;
        _trackedDoctorText = doctorName ?? "";
        // Text is assigned after _trackedDoctorText so the TextChanged handler sees no change and
        // keeps the id just set; in the other order it would look the name up again and could
        // clear the id.
        _doctor.Text = doctorName ?? "";
    }

    /// <summary>
    /// A null doctor passes a null id and name, which selects Self/Direct with an empty box.
    /// </summary>
    public void SelectDoctor(Doctor? doc) => SelectDoctor(doc?.Id, doc?.Name);

    /// <summary>
    /// A non-zero patientId loads that patient for a new order; with neither existing nor
    /// patientId, the patient fields start empty for a new patient.
    /// </summary>
    internal OrderDialog(Store store, OrderDetail? existing = null, long patientId = 0)
    {
        _store = store;
        _existing = existing;
        // A test ('T') covers only its own id; any other kind is expanded to its package's active
        // tests, so a package whose tests are A (active) and B (inactive) covers just [A]. The
        // label prefix is "Package - " only for kind 'P'.
        _catalog = store.Catalog().Select(item => new CatalogItem(item.Kind, item.Id, item.Code, item.Name, item.Price,
            item.Kind == "T"
                ? [item.Id]
                : [.. store.GetPackageTests(item.Id).Where(t => t.Active).Select(t => t.Id)],
            (item.Kind == "P" ? "Package - " : "Test - ") + item.Name)).ToList();

        Text = existing is null ? "New Order" : $"Order #{existing.Summary.OrderNo}";

        // Patient.
        var topRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Font = Theme.Regular, ForeColor = Theme.Text };

        _patientInfo = new Label { AutoSize = true, Font = Theme.Bold, Margin = new Padding(0, 11, 12, 4), Width = 280 };
        _findPatient = Ui.Button("Find...", onClick: FindPatient);
        // An amendment cannot change the patient; ProcessCmdKey checks this same Enabled flag
        // before F3 opens the finder.
        _findPatient.Enabled = existing is null;
        _clearPatient = Ui.Button("Clear", onClick: () => SelectPatient(null));
        // SelectPatient decides visibility once a patient is loaded.
        _clearPatient.Visible = false;

        topRow.Controls.Add(_patientInfo);
        topRow.Controls.Add(_findPatient);
        topRow.Controls.Add(_clearPatient);

        _name = Input(Ui.TextBox());
        _name.MinimumSize = new Size(170, 0);

        _mrNo = Input(Ui.TextBox());
        _mrNo.MinimumSize = new Size(130, 0);

        // SelectPatient clamps a stored age to this maximum, because a NumericUpDown throws when
        // given a Value above its Maximum.
        _age = Input(Ui.At(new NumericUpDown { Minimum = 0, Maximum = Store.MaxPatientAge }, width: 75, font: Theme.Regular));
        _ageUnit = Input(Ui.Combo(PatientDialog.AgeUnits, width: 100));
        _gender = Input(Ui.Combo(PatientDialog.Genders, width: 130));
        _phone = Input(Ui.TextBox());
        _phone.MinimumSize = new Size(150, 0);

        // Doctor: a free-text field combined with a dropdown button listing registered active doctors. Choosing
        // from the dropdown (or typing a registered doctor's exact name) links the doctor record; any other text
        // clears that link and is kept as a plain name.
        _doctorChoices = new Dictionary<string, DoctorChoice>();

        // TabStop is off, so Tab goes straight past the dropdown; it sits docked Right inside
        // docBox.
        _docDropdownBtn = new Button
        {
            Text = "▼",
            Width = 32,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            FlatAppearance = { BorderSize = 0 },
            BackColor = Theme.Border,
            ForeColor = Theme.Muted,
            Cursor = Cursors.Hand,
            TabStop = false,
            Dock = DockStyle.Right
        };
        _docDropdownBtn.Click += (_, _) => ShowDoctorMenu();
        _docDropdownBtn.MouseEnter += (_, _) => _docDropdownBtn.BackColor = Theme.Separator;
        _docDropdownBtn.MouseLeave += (_, _) => _docDropdownBtn.BackColor = Theme.Border;

        _doctor = new TextBox
        {
            Width = 200,
            Height = 28,
            BorderStyle = BorderStyle.None,
            BackColor = Theme.Surface,
            ForeColor = Theme.Text,
            Font = Theme.Regular,
            Dock = DockStyle.Fill
        };

        // Only a real change to the trimmed text, ignoring case, relinks the doctor. After picking
        // a doctor, adding a trailing space changes nothing; typing an extra letter gives a name
        // that is not a key, which clears the link and keeps the text as a plain name.
        _doctor.TextChanged += (_, _) =>
        {
            var raw = _doctor.Text.Trim();
            if (string.Equals(raw, _trackedDoctorText, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // An exact registered name re-establishes the link, as if it had been picked from the
            // dropdown.
            if (_doctorChoices.TryGetValue(raw, out var matched))
            {
                _selectedDoctorId = matched.DoctorId;
                _cleanDoctorName = matched.DoctorName;
                _trackedDoctorText = raw;
            }
            else
            {
                // Any unregistered text, including an empty box, means no doctor record; Save then
                // stores the typed text, or the Self/Direct form when blank.
                _selectedDoctorId = null;
                _cleanDoctorName = null;
                _trackedDoctorText = raw;
            }
        };

        var docBox = new Panel
        {
            Width = 326,
            Height = 28,
            BackColor = Theme.Surface,
            Margin = new Padding(2, 5, 4, 0),
            Dock = DockStyle.None
        };
        docBox.Controls.Add(_doctor);
        docBox.Controls.Add(_docDropdownBtn);
        // Docking is laid out from the back of the z-order forward, so bringing the Fill textbox
        // to the front lets it take only the width the Right-docked button leaves.
        _doctor.BringToFront();

        // Tests.
        _search = Input(Ui.TextBox());
        _search.Width = 200;
        var searchBg = Theme.Surface;
        var searchFocusBg = Theme.Borderline;
        // The 24-pixel left padding leaves room for the magnifier drawn in Paint between x 10 and
        // about 22.5.
        var searchBox = new Panel
        {
            Width = 244,
            Height = 30,
            BackColor = searchBg,
            Padding = new Padding(24, 0, 6, 0),
            Margin = new Padding(2, 5, 4, 0),
            Dock = DockStyle.None
        };
        searchBox.Controls.Add(_search);
        // Places the textbox inside the padding. With the panel at 244 by 30, the inner width is
        // 244 - 30 = 214, and the top is half the leftover height, at least 4. The width never
        // drops below 40.
        void ResizeSearch()
        {
            var inner = Math.Max(40, searchBox.ClientSize.Width - searchBox.Padding.Horizontal);
            _search.Bounds = new Rectangle(
                searchBox.Padding.Left,
                Math.Max(4, (searchBox.ClientSize.Height - _search.Height) / 2),
                inner,
                _search.Height);
        }
        // Both events are handled, so the textbox is repositioned on layout passes as well as on
        // resizes.
        searchBox.Layout += (_, _) => ResizeSearch();
        searchBox.SizeChanged += (_, _) => ResizeSearch();
        // The textbox colour follows the panel, so the box looks like one field; Invalidate makes
        // Paint redraw the border in its focused style.
        _search.GotFocus += (_, _) =>
        {
            searchBox.BackColor = searchFocusBg;
            _search.BackColor = searchFocusBg;
            searchBox.Invalidate();
        };
        _search.LostFocus += (_, _) =>
        {
            searchBox.BackColor = searchBg;
            _search.BackColor = searchBg;
            searchBox.Invalidate();
        };
        // Draws a 2-pixel accent border when focused and 1 pixel otherwise, on a rectangle inset
        // by half a pixel. The magnifier is a 10-by-10 circle with a short diagonal handle,
        // centred vertically.
        searchBox.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var focused = _search.Focused;
            var borderColor = focused ? Theme.Current.Accent : Theme.Border;
            var bw = focused ? 2f : 1f;
            var rect = new RectangleF(0.5f, 0.5f, searchBox.ClientSize.Width - 1.5f, searchBox.ClientSize.Height - 1.5f);
            using (var pen = new Pen(borderColor, bw))
            {
                g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
            }
            var iconColor = focused ? Theme.Current.Accent : Theme.Muted;
            var cy = searchBox.ClientSize.Height / 2f;
            using var iconPen = new Pen(iconColor, 1.6f);
            g.DrawEllipse(iconPen, 10f, cy - 6f, 10f, 10f);
            g.DrawLine(iconPen, 18.5f, cy + 2.5f, 22.5f, cy + 6.5f);
        };
        // Each keystroke refilters the list, and ShowCatalog selects the first match.
        _search.TextChanged += (_, _) => ShowCatalog();
        _search.KeyDown += (_, e) =>
        {
            // Because the first match is already selected, typing part of a name and pressing
            // Enter adds that match.
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                AddSelected();
                return;
            }
            // Down moves focus into the list only when there is something to select.
            if (e.KeyCode == Keys.Down && _list.Items.Count > 0)
            {
                e.SuppressKeyPress = true;
                _ = _list.Focus();
            }
        };

        _list = new ListBox { Dock = DockStyle.Fill, Font = Theme.Regular, ForeColor = Theme.Text, BackColor = Theme.Surface, BorderStyle = BorderStyle.FixedSingle };
        _list.DoubleClick += (_, _) => AddSelected();
        // Enter in the list adds the highlighted item, the same as double-click.
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }
            e.SuppressKeyPress = true;
            AddSelected();
        };

        _grid = Ui.Grid();
        Ui.Column(_grid, "Kind", 76);
        Ui.Column(_grid, "Code", 96);
        Ui.Column(_grid, "Description", 320);
        // These four columns match the four values ShowLines supplies for each line.
        Ui.Column(_grid, "Price", 96, right: true);

        // Drag-and-drop wiring: catalogue list (drag) → order grid (drop).
        var dragStart = Point.Empty;
        // A press selects the item under the pointer, so the drag payload is the item pressed, not
        // an earlier selection.
        _list.MouseDown += (_, me) =>
        {
            if (me.Button != MouseButtons.Left)
            {
                return;
            }
            var index = _list.IndexFromPoint(me.Location);
            if (index >= 0 && index < _list.Items.Count)
            {
                _list.SelectedIndex = index;
                dragStart = me.Location;
            }
            else
            {
                dragStart = Point.Empty;
            }
        };

        // A drag starts only once the pointer leaves a box of the system drag size centred on the
        // press; with a 4-by-4 size, a move of up to 2 pixels each way still counts as a click.
        _list.MouseMove += (_, me) =>
        {
            if (me.Button != MouseButtons.Left || dragStart == Point.Empty)
            {
                return;
            }
            if (_list.SelectedItem is not CatalogItem item)
            {
                return;
            }
            var dragBox = new Rectangle(
                dragStart.X - SystemInformation.DragSize.Width / 2,
                dragStart.Y - SystemInformation.DragSize.Height / 2,
                SystemInformation.DragSize.Width,
                SystemInformation.DragSize.Height);
            if (dragBox.Contains(me.Location))
            {
                return;
            }
            // DoDragDrop blocks until the drop ends; clearing dragStart first keeps the same press
            // from starting a second drag.
            dragStart = Point.Empty;
            // The CatalogItem object itself is the payload; AcceptDrops accepts only data of that
            // type.
            _list.DoDragDrop(item, DragDropEffects.Copy);
        };

        AcceptDrops(_grid);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        buttons.Controls.Add(Ui.Button("Add ▸", onClick: AddSelected, accent: true));
        // Removes the line behind the grid's current row, if there is one.
        buttons.Controls.Add(Ui.Button("Remove", onClick: () => { if (Ui.Current<Line>(_grid) is { } selected) { Remove(selected); } }));

        // Billing.
        const decimal DiscountCap = 999_999.99m, PaidCap = 99_999_999.99m;
        // These caps apply only until the first ShowTotals lowers the maxima to the subtotal and
        // net.
        _discount = Input(Ui.At(new NumericUpDown { Maximum = DiscountCap, ThousandsSeparator = true }, width: 125, font: Theme.Regular));
        _paid = Input(Ui.At(new NumericUpDown { Maximum = PaidCap, ThousandsSeparator = true }, font: Theme.Regular));
        _method = Input(Ui.Combo(PaymentDialog.Methods, width: 140));

        _subtotal = Total();
        _net = Total();
        _balance = Total();

        // Layout.
        var searchRow = Row(new Label { Text = "Search", AutoSize = true, Margin = new Padding(0, 9, 6, 0) }, searchBox);
        var left = Ui.Section("Tests and Packages", Ui.Stack(searchRow, _list), dock: DockStyle.Fill);
        var right = Ui.Section("Billing", Ui.Stack(_grid, buttons,
            Row(Ui.Caption("Subtotal"), _subtotal),
            Row(Ui.Caption("Discount"), _discount),
            Row(Ui.Caption("Net"), _net),
            Row(Ui.Caption("Payment"), _paid, _method),
            Row(Ui.Caption("Balance"), _balance)));

        var split = Ui.Split(left, right, 520);

        // Top-docked children are laid out from the last added, so topRow, added last, sits at the
        // top, then the patient row, then the doctor row.
        var patientPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 130,
            Font = Theme.Regular,
            ForeColor = Theme.Text
        };
        topRow.Dock = DockStyle.Top;
        patientPanel.Controls.Add(Row(Ui.Caption("Doctor"), docBox));
        patientPanel.Controls.Add(Row(Ui.Caption("Name"), _name, Ui.Caption("MR No."), _mrNo, Ui.Caption("Age"), _age, _ageUnit, Ui.Caption("Gender"), _gender, Ui.Caption("Phone"), _phone));
        patientPanel.Controls.Add(topRow);

        if (existing is not null)
        {
            foreach (var line in existing.Lines)
            {
                var tests = existing.Tests.Where(t => t.LineId == line.Id).ToList();
                // The count of tests that already have results drives the confirmation in Remove.
                _lines.Add(new Line(line.Id, line.Kind, line.RefId, line.Code, line.Name, line.Price, tests.Select(t => t.TestId).ToHashSet(), tests.Count(t => t.HasResult)));
            }

            // Math.Min keeps stored amounts within the controls' maxima, since a larger Value
            // would throw.
            _discount.Value = Math.Min(existing.Summary.Discount, DiscountCap);
            _paid.Value = Math.Min(existing.Summary.Paid, PaidCap);
            // Pre-populate the doctor fields so an amendment can change who arranged the order.
            _selectedDoctorId = existing.Summary.DoctorId;
            _cleanDoctorName = existing.Summary.Doctor.Trim();
            _trackedDoctorText = _cleanDoctorName;
            // _trackedDoctorText is already set, so this assignment does not trigger a lookup; the
            // stored DoctorId is kept even if that doctor is not in the active list.
            _doctor.Text = _cleanDoctorName;
            // Amendments list every doctor with the short label; only the first doctor with a
            // given exact trimmed name gets an entry.
            _doctorChoices = new Dictionary<string, DoctorChoice>();
            foreach (var doc in _store.ListDoctorsDetailed(activeOnly: true))
            {
                var name = doc.Name.Trim();
                if (name.Length > 0 && !_doctorChoices.ContainsKey(name))
                {
                    _doctorChoices[name] = new DoctorChoice(doc.Id, name, FormatDoctorChoice(doc, false));
                }
            }
        }
        else
        {
            // Leaves the id null and the box empty, which Save turns into "Self / Direct".
            SelectDoctor(null); // Self/Direct - a fresh order starts with no referring doctor

            // Every registered, active doctor; names shared by several doctors get their details in the label.
            var allDoctors = _store.ListDoctorsDetailed(activeOnly: true);
            // Counted ignoring case; a count above 1 gives that name's entry the full details. The
            // dictionary below keeps the first doctor for each exact name.
            var nameCounts = allDoctors
                .GroupBy(d => d.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            _doctorChoices = new Dictionary<string, DoctorChoice>();
            foreach (var doc in allDoctors)
            {
                var name = doc.Name.Trim();
                if (name.Length > 0 && !_doctorChoices.ContainsKey(name))
                {
                    _doctorChoices[name] = new DoctorChoice(
                        doc.Id,
                        name,
                        FormatDoctorChoice(doc, nameCounts.GetValueOrDefault(name, 1) > 1));
                }
            }
        }

        // Catalogue, lines and totals are filled first, then the patient; a non-zero patientId is
        // looked up only for a new order.
        ShowCatalog();
        ShowLines();
        SelectPatient(existing?.Patient ?? (patientId != 0 ? store.GetPatient(patientId) : null));

        // Wired after the initial values are loaded, so loading a stored discount or payment does
        // not mark the order as edited.
        _discount.ValueChanged += (_, _) => Edited();
        _paid.ValueChanged += (_, _) => Edited();
        // Changing the method marks the order edited but needs no recomputation.
        _method.SelectedIndexChanged += (_, _) => _dirty = true;
        Shown += (_, _) => _search.Focus();
        FormClosing += (_, e) =>
        {
            // Closing through OK, or with nothing edited, skips the confirmation; otherwise
            // declining keeps the dialog open.
            if (DialogResult == DialogResult.OK || !_dirty)
            {
                return;
            }
            e.Cancel = !Ui.Confirm(this, "Close without saving this order?");
        };

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 40 };
        footer.Controls.Add(existing is null
            ? Ui.Text("Double-click or drag a test from the list into the order, choose discount and payment, then Save", Theme.Muted, left: 0, top: 14)
            : Ui.Text("Modify test selection and save changes", Theme.Muted, left: 0, top: 14));

        // The Fill split is added first so it is docked last and fills what remains after the
        // separator, patient panel, footer and buttons.
        Controls.Add(Ui.Padding(split));
        Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border });
        Controls.Add(patientPanel);
        Controls.Add(footer);
        // A single & marks a mnemonic in a WinForms caption, so && shows one ampersand.
        Controls.Add(Ui.Buttons(
            Ui.Button("Save", onClick: () => Save(printBill: false), accent: true),
            Ui.Button("Save && Bill", onClick: () => Save(printBill: true))));
    }

    private void FindPatient()
    {
        // The picker is disposed on return, and its selection is applied only when the user
        // confirms with OK.
        using var picker = new PatientPicker(_store);
        if (picker.ShowDialog(this) == DialogResult.OK)
        {
            SelectPatient(picker.Selected);
        }
    }

    private void SelectPatient(Patient? patient)
    {
        // A null patient means a new patient: the fields are cleared, enabled for typing, and
        // _patientId becomes 0.
        var newPatient = patient is null;
        _patientId = patient?.Id ?? 0;
        _name.Text = patient?.Name ?? "";
        _mrNo.Text = patient?.MrNo ?? "";
        // An age above the control's Maximum is shown as that maximum instead of throwing.
        _age.Value = Math.Clamp(patient?.Age ?? 0, 0, (int)_age.Maximum);
        PatientDialog.Pick(_ageUnit, patient?.AgeUnit ?? "");
        PatientDialog.Pick(_gender, patient?.Gender ?? "");
        _phone.Text = patient?.Phone ?? "";

        // A new patient's details are entered here; an existing patient's demographics are locked - correct them
        // in the Patients tab. The header doubles as a status line: which patient this order is for.
        foreach (Control control in new Control[] { _name, _mrNo, _age, _ageUnit, _gender, _phone })
        {
            control.Enabled = newPatient;
        }
        // patient is not null in this branch, so the null-forgiving operator cannot fail here.
        _patientInfo.Text = newPatient ? "New patient - enter the details below" : $"{patient!.Code}  -  {patient.Name}";
        _patientInfo.ForeColor = newPatient ? Theme.Muted : Theme.Green;
        _clearPatient.Visible = !newPatient && _existing is null; // a loaded patient can be released to pick another - except for an existing order, where its patient is fixed
    }

    private void ShowCatalog()
    {
        // An empty query lists the whole catalogue; otherwise the match is a case-insensitive
        // substring of the name or code.
        var query = _search.Text.Trim();
        // BeginUpdate and EndUpdate suppress repainting while the list is rebuilt.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var item in _catalog)
        {
            if (query.Length == 0 || item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || item.Code.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                _list.Items.Add(item);
            }
        }

        if (_list.Items.Count > 0)
        {
            _list.SelectedIndex = 0;
        }

        _list.EndUpdate();
    }

    private void AddSelected()
    {
        if (_list.SelectedItem is CatalogItem item)
        {
            AddItem(item);
        }
    }

    private void AddItem(CatalogItem item)
    {
        // Adds only the tests not already covered. With {1, 2} on the order, a package with tests
        // {2, 3} is added at its full price but covers just {3}; a test already present, or a
        // package with nothing new (or no active tests), only shows a warning.
        var onOrder = _lines.SelectMany(line => line.TestIds).ToHashSet();
        var fresh = item.TestIds.Where(id => !onOrder.Contains(id)).ToHashSet();
        if (fresh.Count == 0)
        {
            Ui.Warn(this, item.Kind == "P" ? $"Every test in '{item.Name}' is already on this order." : $"'{item.Name}' is already on this order.");
            return;
        }

        // LineId 0 marks a line not yet stored, so Save sends it as a new line.
        _lines.Add(new Line(0, item.Kind, item.Id, item.Code, item.Name, item.Price, fresh, ResultCount: 0));
        _dirty = true;
        ShowLines();
        // Focus returns to the search box with its text selected, so the next typing replaces the
        // query.
        _ = _search.Focus();
        _search.SelectAll();
    }

    private void AcceptDrops(Control target)
    {
        target.AllowDrop = true;
        // DragEnter and DragOver both show Copy for catalogue items and refuse anything else.
        target.DragEnter += (_, de) =>
            de.Effect = (de.Data?.GetDataPresent(typeof(CatalogItem)) ?? false) ? DragDropEffects.Copy : DragDropEffects.None;
        target.DragOver += (_, de) =>
            de.Effect = (de.Data?.GetDataPresent(typeof(CatalogItem)) ?? false) ? DragDropEffects.Copy : DragDropEffects.None;
        target.DragDrop += (_, de) =>
        {
            if (de.Data?.GetData(typeof(CatalogItem)) is CatalogItem dragged)
            {
                // Drops go through AddItem, so the same duplicate check applies as for Enter or
                // double-click.
                AddItem(dragged);
            }
        };
    }

    // Removing a test that already has results entered is allowed, but confirmed first - nothing is written
    // until Save.
    private void Remove(Line line)
    {
        // Lines without results are removed at once; lines with results need confirmation.
        if (line.ResultCount > 0 && !Ui.Confirm(this, $"'{line.Name}' already has {line.ResultCount} result(s) entered.\n\nRemoving it deletes those results when you save. Remove it?"))
        {
            return;
        }

        // Save passes only the stored ids still in _lines, so dropping a loaded line here leaves
        // its id out of UpdateOrder.
        _ = _lines.Remove(line);

        _dirty = true;
        ShowLines();
    }

    private void ShowLines()
    {
        // Refreshes the grid from _lines and then the totals, so both always reflect the same
        // lines.
        Ui.Fill(_grid, _lines, line => new object[] { line.Kind == "P" ? "Package" : "Test", line.Code, line.Name, _store.Money(line.Price) });
        ShowTotals();
    }

    private void ShowTotals()
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        var subtotal = _lines.Sum(line => line.Price);

        // The discount is capped at the subtotal first, so net is never negative and _paid.Maximum
        // stays at or above 0. With lines of 500 and 300 and a discount of 100, net is 700; paying
        // 200 leaves a balance of 500 in red.
        _discount.Maximum = subtotal;
        var net = subtotal - _discount.Value;

        _paid.Maximum = net;
        _busy = false;

        // For an amendment the balance uses the stored paid amount, not the control, since
        // UpdateOrder takes no payment.
        var paid = _existing?.Summary.Paid ?? _paid.Value;

        _subtotal.Text = _store.Money(subtotal);
        _net.Text = _store.Money(net);
        _balance.Text = _store.Money(Math.Max(0, net - paid));
        // The shown balance is floored at 0, and green means nothing is owed.
        _balance.ForeColor = net - paid > 0 ? Theme.Red : Theme.Green;
    }

    private void Edited()
    {
        _dirty = true;
        ShowTotals();
    }

    private void Save(bool printBill)
    {
        // An order needs at least one line before anything is written.
        if (_lines.Count == 0)
        {
            Ui.Warn(this, "Add at least one test or package to the order.");
            return;
        }

        if (!Ui.Try(this, () =>
            {
                if (_existing is not null)
                {
                    // Carry the doctor across too - both sides compared the same way (name or null) so toggling
                    // Self/Direct or picking a different doctor is a genuine change.
                    var doctor = string.IsNullOrWhiteSpace(_doctor.Text) ? "" : (_cleanDoctorName ?? _doctor.Text.Trim());
                    // A different id, or a different name ignoring case, counts as a change.
                    // Clearing a stored doctor (id 5) to Self/Direct gives a null id and an empty
                    // name, so changed is true.
                    var changed = _selectedDoctorId != _existing.Summary.DoctorId || !string.Equals(doctor, _existing.Summary.Doctor.Trim(), StringComparison.OrdinalIgnoreCase);
                    // Sends the stored ids of kept lines and the kind and reference of each new
                    // line, with the discount and doctor.
                    _store.UpdateOrder(_existing.Summary.Id, doctor, _discount.Value,
                        [.. _lines.Where(line => line.LineId != 0).Select(line => line.LineId)],
                        [.. _lines.Where(line => line.LineId == 0).Select(line => new LineInput(line.Kind, line.RefId))], _selectedDoctorId, changed);
                    OrderId = _existing.Summary.Id;
                    return;
                }

                // The patient is saved before the order, and SelectPatient sets _patientId from
                // the result; if CreateOrder then fails, a second Save uses that patient instead
                // of saving another.
                if (_patientId == 0)
                {
                    // New patient: any detail can be left blank now and completed later in Patients.
                    SelectPatient(_store.SavePatient(new Patient
                    {
                        MrNo = _mrNo.Text.Trim(),
                        Name = _name.Text,
                        Age = (int)_age.Value,
                        AgeUnit = (string)_ageUnit.SelectedItem!,
                        Gender = (string)_gender.SelectedItem!,
                        Phone = _phone.Text
                    }));
                }

                // A new order stores the literal "Self / Direct" when no doctor is entered, unlike
                // the empty name sent for an amendment.
                var cleanDoctor = string.IsNullOrWhiteSpace(_doctor.Text) ? "Self / Direct" : (_cleanDoctorName ?? _doctor.Text.Trim());

                // Only a new order records a payment, taking the paid amount and method from the
                // billing controls.
                OrderId = _store.CreateOrder(new OrderInput
                {
                    PatientId = _patientId,
                    Doctor = cleanDoctor,
                    DoctorId = _selectedDoctorId,
                    Discount = _discount.Value,
                    Lines = [.. _lines.Select(line => new LineInput(line.Kind, line.RefId))],
                    PaidNow = _paid.Value,
                    PayMethod = (string)_method.SelectedItem!
                });
            }))
        {
            // On failure the dialog stays open with its edits intact.
            return;
        }

        PrintBillRequested = printBill;
        // Setting DialogResult closes the modal dialog, and FormClosing lets an OK result through
        // without asking.
        DialogResult = DialogResult.OK;
    }

    // Shows "Name  [Code]" plus one distinguishing detail. When two active doctors share the same name, all
    // their registration details are appended so they can be told apart.
    internal static string FormatDoctorChoice(Doctor doc, bool hasCollision)
    {
        var metadata = new List<string>();
        if (!string.IsNullOrWhiteSpace(doc.Code))
        {
            metadata.Add(doc.Code);
        }

        if (!string.IsNullOrWhiteSpace(doc.Specialization))
        {
            metadata.Add(doc.Specialization);
        }

        if (!string.IsNullOrWhiteSpace(doc.Qualification))
        {
            metadata.Add(doc.Qualification);
        }

        if (!string.IsNullOrWhiteSpace(doc.ClinicHospital))
        {
            metadata.Add(doc.ClinicHospital);
        }

        if (!string.IsNullOrWhiteSpace(doc.RegistrationNo))
        {
            metadata.Add(doc.RegistrationNo);
        }

        if (hasCollision)
        {
            var registrationLabel = metadata.Count > 0 ? string.Join(" - ", metadata) : doc.Code;
            return $"{doc.Name}  [{doc.Code}]  ({registrationLabel})";
        }

        var shortMetadata = !string.IsNullOrWhiteSpace(doc.Specialization)
            ? doc.Specialization
            : !string.IsNullOrWhiteSpace(doc.ClinicHospital) ? doc.ClinicHospital : doc.Qualification;
        return string.IsNullOrWhiteSpace(shortMetadata) ? $"{doc.Name}  [{doc.Code}]" : $"{doc.Name}  [{doc.Code}]  ({shortMetadata})";
    }

    private void ShowDoctorMenu()
    {
        // A new menu is built on each click, so it reflects the current selection.
        var menu = new ContextMenuStrip();

        if (_doctorChoices.Count == 0)
        {
            _ = menu.Items.Add(new ToolStripMenuItem("No registered active doctors available") { Enabled = false });
        }
        else
        {
            var clearItem = new ToolStripMenuItem("(Clear / Self / Direct)");
            // Passing an empty name clears the box and the link together.
            clearItem.Click += (_, _) => SelectDoctor(null, "");
            _ = menu.Items.Add(clearItem);

            _ = menu.Items.Add(new ToolStripSeparator());

            // Entries are sorted by clean name; the one whose id matches the current link is
            // checked.
            foreach (var choice in _doctorChoices.Values.OrderBy(c => c.DoctorName))
            {
                var item = new ToolStripMenuItem(choice.DisplayText);
                item.Click += (_, _) => SelectDoctor(choice.DoctorId, choice.DoctorName);

                // Check items that match current selection
                if (_selectedDoctorId == choice.DoctorId)
                {
                    item.Checked = true;
                }

                _ = menu.Items.Add(item);
            }
        }

        // Opens just below the textbox, aligned with its left edge.
        menu.Show(_doctor, new System.Drawing.Point(0, _doctor.Height));
    }

    /// <summary>
    /// Runs before the focused control handles the key, so Ctrl+S and F3 work from any field.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        const Keys ctrlS = Keys.Control | Keys.S;
        if (keyData == ctrlS)
        {
            Save(printBill: false);
            return true;
        }

        // F3 opens the patient finder, as long as a patient can still be chosen.
        if (keyData == Keys.F3 && _findPatient.Enabled)
        {
            FindPatient();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Gives each input the same margin so controls on a row line up.
    /// </summary>
    private static T Input<T>(T control) where T : Control
    {
        control.Margin = new Padding(2, 5, 4, 0);
        return control;
    }

    private static Label Total() => new()
    {
        AutoSize = true,
        Font = Theme.Bold,
        ForeColor = Theme.Text,
        Margin = new Padding(2, 9, 10, 0)
    };

    /// <summary>
    /// Rows are docked Top at a fixed height of 40 and do not wrap, so a row that is too wide is
    /// clipped rather than moved to a new line.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, WrapContents = false, Font = Theme.Regular, ForeColor = Theme.Text };
        row.Controls.AddRange(controls);
        return row;
    }

    private sealed record CatalogItem(string Kind, long Id, string Code, string Name, decimal Price, IReadOnlyList<long> TestIds, string Label)
    {
        /// <summary>
        /// The ListBox shows items through ToString, so this gives the "Test - " or "Package - "
        /// label.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// LineId 0 means not yet stored; TestIds are the tests this line adds to the order, which for
    /// a package can be fewer than the package holds.
    /// </summary>
    private sealed record Line(long LineId, string Kind, long RefId, string Code, string Name, decimal Price, HashSet<long> TestIds, int ResultCount);

    /// <summary>A doctor as they appear in the dropdown and as accepted when typing their name directly: the
    /// id it links to, the clean name that gets saved, and the text shown in the dropdown.</summary>
    internal sealed record DoctorChoice(long DoctorId, string DoctorName, string DisplayText);
}
