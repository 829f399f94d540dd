/*
 * Shows patients matching the search box and reloads on every keystroke through Ui.OnTyped. Row
 * actions open history or a new order through the workspace, or PatientDialog for editing;
 * deletion asks for confirmation first.
 */
using Belvirel.Data;

namespace Belvirel.UI;

/// <summary>The patient directory module.</summary>
internal sealed class PatientsView : ViewBase
{
    private readonly TextBox _search = Ui.SearchBox("Search by MR No., patient code, name, phone or email...", 310);
    private readonly DataGridView _grid = Ui.Grid();

    public PatientsView(Workspace workspace) : base(workspace)
    {
        Ui.Col(_grid, "code", "CODE", 90);
        Ui.Col(_grid, "mr_no", "MR NO.", 100);
        Ui.Col(_grid, "name", "FULL NAME", 210, grow: true);
        Ui.Col(_grid, "age", "AGE / GENDER", 130);
        Ui.Col(_grid, "phone", "PHONE", 120);
        Ui.Col(_grid, "history", "MEDICAL HISTORY", 260, grow: true);
        Ui.ActStrip(_grid, "ACTIONS", 300, new Ui.ActItem("view", "History"), new Ui.ActItem("order", "New Order"), new Ui.ActItem("edit", "Edit"), new Ui.ActItem("delete", "Delete", true));
        _grid.RowTemplate.Height = 38;

        Ui.OnAction(_grid, (action, row) =>
        {
            var p = Ui.Item<Patient>(row);
            switch (action)
            {
                case "view": W.PatientHistory(p.Id); break;
                case "order": W.NewOrder(p.Id); break;
                case "edit": Edit(p); break;
                case "delete":
                    // Confirmation comes first and short-circuits; the grid reloads only when
                    // Ui.Try returns true for the store delete.
                    if (Ui.ConfirmDelete(this, "patient " + p.Code + " - " + p.Name) && Ui.Try(this, () => Store.DeletePatient(p.Id))) Reload();
                    break;
            }
        });
        // Double-click opens history rather than editing, matching the toolbar tip.
        Ui.OnOpen(_grid, row => W.PatientHistory(Ui.Item<Patient>(row).Id));
        Ui.OnTyped(_search, Reload);

        var toolbar = Ui.Bar(Ui.BarLabel("Search:"), _search, Ui.BarLabel("Tip: double-click a row to view the patient's diagnostic history."));
        Ui.Stack(this, Ui.Header("Patient Directory", Ui.Btn("+ Register Patient", Kind.Primary, () => Edit(null))), toolbar, _grid);
    }

    /// <summary>
    /// An empty MR No. or phone shows "-", and an empty history shows "None".
    /// </summary>
    public override void Reload() =>
        Ui.Fill(_grid, Store.ListPatients(_search.Text), p => new object[] { p.Code, p.MrNo.Length == 0 ? "-" : p.MrNo, p.Name, p.AgeGender, p.Phone.Length == 0 ? "-" : p.Phone, p.History.Length == 0 ? "None" : p.History });

    /// <summary>
    /// The header button passes null to register a new patient; any OK result reloads with the
    /// current search text.
    /// </summary>
    private void Edit(Patient? patient)
    {
        using var dialog = new PatientDialog(Store, patient);
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) Reload();
    }
}
