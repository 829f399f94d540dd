/*
 * Runs the main window's order, result, payment, archive, delete and print actions, each behind a
 * Store.Can permission check that warns and stops when it fails. Order-based actions fetch the
 * order through Load, which turns a LabException into a warning and a null result. They then show
 * a modal dialog owned by Owner. Changed is raised through NotifyChanged only after a dialog
 * reports success or a change. Print actions write an audit entry and open a PreviewForm whose
 * document factory reads a local template variable. The template-switch callback rewrites that
 * variable, so the next rebuild picks up the user's choice.
 */
using Belvirel.Data;
using Belvirel.Licensing;
using Belvirel.Printing;
using Belvirel.Security;

namespace Belvirel.UI;

/// <summary>
/// The shared actions behind the main window: order, result, payment and print workflows,
/// each checked against the signed-in user's permissions first.
/// </summary>
internal sealed class Workspace
{
    private readonly Form _mainWindow;

    public Workspace(Store store, Form mainWindow, DataProtection protection, LicenseStore? licenses = null)
    {
        _mainWindow = mainWindow;
        Store = store;
        Protection = protection;
        // With no license store given, it lives beside the database file; if GetDirectoryName
        // returns null for that path, the protection data directory is used instead.
        Licenses = licenses ?? new LicenseStore(Path.GetDirectoryName(store.Db.FilePath) ?? protection.DataDirectory);
    }

    public Store Store { get; }

    public DataProtection Protection { get; }

    public LicenseStore Licenses { get; }

    /// <summary>Raised after any action that changed orders, results or payments.</summary>
    public event Action? Changed;

    /// <summary>
    /// The active form is preferred so a dialog opened from another dialog stacks on top of it;
    /// when the application has no active form, the main window owns it.
    /// </summary>
    private Form Owner => Form.ActiveForm ?? _mainWindow;

    public void NotifyChanged()
    {
        Changed?.Invoke();
    }

    public void NewOrder(long patientId = 0)
    {
        if (!Store.Can("orders.create"))
        {
            Ui.Warn(Owner, "You do not have permission to create orders.");
            return;
        }
        using var dialog = new OrderDialog(Store, null, patientId);
        if (dialog.ShowDialog(Owner) != DialogResult.OK)
        {
            return;
        }
        // Listeners refresh before any bill printing, so the saved order shows even if printing is
        // then refused.
        NotifyChanged();
        if (dialog.PrintBillRequested)
        {
            // A new order's id is only known after the dialog saves it, so it is read back from
            // the dialog.
            PrintBill(dialog.OrderId);
        }
    }

    public void EditOrder(long orderId)
    {
        if (!Store.Can("orders.edit"))
        {
            Ui.Warn(Owner, "You do not have permission to edit orders.");
            return;
        }
        OrderDetail? detail = Load(orderId);
        if (detail is null)
        {
            return;
        }
        using var dialog = new OrderDialog(Store, detail, 0);
        if (dialog.ShowDialog(Owner) != DialogResult.OK)
        {
            return;
        }
        NotifyChanged();
        if (dialog.PrintBillRequested)
        {
            PrintBill(orderId);
        }
    }

    public void EnterResults(long orderId)
    {
        if (!Store.Can("results.edit"))
        {
            Ui.Warn(Owner, "You do not have permission to enter results.");
            return;
        }
        OrderDetail? detail = Load(orderId);
        if (detail is null)
        {
            return;
        }
        using var dialog = new ResultDialog(Store, detail);
        if (dialog.ShowDialog(Owner) != DialogResult.OK)
        {
            return;
        }
        NotifyChanged();
        if (dialog.PrintRequested)
        {
            PrintReport(orderId);
        }
    }

    public void TakePayment(long orderId)
    {
        if (!Store.Can("billing.edit"))
        {
            Ui.Warn(Owner, "You do not have permission to record payments.");
            return;
        }
        if (Load(orderId) is null)
        {
            return;
        }
        using var dialog = new PaymentDialog(Store, orderId);
        // The dialog result is ignored and the Changed flag decides, so a refresh follows any
        // recorded payment however the dialog is closed.
        dialog.ShowDialog(Owner);
        if (dialog.Changed)
        {
            NotifyChanged();
        }
    }

