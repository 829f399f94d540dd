/*
 * Keeps referring-doctor data in the database: doctor master records, their per-category
 * percentage rate agreements with a draft-then-approve history, signed adjustment entries, and the
 * rows that link settlements to transactions or adjustments. Every public method first calls
 * Require with a permission name, then opens either a read connection (Db.Read) for listings or a
 * transaction (Db.Begin) for changes. Each write validates its input, checks that the rows it
 * relies on exist, performs its inserts or updates, records a WriteAudit entry on the same
 * connection, and calls Commit last. A LabException thrown anywhere before that point means Commit
 * is never reached. Reads map rows through the ReaderExtensions helpers, aliased as R.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Belvirel.Data;

using R = ReaderExtensions;

// ---------------------------------------------------------------------------
// Referring doctors: master records, category rates, adjustments, settlement allocation linking
// ---------------------------------------------------------------------------
public sealed partial class Store
{
    // SETTLEMENT ALLOCATION LINKING
    public List<DoctorSettlementAllocation> ListSettlementAllocations(long settlementId)
    {
        // The permission check runs before any connection is opened, so a refused caller never
        // touches the database.
        Require("doctor_financial.view");
        using var db = Db.Read();
        // LEFT JOINs keep allocation rows that have no matching transaction (for example,
        // adjustment allocations), leaving the transaction, category and order columns empty.
        // COALESCE turns a missing category name into an empty string. Rows come back in insertion
        // order by allocation id.
        return db.Query("SELECT a.*, t.transaction_no, t.payment_date, t.calculated_payable, t.test_name, COALESCE(c.name, '') AS category_name, o.order_no\nFROM doctor_settlement_allocations a\nLEFT JOIN doctor_financial_transactions t ON t.id = a.transaction_id\nLEFT JOIN categories c ON c.id = t.category_id\nLEFT JOIN orders o ON o.id = t.order_id\nWHERE a.settlement_id = $sid\nORDER BY a.id ASC",
            r => new DoctorSettlementAllocation {
                Id = R.Long(r, "id"), SettlementId = R.Long(r, "settlement_id"),
                TransactionId = R.Long(r, "transaction_id") == 0 ? null : R.Long(r, "transaction_id"),
                AdjustmentId = R.Long(r, "adjustment_id") == 0 ? null : R.Long(r, "adjustment_id"),
                AllocatedAmount = R.Money(r, "allocated_amount"),
                TransactionNo = R.Str(r, "transaction_no"), PaymentDate = R.Date(r, "payment_date"),
                CalculatedPayable = R.Money(r, "calculated_payable"), TestName = R.Str(r, "test_name"),
                CategoryName = R.Str(r, "category_name"), OrderNo = R.Str(r, "order_no")
            },
            ("$sid", settlementId));
    }

    // ADJUSTMENT WORKFLOW
    public DoctorAdjustment CreateDoctorAdjustment(long doctorId, decimal amount, string kind, string reason)
    {
        // Adjustments need their own permission, separate from the view permission used by the
        // listing methods.
        Require("doctor_financial.adjust");
        // Rounding happens before the zero check, so tiny amounts are refused. Math.Round defaults
        // to banker's rounding: 0.004 and 0.005 both become 0.00 and throw, while 0.015 becomes
        // 0.02 and is accepted. Negative amounts pass, because only exact zero is refused.
        amount = Math.Round(amount, 2);
        if (amount == 0m) throw new LabException("Adjustment amount cannot be zero.");
        // Trimming comes before the blank check, so a reason of only spaces is refused. The reason
        // must not be null, or Trim throws before the friendly message can be raised.
        reason = reason.Trim();
        if (string.IsNullOrWhiteSpace(reason)) throw new LabException("A justification reason is required for adjustments.");

        using var db = Db.Begin();
        var doc = db.Query("SELECT id, name FROM doctors WHERE id = $id",
            r => new { Id = R.Long(r, "id"), Name = R.Str(r, "name") }, ("$id", doctorId)).FirstOrDefault();
        // Both a missing row and a row read with id 0 count as an unknown doctor, so no adjustment
        // is written for it.
        if (doc == null || doc.Id == 0) throw new LabException("Doctor not found.");

        var now = DateTime.Now;
        // When there is no current user, or the user has no name, "admin" is recorded as the
        // approving user.
        var username = _user?.Username ?? "admin";
        // The number's year comes from the same local clock value stored in at and created_at.
        // With n = 42 the code is "DADJ-<year>-00042"; D5 pads to five digits and simply grows
        // wider beyond 99999.
        var adjNo = NextCode(db, "seq_dadj", n => $"DADJ-{now:yyyy}-{n:D5}", "doctor_adjustments", "adjustment_no");
        
        // The amount is stored as a double and read back later through R.Money. kind is stored
        // exactly as passed, with no validation here.
        db.Exec("INSERT INTO doctor_adjustments(adjustment_no, doctor_id, at, amount, kind, reason, approved_by_user, created_at)\nVALUES($no, $doc, $at, $amt, $kind, $rsn, $user, $now)",
            ("$no", adjNo), ("$doc", doctorId), ("$at", now), ("$amt", (double)amount),
            ("$kind", kind), ("$rsn", reason), ("$user", username), ("$now", now));
        
        // The id is read straight after the insert, before WriteAudit issues any further statement
        // on this connection.
        var id = db.LastId();
        WriteAudit(db, "doctor_adj.create", "doctor_adjustment", id.ToString(System.Globalization.CultureInfo.InvariantCulture), $"Adjustment {adjNo} {Money(amount)} ({kind}) for Doctor {doc.Name}: {reason}");
        db.Commit();

        // The result is built from local values rather than re-read from the database, so
        // SettledAmount keeps its default value.
        return new DoctorAdjustment {
            Id = id, AdjustmentNo = adjNo, DoctorId = doctorId, DoctorName = doc.Name,
            At = now, Amount = amount, Kind = kind, Reason = reason, ApprovedByUser = username, CreatedAt = now
        };
    }

    public List<DoctorAdjustment> ListDoctorAdjustments(long doctorId)
    {
        Require("doctor_financial.view");
        using var db = Db.Read();
        // settled_amount totals every settlement allocation pointing at the adjustment, and
        // COALESCE gives 0 when none exist. The inner JOIN drops adjustments whose doctor row is
        // gone. Newest entries come first, with id breaking ties on equal timestamps.
        return db.Query("SELECT a.*, d.name AS doctor_name,\n       (SELECT COALESCE(SUM(dsa.allocated_amount), 0) FROM doctor_settlement_allocations dsa WHERE dsa.adjustment_id = a.id) AS settled_amount\nFROM doctor_adjustments a\nJOIN doctors d ON d.id = a.doctor_id\nWHERE a.doctor_id = $docId\nORDER BY a.at DESC, a.id DESC",
            r => new DoctorAdjustment {
                Id = R.Long(r, "id"), AdjustmentNo = R.Str(r, "adjustment_no"), DoctorId = R.Long(r, "doctor_id"),
                DoctorName = R.Str(r, "doctor_name"), At = R.Date(r, "at"), Amount = R.Money(r, "amount"),
                Kind = R.Str(r, "kind"), Reason = R.Str(r, "reason"), ApprovedByUser = R.Str(r, "approved_by_user"),
                CreatedAt = R.Date(r, "created_at"), SettledAmount = R.Money(r, "settled_amount")
            },
            ("$docId", doctorId));
    }

    // ---- Referring Doctors: master records -----------------------------------------
    private static Doctor MapDoctor(SqliteDataReader r) => new()
    {
        Id = R.Long(r, "id"), Code = R.Str(r, "code"), Name = R.Str(r, "name"),
        Qualification = R.Str(r, "qualification"), Specialization = R.Str(r, "specialization"),
        RegistrationNo = R.Str(r, "registration_no"), ClinicHospital = R.Str(r, "clinic_hospital"),
        Phone = R.Str(r, "phone"), Email = R.Str(r, "email"), Address = R.Str(r, "address"),
        Notes = R.Str(r, "notes"), Active = R.Bool(r, "active"),
        CreatedAt = R.Date(r, "created_at"), UpdatedAt = R.Date(r, "updated_at")
    };

    /// <summary>
    /// The defaults list all doctors. activeOnly is compared with 0 in SQL, so false disables the
    /// active filter. The search pattern is tested against name, code, clinic/hospital and phone
    /// with backslash as the LIKE escape character. Results are sorted by name, ignoring case.
    /// </summary>
    public List<Doctor> ListDoctorsDetailed(bool activeOnly = false, string search = "")
    {
        Require("doctors.view");
        using var db = Db.Read();
        return db.Query(
            "SELECT * FROM doctors\nWHERE ($activeOnly = 0 OR active = 1)\n  AND (name LIKE $q ESCAPE '\\' OR code LIKE $q ESCAPE '\\' OR clinic_hospital LIKE $q ESCAPE '\\' OR phone LIKE $q ESCAPE '\\')\nORDER BY name COLLATE NOCASE",
            MapDoctor, ("$activeOnly", activeOnly), ("$q", Like(search)));
    }

    public Doctor GetDoctor(long id)
    {
        Require("doctors.view");
        using var db = Db.Read();
        // An unknown id throws instead of returning null, so callers can use the result directly.
        return db.Query("SELECT * FROM doctors WHERE id = $id", MapDoctor, ("$id", id)).FirstOrDefault()
               ?? throw new LabException("Doctor record not found.");
    }

    /// <summary>
    /// Insert (doc.Id == 0) or update a referring-doctor record. New records get an automatic
    /// doctor code ("DOC-<n>", not user-editable); updates never touch the code.
    /// </summary>
    public Doctor SaveDoctor(Doctor doc)
    {
        Require("doctors.edit");
        // Every text field is trimmed before saving, so all of them must be non-null. Only the
        // name is required to be non-blank after trimming.
        doc.Name = doc.Name.Trim();
        if (string.IsNullOrWhiteSpace(doc.Name)) throw new LabException("Doctor name is required.");
        doc.Qualification = doc.Qualification.Trim();
        doc.Specialization = doc.Specialization.Trim();
        doc.RegistrationNo = doc.RegistrationNo.Trim();
        doc.ClinicHospital = doc.ClinicHospital.Trim();
        doc.Phone = doc.Phone.Trim();
        doc.Email = doc.Email.Trim();
        doc.Address = doc.Address.Trim();
        doc.Notes = doc.Notes.Trim();
        var now = DateTime.Now;
        using var db = Db.Begin();
        // An Id of 0 selects insertion; any other value is treated as an existing row to update.
        if (doc.Id == 0)
        {
            // The code has no padding: n = 7 gives "DOC-7".
            var code = NextCode(db, "seq_doctor", n => $"DOC-{n}", "doctors", "code");
            // New doctors are always inserted as active, with created_at and updated_at set to the
            // same moment.
            db.Exec("INSERT INTO doctors(code, name, qualification, specialization, registration_no, clinic_hospital, phone, email, address, notes, active, created_at, updated_at)\nVALUES($code, $name, $qual, $spec, $reg, $hosp, $phone, $email, $addr, $notes, 1, $now, $now)",
                ("$code", code), ("$name", doc.Name), ("$qual", doc.Qualification), ("$spec", doc.Specialization),
                ("$reg", doc.RegistrationNo), ("$hosp", doc.ClinicHospital), ("$phone", doc.Phone),
                ("$email", doc.Email), ("$addr", doc.Address), ("$notes", doc.Notes), ("$now", now));
            // The caller's object is filled in with the new id, code, active flag and timestamps,
            // so the same instance reflects the stored row.
            doc.Id = db.LastId();
            doc.Code = code;
            doc.Active = true;
            doc.CreatedAt = doc.UpdatedAt = now;
            WriteAudit(db, "doctor.create", "doctor", doc.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), doc.Name);
        }
        else
        {
            // The auto-generated code and created_at registration timestamp are preserved; the code
            // is never user-editable from the UI.
            var rec = db.Query("SELECT code, created_at FROM doctors WHERE id = $id", r => new { Code = R.Str(r, "code"), CreatedAt = R.Date(r, "created_at") }, ("$id", doc.Id)).FirstOrDefault();
            // A missing row, or a row with an empty code, is treated as deleted. This check
            // happens before the UPDATE, so nothing is written for a vanished record.
            if (rec == null || rec.Code.Length == 0) throw new LabException("This doctor record no longer exists.");
            // The UPDATE leaves code, active and created_at untouched; the active flag only
            // changes through SetDoctorActive.
            db.Exec("UPDATE doctors\nSET name = $name, qualification = $qual, specialization = $spec, registration_no = $reg,\n    clinic_hospital = $hosp, phone = $phone, email = $email, address = $addr, notes = $notes,\n    updated_at = $now\nWHERE id = $id",
                ("$name", doc.Name), ("$qual", doc.Qualification), ("$spec", doc.Specialization),
                ("$reg", doc.RegistrationNo), ("$hosp", doc.ClinicHospital), ("$phone", doc.Phone),
                ("$email", doc.Email), ("$addr", doc.Address), ("$notes", doc.Notes),
                ("$now", now), ("$id", doc.Id));
            // Whatever code and creation time the caller passed are replaced with the stored
            // values.
            doc.Code = rec.Code;
            doc.CreatedAt = rec.CreatedAt;
            doc.UpdatedAt = now;
            WriteAudit(db, "doctor.update", "doctor", doc.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), doc.Name);
        }
        db.Commit();
        return doc;
    }

    public void SetDoctorActive(long id, bool active)
    {
        Require("doctors.edit");
        using var db = Db.Begin();
        // A null name means the doctor does not exist. The lookup runs inside the same transaction
        // as the update that follows.
        var name = db.Query("SELECT name FROM doctors WHERE id = $id", r => R.Str(r, "name"), ("$id", id)).FirstOrDefault();
        if (name == null) throw new LabException("Doctor record not found.");
        // No comparison is made with the current value, so setting the same state again still
        // updates updated_at and writes an audit entry.
        db.Exec("UPDATE doctors SET active = $a, updated_at = $now WHERE id = $id",
            ("$a", active), ("$now", DateTime.Now), ("$id", id));
        // Activation is audited as "doctor.update" and deactivation as "doctor.deactivate", each
        // with a short fixed detail text.
        WriteAudit(db, active ? "doctor.update" : "doctor.deactivate", "doctor", id.ToString(System.Globalization.CultureInfo.InvariantCulture), active ? "activated" : "deactivated");
        db.Commit();
    }

    /// <summary>
    /// Removable only while no orders reference the doctor and no category rates are configured;
    /// otherwise the user is directed to deactivate instead (history is preserved either way).
    /// </summary>
    public void DeleteDoctor(long id)
    {
        // Deletion proceeds only when every dependency count below is zero.
        Require("doctors.edit");
        using var db = Db.Begin();
        var doc = db.Query("SELECT id, name FROM doctors WHERE id = $id",
            r => new { Id = R.Long(r, "id"), Name = R.Str(r, "name") }, ("$id", id)).FirstOrDefault();
        if (doc == null || doc.Id == 0) throw new LabException("Doctor record not found.");
        // The checks run in order: orders, category rates, financial transactions, settlements,
        // adjustments. The first nonzero count decides which message the user sees.
        var orders = db.Scalar<long>("SELECT COUNT(*) FROM orders WHERE doctor_id = $id", ("$id", id));
        if (orders > 0) throw new LabException("This doctor is linked to existing laboratory orders and cannot be deleted. Deactivate the doctor instead to preserve historical records.");
        var rates = db.Scalar<long>("SELECT COUNT(*) FROM doctor_category_rates WHERE doctor_id = $id", ("$id", id));
        if (rates > 0) throw new LabException("This doctor has configured category rates and cannot be deleted. Deactivate the doctor instead.");
        // Block hard deletion of doctors with financial transactions or other financial records
        var txns = db.Scalar<long>("SELECT COUNT(*) FROM doctor_financial_transactions WHERE doctor_id = $id", ("$id", id));
        if (txns > 0) throw new LabException("This doctor has financial transaction records and cannot be deleted. Deactivate the doctor instead.");
        
        var settlements = db.Scalar<long>("SELECT COUNT(*) FROM doctor_settlements WHERE doctor_id = $id", ("$id", id));
        if (settlements > 0) throw new LabException("This doctor has settlement history and cannot be deleted. Deactivate the doctor instead.");
        
        var adjustments = db.Scalar<long>("SELECT COUNT(*) FROM doctor_adjustments WHERE doctor_id = $id", ("$id", id));
        if (adjustments > 0) throw new LabException("This doctor has adjustment history and cannot be deleted. Deactivate the doctor instead.");

        // All counts and the delete run in one transaction, and the audit entry keeps the doctor's
        // name after the row is gone.
        db.Exec("DELETE FROM doctors WHERE id = $id", ("$id", id));
        WriteAudit(db, "doctor.delete", "doctor", id.ToString(System.Globalization.CultureInfo.InvariantCulture), doc.Name);
        db.Commit();
    }

    // ---- Doctor Category Rates: master records -------------------------------------
    private static DoctorCategoryRate MapRate(SqliteDataReader r) => new()
    {
        Id = R.Long(r, "id"), DoctorId = R.Long(r, "doctor_id"), DoctorName = R.Str(r, "doctor_name"),
        CategoryId = R.Long(r, "category_id"), CategoryName = R.Str(r, "category_name"),
        RatePercent = Math.Round((decimal)r.GetDouble(r.GetOrdinal("rate_percent")), 2),
        EffectiveFrom = R.Date(r, "effective_from"), EffectiveTo = R.NDate(r, "effective_to"),
        ApprovalStatus = R.Str(r, "approval_status"), ApprovedByUser = R.Str(r, "approved_by_user"),
        ApprovedAt = R.NDate(r, "approved_at"), ApprovalNotes = R.Str(r, "approval_notes"), Active = R.Bool(r, "active"),
        CreatedByUser = R.Str(r, "created_by_user"), CreatedAt = R.Date(r, "created_at"), UpdatedAt = R.Date(r, "updated_at")
    };

    /// <summary>
    /// Agreements are grouped by category name, ignoring case, with the latest effective_from first
    /// within each category and id breaking ties.
    /// </summary>
    public List<DoctorCategoryRate> ListDoctorCategoryRates(long doctorId)
    {
        Require("doctor_financial.view");
        using var db = Db.Read();
        return db.Query("SELECT r.*, d.name AS doctor_name, c.name AS category_name\nFROM doctor_category_rates r\nJOIN doctors d ON d.id = r.doctor_id\nJOIN categories c ON c.id = r.category_id\nWHERE r.doctor_id = $docId\nORDER BY c.name COLLATE NOCASE, r.effective_from DESC, r.id DESC", MapRate, ("$docId", doctorId));
    }

    public DoctorCategoryRate GetDoctorCategoryRate(long rateId)
    {
        Require("doctor_financial.view");
        using var db = Db.Read();
        // Unknown ids throw. The inner JOINs also make a rate whose doctor or category row is
        // missing look unknown.
        return db.Query("SELECT r.*, d.name AS doctor_name, c.name AS category_name\nFROM doctor_category_rates r\nJOIN doctors d ON d.id = r.doctor_id\nJOIN categories c ON c.id = r.category_id\nWHERE r.id = $id", MapRate, ("$id", rateId)).FirstOrDefault()
               ?? throw new LabException("Doctor category rate agreement not found.");
    }

    public long SaveDoctorCategoryRate(long doctorId, long categoryId, decimal ratePercent, DateTime effectiveFrom, DateTime? effectiveTo, string notes)
    {
        // Creating rate agreements requires the rates permission rather than the adjust
        // permission.
        Require("doctor_financial.rates");
        // Both bounds are inclusive, so 0% and 100% are accepted.
        if (ratePercent < 0m || ratePercent > 100m) throw new LabException("Rate percentage must be between 0% and 100%.");
        // Only the date parts are compared, so a one-day agreement (To equal to From) is allowed
        // and time-of-day values are ignored.
        if (effectiveTo.HasValue && effectiveTo.Value.Date < effectiveFrom.Date)
            throw new LabException("Effective To date cannot be earlier than Effective From date.");
        using var db = Db.Begin();
        // The doctor and category are checked inside the transaction before any rate row is
        // changed.
        if (db.Scalar<long>("SELECT COUNT(*) FROM doctors WHERE id = $id", ("$id", doctorId)) == 0) throw new LabException("Doctor record not found.");
        if (db.Scalar<long>("SELECT COUNT(*) FROM categories WHERE id = $id", ("$id", categoryId)) == 0) throw new LabException("Category not found.");

        var now = DateTime.Now;
        var username = _user?.Username ?? "admin";
        // 1. Close any active overlapping rate period for this exact pair
        var activeRates = db.Query("SELECT id, effective_from FROM doctor_category_rates\nWHERE doctor_id = $doc AND category_id = $cat AND active = 1 AND effective_to IS NULL",
            r => new { Id = R.Long(r, "id"), EffFrom = R.Date(r, "effective_from") }, ("$doc", doctorId), ("$cat", categoryId));
        // Only active agreements with no end date for this exact doctor/category pair are
        // examined; agreements that already have an effective_to are not looked at. Example: an
        // open agreement starting on day D and a new one starting on D+9 gives the old one
        // effective_to D+8, leaving no gap and no overlap.
        foreach (var ar in activeRates)
        {
            // Only open agreements that started strictly before the new start date are closed. An
            // open agreement starting after the new start stays open and takes over from its own
            // start; one starting on the same day is refused, as it could not be told apart.
            if (effectiveFrom.Date > ar.EffFrom.Date)
            {
                // close the old one
                db.Exec("UPDATE doctor_category_rates SET effective_to = $to, updated_at = $now WHERE id = $id",
                        ("$to", effectiveFrom.Date.AddDays(-1)), ("$now", now), ("$id", ar.Id));
            }
            else if (effectiveFrom.Date == ar.EffFrom.Date)
            {
                // Throwing here means Commit is skipped, so any agreements already closed earlier
                // in this loop are not committed either.
                throw new LabException("An open rate agreement for this doctor and category already starts on this Effective From date.");
            }
        }

        // 2. Insert new agreement in "Draft" state
        db.Exec("INSERT INTO doctor_category_rates(\n    doctor_id, category_id, rate_percent, effective_from, effective_to, approval_status,\n    approved_by_user, approved_at, approval_notes, active, created_by_user, created_at, updated_at\n) VALUES(\n    $doc, $cat, $rate, $from, $to, 'Draft',\n    '', NULL, '', 1, $user, $now, $now\n)",
                ("$doc", doctorId), ("$cat", categoryId), ("$rate", (double)ratePercent),
                ("$from", effectiveFrom.Date), ("$to", effectiveTo?.Date), ("$user", username), ("$now", now));
        // The new agreement is inserted as Draft with empty approval fields and active = 1. Its
        // id, read right after the insert, ties the approval-history row and the audit entry to
        // it.
        var rateId = db.LastId();

        // 3. Add approval history (Created pending)
        db.Exec("INSERT INTO doctor_category_rate_approvals(rate_id, doctor_id, category_id, rate_percent, action, action_by_user, action_at, notes)\nVALUES($rid, $doc, $cat, $rate, 'Created', $user, $now, $notes)",
                ("$rid", rateId), ("$doc", doctorId), ("$cat", categoryId), ("$rate", (double)ratePercent), ("$user", username), ("$now", now), ("$notes", notes.Trim()));

        // The "0.##" format drops trailing zeros: 12.50 is shown as 12.5% and 10 as 10%.
        WriteAudit(db, "doctor_rate.create", "doctor_rate", rateId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            $"Doctor {doctorId}, Cat {categoryId}, Rate {ratePercent:0.##}% (Draft)");
        db.Commit();
        // Only the id is returned; callers can load the full record with GetDoctorCategoryRate.
        return rateId;
    }

    public void ApproveDoctorCategoryRate(long rateId, string complianceNotes)
    {
        Require("doctor_financial.rates");
        // The notes must be non-null, and blank notes are refused before any database work starts.
        complianceNotes = complianceNotes.Trim();
        if (string.IsNullOrWhiteSpace(complianceNotes)) throw new LabException("A compliance justification note is required to approve this financial agreement.");

        using var db = Db.Begin();
        // The rate is read by position 3, which matches rate_percent in this SELECT list, so
        // changing the column order would change the value read. Unlike MapRate, it is not
        // rounded.
        var rec = db.Query("SELECT id, doctor_id, category_id, rate_percent, approval_status\nFROM doctor_category_rates WHERE id = $id", r => new {
            Id = R.Long(r, "id"), DoctorId = R.Long(r, "doctor_id"), CategoryId = R.Long(r, "category_id"), Rate = (decimal)r.GetDouble(3), Status = R.Str(r, "approval_status")
        }, ("$id", rateId)).FirstOrDefault();
        
        if (rec == null || rec.Id == 0) throw new LabException("Rate agreement record not found.");
        // Only the status "Approved" is refused, so an agreement in any other status can be
        // approved.
        if (rec.Status == "Approved") throw new LabException("This agreement is already approved.");

        var now = DateTime.Now;
        var username = _user?.Username ?? "admin";

        // 1. Update the rate record
        db.Exec("UPDATE doctor_category_rates\nSET approval_status = 'Approved', approved_by_user = $user, approved_at = $now,\n    approval_notes = $notes, updated_at = $now\nWHERE id = $id",
                ("$user", username), ("$now", now), ("$notes", complianceNotes), ("$id", rateId));

        // 2. Insert approval history
        db.Exec("INSERT INTO doctor_category_rate_approvals(rate_id, doctor_id, category_id, rate_percent, action, action_by_user, action_at, notes)\nVALUES($rid, $doc, $cat, $rate, 'Approved', $user, $now, $notes)",
                ("$rid", rateId), ("$doc", rec.DoctorId), ("$cat", rec.CategoryId), ("$rate", (double)rec.Rate), ("$user", username), ("$now", now), ("$notes", complianceNotes));

        // The audit text records the rate as read from the row together with the approving user's
        // name.
        WriteAudit(db, "doctor_rate.approve", "doctor_rate", rateId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            $"Approved {rec.Rate:0.##}% by {username}");
        // The rate update, the approval-history row and the audit entry become permanent together
        // at this commit.
        db.Commit();
    }
}
