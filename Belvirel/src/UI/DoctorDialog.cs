using System.Windows.Forms;
using Belvirel.Data;

namespace Belvirel.UI;

internal sealed class DoctorDialog : DialogBase
{
    private readonly TextBox _code;
    private readonly TextBox _name;
    private readonly TextBox _qualification;
    private readonly TextBox _specialization;
    private readonly TextBox _registrationNo;
    private readonly TextBox _clinicHospital;
    private readonly TextBox _phone;
    private readonly TextBox _email;
    private readonly TextBox _address;
    private readonly TextBox _notes;
    private readonly Label _status;

    /// <summary>
    /// The private setter means only this class assigns it. Read it after the dialog closes.
    /// </summary>
    public Doctor Saved { get; private set; }

    /// <summary>
    /// A null <paramref name="doctor"/> registers a new doctor; otherwise that record is edited.
    /// The code is shown read-only, since the store assigns it on insert and never changes it.
    /// </summary>
    public DoctorDialog(Store store, Doctor? doctor = null)
        : base(doctor is null ? "Register Referring Doctor" : "Edit Referring Doctor", 560, 500)
    {
        var g = new FormGrid(140);
        g.Add("Doctor Code", _code = Ui.Box(doctor?.Code ?? "(assigned on save)"));
        _code.ReadOnly = true;
        g.Add("Full Name *", _name = Ui.Box(doctor?.Name ?? "", max: 120), full: true);
        g.Add("Qualification", _qualification = Ui.Box(doctor?.Qualification ?? "", max: 120), full: true);
        g.Add("Specialization", _specialization = Ui.Box(doctor?.Specialization ?? "", max: 120), full: true);
        g.Add("Registration No.", _registrationNo = Ui.Box(doctor?.RegistrationNo ?? "", max: 60));
        g.Add("Clinic / Hospital", _clinicHospital = Ui.Box(doctor?.ClinicHospital ?? "", max: 160), full: true);
        g.Add("Phone", _phone = Ui.Box(doctor?.Phone ?? "", max: 40));
        g.Add("Email", _email = Ui.Box(doctor?.Email ?? "", max: 120), full: true);
        g.Add("Address", _address = Ui.Multi(doctor?.Address ?? ""), full: true);
        g.Add("Notes", _notes = Ui.Multi(doctor?.Notes ?? ""), full: true);
        // Activation is changed elsewhere (SetDoctorActive); here it is only shown.
        g.Add("Status", _status = Ui.Muted(doctor is null ? "Active (new record)" : doctor.Active ? "Active" : "Inactive"));
        Ui.Stack(Body, g);

        AddCancel();
        AcceptButton = AddButton("Save Doctor", Kind.Primary, () =>
        {
            // The Id, code and creation time come from the record being edited (0, "" and default
            // for a new one). The store trims every field and refuses a missing name itself.
            var edited = new Doctor
            {
                Id = doctor?.Id ?? 0,
                Code = doctor?.Code ?? "",
                Name = _name.Text,
                Qualification = _qualification.Text,
                Specialization = _specialization.Text,
                RegistrationNo = _registrationNo.Text,
                ClinicHospital = _clinicHospital.Text,
                Phone = _phone.Text,
                Email = _email.Text,
                Address = _address.Text,
                Notes = _notes.Text,
                Active = doctor?.Active ?? true,
                CreatedAt = doctor?.CreatedAt ?? default,
            };
            // Saved is set and the dialog closes only when the store call succeeds.
            if (Ui.Try(this, () => Saved = store.SaveDoctor(edited))) DialogResult = DialogResult.OK;
        });
        ActiveControl = _name;
    }
}