    public void DeleteOrder(OrderSummary order)
    {
        if (!Store.Can("orders.delete"))
        {
            Ui.Warn(Owner, "You do not have permission to delete orders.");
            return;
        }
        // Completed, archived or voided orders take the protected path: role check, warning
        // confirmation, PIN configured, PIN dialog, final confirmation, then deletion with the
        // verified PIN.
        if (order.IsCompleted || order.IsArchivedOrVoided)
        {
            // With authentication off, the role check is skipped and any user reaches the PIN
            // step.
            if (Store.AuthEnabled && !Store.IsAdminRole)
            {
                Ui.Warn(Owner, "Only an Administrator can delete a completed or archived laboratory record. Use Archive / Void instead.");
                return;
            }
            if (!Ui.ConfirmAction(Owner, "Protected Laboratory Record",
                "PROTECTED LABORATORY RECORD\n\nThis is a completed laboratory record and is protected against accidental deletion.\n\nDeleting this record may permanently remove important patient and laboratory history.\n\nAdministrator Security PIN verification is required to continue.",
                "Continue", "Cancel", true))
            {
                return;
            }
            if (!Store.HasAdminDeletePin)
            {
                Ui.Warn(Owner, "No Administrator Security PIN has been configured yet.\n\nAn Administrator can set one under F7 Settings → Security.");
                return;
            }
            using var pinDialog = new AdminPinDialog(Store);
            if (pinDialog.ShowDialog(Owner) != DialogResult.OK || string.IsNullOrEmpty(pinDialog.VerifiedPin))
            {
                return;
            }
            if (!Ui.ConfirmDelete(Owner, null, "Are you absolutely sure you want to permanently delete this completed laboratory order?"))
            {
                return;
            }
            // The verified PIN is passed to Store.DeleteOrder; if Ui.Try reports failure, the
            // method returns without raising Changed.
            if (!Ui.Try(Owner, () => Store.DeleteOrder(order.Id, pinDialog.VerifiedPin, null)))
            {
                return;
            }
            NotifyChanged();
        }
        else
        {
            // Builds warning lines for the confirmation text; for example, DoneCount 2 and Paid 50
            // append both the result-count line and the payment line.
            string extra = "";
            if (order.DoneCount > 0)
            {
                extra += $"\n\nThis order already has {order.DoneCount} entered test result(s).";
            }
            if (order.Paid > 0m)
            {
                extra += "\nThis order has " + Store.Money(order.Paid) + " in recorded payments, which will also be removed.";
            }
            if (!Ui.ConfirmDelete(Owner, null, $"Are you sure you want to delete order {order.OrderNo} for {order.PatientName}? This action may not be reversible.{extra}"))
            {
                return;
            }
            if (!Ui.Try(Owner, () => Store.DeleteOrder(order.Id, null, null)))
            {
                return;
            }
            NotifyChanged();
        }
    }

    public void ArchiveOrder(OrderSummary order)
    {
        if (!Store.Can("orders.edit"))
        {
            Ui.Warn(Owner, "You do not have permission to archive or void orders.");
            return;
        }
        using var dialog = new ArchiveOrderDialog(Store, order);
        if (dialog.ShowDialog(Owner) != DialogResult.OK)
        {
            return;
        }
        NotifyChanged();
    }

    public void PrintBill(long orderId)
    {
        if (!Store.Can("bills.print"))
        {
            Ui.Warn(Owner, "You do not have permission to print bills.");
            return;
        }
        OrderDetail? order = Load(orderId);
        if (order is null)
        {
            return;
        }
        // The audit entry is written when the preview opens, whether or not a page is then
        // printed.
        Store.Audit("bill.print", "order", orderId.ToString(), "");
        // selectedBill is shared by the factory and the callback below, so picking another
        // template in the preview changes what the next rebuild draws.
        BillTemplate selectedBill = ReportTemplates.LoadBill(Store);
        using var preview = new PreviewForm(
            order.Summary.OrderNo,
            () => new BillDocument(LabInfo.Load(Store, null, selectedBill), order),
            false,
            ReportTemplates.BillOptions.Select(o => o.Text).ToList(),
            Array.FindIndex(ReportTemplates.BillOptions, o => o.Value == selectedBill),
            index =>
            {
                // FindIndex gives -1 when the saved template is not in the list; out-of-range
                // indexes from the callback are ignored and the current template stays.
                if (index >= 0 && index < ReportTemplates.BillOptions.Length)
                {
                    selectedBill = ReportTemplates.BillOptions[index].Value;
                }
            });
        preview.ShowDialog(Owner);
    }

    public void PrintReport(long orderId)
    {
        if (!Store.Can("reports.print"))
        {
            Ui.Warn(Owner, "You do not have permission to print reports.");
            return;
        }
        OrderDetail? order = Load(orderId);
        if (order is null)
        {
            return;
        }
        OrderSummary summary = order.Summary;
        // An order with no entered results has nothing to print, so only an information message is
        // shown.
        if (summary.DoneCount == 0)
        {
            Ui.Info(Owner, "No results have been entered for this order yet, so there is nothing to print.");
            return;
        }
        // Partial reports need consent; for example, 3 pending of 10 tests asks before printing
        // the 7 entered results.
        if (summary.PendingCount > 0
            && !Ui.Confirm(Owner, $"{summary.PendingCount} of {summary.TestCount} tests are still pending.\n\nPrint a partial report with the results entered so far?"))
        {
            return;
        }
        // The audit entry is written only after both result checks pass, so a refused or empty
        // report leaves no entry.
        Store.Audit("report.print", "order", orderId.ToString(), "");
        ReportTemplate selectedReport = ReportTemplates.LoadReport(Store);
        using var preview = new PreviewForm(
            summary.OrderNo,
            () => new LabReportDocument(LabInfo.Load(Store, selectedReport, null), order),
            true,
            ReportTemplates.ReportOptions.Select(o => ReportTemplates.ShortName(o.Value)).ToList(),
            Array.FindIndex(ReportTemplates.ReportOptions, o => o.Value == selectedReport),
            index =>
            {
                // As with bills, only indexes inside ReportOptions change the template; anything
                // else keeps the current choice.
                if (index >= 0 && index < ReportTemplates.ReportOptions.Length)
                {
                    selectedReport = ReportTemplates.ReportOptions[index].Value;
                }
            });
        preview.ShowDialog(Owner);
    }

    public void PatientHistory(long patientId)
    {
        using var dialog = new PatientHistoryDialog(this, patientId);
        dialog.ShowDialog(Owner);
    }

    public void OpenRevenueReport(string? period = null)
    {
        if (!Store.Can("billing.view"))
        {
            Ui.Warn(Owner, "You do not have permission to view revenue reports.");
            return;
        }
        // The dialog gets this workspace so it can call back into actions such as
        // PrintRevenueReport.
        using var dialog = new RevenueReportDialog(this, period);
        dialog.ShowDialog(Owner);
    }

    public void OpenDoctorCommission()
    {
        if (!Store.Can("doctor_financial.view"))
        {
            Ui.Warn(Owner, "You do not have permission to view doctor commissions.");
            return;
        }
        using var dialog = new ViewHost("Referring Doctor Commissions", new DoctorFinancialView(Store, this));
        dialog.ShowDialog(Owner);
    }

    /// <summary>A large resizable window that shows one view filling it.</summary>
    private sealed class ViewHost : DialogBase
    {
        /// <summary>
        /// Opens at 1180 by 760 with maximizing allowed, and the hosted view is its only added
        /// control.
        /// </summary>
        public ViewHost(string title, Control view) : base(title, 1180, 760, maximize: true)
        {
            Controls.Add(view);
        }
    }

    public void PrintRevenueReport(RevenueReportData report)
    {
        if (!Store.Can("billing.view"))
        {
            Ui.Warn(Owner, "You do not have permission to print revenue reports.");
            return;
        }
        using var preview = new PreviewForm(
            "Revenue Report (" + report.PeriodDescription + ")",
            () => new RevenueReportDocument(LabInfo.Load(Store, null, null), report));
        preview.ShowDialog(Owner);
    }

    /// <summary>
    /// Returns null after warning when the store throws LabException; other exception types are not
    /// caught here.
    /// </summary>
    private OrderDetail? Load(long orderId)
    {
        try
        {
            return Store.GetOrder(orderId);
        }
        catch (LabException ex)
        {
            Ui.Warn(Owner, ex.Message);
            return null;
        }
    }

    public void PreviewSampleReport(ReportTemplate template)
    {
        // Either printing or settings permission is enough, so settings editors can preview
        // templates without print rights.
        if (!Store.Can("reports.print") && !Store.Can("settings.edit"))
        {
            Ui.Warn(Owner, "You do not have permission to preview reports.");
            return;
        }
        // Sample data is used instead of a stored order, and no audit entry is written.
        OrderDetail order = SamplePrintData.Report(Store);
        // selected starts at the given template and is then rewritten by the callback, which the
        // factory reads on each rebuild.
        ReportTemplate selected = template;
        using var preview = new PreviewForm(
            order.Summary.OrderNo,
            () => new LabReportDocument(LabInfo.Load(Store, selected, null), order),
            true,
            ReportTemplates.ReportOptions.Select(o => ReportTemplates.ShortName(o.Value)).ToList(),
            Array.FindIndex(ReportTemplates.ReportOptions, o => o.Value == selected),
            index =>
            {
                if (index >= 0 && index < ReportTemplates.ReportOptions.Length)
                {
                    selected = ReportTemplates.ReportOptions[index].Value;
                }
            });
        preview.ShowDialog(Owner);
    }

    public void PreviewSampleBill(BillTemplate template)
    {
        if (!Store.Can("bills.print") && !Store.Can("settings.edit"))
        {
            Ui.Warn(Owner, "You do not have permission to preview bills.");
            return;
        }
        // Bill previews follow the same pattern with sample bill data and the bill template list.
        OrderDetail order = SamplePrintData.Bill(Store);
        BillTemplate selected = template;
        using var preview = new PreviewForm(
            order.Summary.OrderNo,
            () => new BillDocument(LabInfo.Load(Store, null, selected), order),
            false,
            ReportTemplates.BillOptions.Select(o => o.Text).ToList(),
            Array.FindIndex(ReportTemplates.BillOptions, o => o.Value == selected),
            index =>
            {
                if (index >= 0 && index < ReportTemplates.BillOptions.Length)
                {
                    selected = ReportTemplates.BillOptions[index].Value;
                }
            });
        preview.ShowDialog(Owner);
    }
}
